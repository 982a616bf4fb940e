/*
 * Immutable positional records describe saved license and swap state, with one record per swap
 * trade and one container record that groups the saved collections.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BlackHatCity.Core;

/// <summary>
/// Each side of the trade is stored as a player id plus a kind and item id.
/// </summary>
public sealed record SavedSwapTrade(
    string Id, string DealId, int Version, string LeftPlayerId, string RightPlayerId,
    string LeftKind, string LeftItemId, string RightKind, string RightItemId, long Tick);

/// <summary>
/// The lists are typed IReadOnlyList, so this record cannot add or remove entries.
/// </summary>
public sealed record LicenseSave(
    int Version,
    IReadOnlyList<SavedLicenseGrant> Grants,
    IReadOnlyList<SavedLicenseListing> Listings,
    IReadOnlyList<SavedLicenseTrade> Ledger,
    IReadOnlyList<SavedSwapDeal> Swaps,
    IReadOnlyList<SavedSwapTrade> SwapLedger,
    IReadOnlyList<SavedPart> ReservedParts,
    IReadOnlyList<SavedPendingCredit> PendingCredits);
