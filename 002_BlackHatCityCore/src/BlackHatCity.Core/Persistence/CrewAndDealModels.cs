/*
 * Immutable positional records describe saved license trades and two-party swap deals; being
 * records, instances compare by value across all listed fields.
 */
namespace BlackHatCity.Core;

public sealed record SavedLicenseTrade(
    string Id, string ListingId, string LicenseId,
    string SellerId, string BuyerId,
    int Price, int Fee, int SellerProceeds, bool ToKasse,
    string CrewId, long Tick);

public sealed record SavedSwapSide(string PlayerId, string Kind, string ItemId, string Label);

/// <summary>
/// Either side may be null, so readers must handle a deal with a missing side.
/// </summary>
public sealed record SavedSwapDeal(
    string Id, int Version,
    string LeftPlayerId, string RightPlayerId,
    SavedSwapSide? Left, SavedSwapSide? Right,
    int LeftConfirmedVersion, int RightConfirmedVersion,
    string Status, string TradeId, long CreatedAtTick);
