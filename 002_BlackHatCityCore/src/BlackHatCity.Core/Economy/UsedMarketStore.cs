/*
 * Declares two immutable positional records for used-market data: one describing an item listing,
 * one describing a trade's delivery.
 */
namespace BlackHatCity.Core;

public sealed record UsedListingDto(
    string Id, string ItemId, string Slot, string Model, string Name, int Value, string Unit,
    int Price, int Fee, int SellerProceeds, string SellerAlias, string CrewName, bool ToKasse, bool Mine);

/// <summary>
/// Like the listing record, equality compares every field, so two deliveries with identical values
/// count as equal.
/// </summary>
public sealed record UsedDeliveryDto(
    string TradeId, string ItemId, string Slot, string Model, string Name, int Value, string Unit,
    string SellerAlias, int Price, string Delivery, string Location);
