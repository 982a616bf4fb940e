/*
 * Immutable records hold saved market state: listings, trades, and per-player pending item lists
 * and amounts, with listings and trades cross-referenced by id.
 */
using System.Collections.Generic;

namespace BlackHatCity.Core;

public sealed record SavedUsedListing(
    string Id, string ItemId, string SellerId, string SellerAlias, string CrewId,
    bool ToKasse, int Price, int Fee, long ListedAtTick, string Status, string TradeId);
/// <summary>
/// A trade points to its listing through ListingId, while a listing carries a TradeId field.
/// </summary>
public sealed record SavedUsedTrade(
    string Id, string ListingId, string ItemId, string SellerId, string BuyerId,
    int Price, int Fee, int SellerProceeds, bool ToKasse, string CrewId, long Tick, string Delivery);
public sealed record SavedPendingReturn(string PlayerId, IReadOnlyList<SavedPart> Items);
public sealed record SavedPendingCredit(string PlayerId, int Amount);
