using System.Collections.Generic;

namespace BlackHatCity.Core;

/// <summary>
/// Hyperwire §14.5 — Gebrauchtteile-Markt im DTO-Nachschlag.
/// </summary>
public sealed record UsedMarketDto(
    IReadOnlyList<UsedListingDto> Listings,
    IReadOnlyList<RigPartDto> Pickup,
    int PickupCapacity,
    int StockFree,
    int Kasse,
    bool CanTrade,
    int FeePercent,
    int BuybackPercent,
    IReadOnlyList<UsedDeliveryDto>? Deliveries = null);
