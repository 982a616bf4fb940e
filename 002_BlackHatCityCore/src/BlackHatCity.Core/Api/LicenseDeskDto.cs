using System.Collections.Generic;

namespace BlackHatCity.Core;

/// The License Desk state for one operator, OUT of the engine. Reads
/// <c>graph.keyholder</c> + <c>licenses.craft_cost</c> +
/// <c>licenses.transfer_fee_percent</c> + the ``leave_draw`` cornerstone. Three
/// collections: the held dongles (with the flag each re-opens), the open
/// listings, and the read-only swap PREVIEW. No engine numbers leak (the
/// pressure-blindness firewall).
public sealed record LicenseDeskDto(
    IReadOnlyList<LicenseGrantDto> Held,
    IReadOnlyList<LicenseListingDto> Listings,
    IReadOnlyList<SwapPreviewDto> Swaps,
    int Signature,
    int CraftCost,
    int FeePercent,
    string LeaveRule);
