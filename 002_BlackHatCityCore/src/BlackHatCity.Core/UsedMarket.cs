/*
 * Holds the data of a used-parts market. A UsedListing offers one inventory item at a price, and a
 * UsedTrade records the purchase of a listing. UsedMarketState keeps listings, reserved items, the
 * trade ledger, and pending credits and returns, all keyed case-sensitively by ordinal strings.
 */
namespace BlackHatCity.Core;

/// <summary>Zweihand-Markt (C07P2): Stückangebot eines echten Inventarteils.</summary>
public sealed class UsedListing
{
    public required string Id { get; init; }
    public required string ItemId { get; init; }
    public required string SellerId { get; init; }
    public string SellerAlias { get; set; } = "";
    public string? CrewId { get; set; }
    public bool ToKasse { get; set; }
    public int Price { get; set; }
    public int Fee { get; set; }
    public UsedListingStatus Status { get; set; } = UsedListingStatus.Open;
    public long ListedAtTick { get; set; }
    /// <summary>
    /// Links the listing to its UsedTrade by id and is null by default.
    /// </summary>
    public string? TradeId { get; set; }
}

/// <summary>Dauerhafter Handel aus einem Stückangebot.</summary>
public sealed class UsedTrade
{
    public required string Id { get; init; }
    public required string ListingId { get; init; }
    public required string ItemId { get; init; }
    public required string SellerId { get; init; }
    public required string BuyerId { get; init; }
    public int Price { get; init; }
    public int Fee { get; init; }
    /// <summary>
    /// Price, Fee and SellerProceeds are stored separately; nothing shown derives one from the
    /// others.
    /// </summary>
    public int SellerProceeds { get; init; }
    public bool ToKasse { get; init; }
    public string? CrewId { get; init; }
    /// <summary>
    /// Defaults to "stock" when not set.
    /// </summary>
    public string Delivery { get; init; } = "stock";
    public long Tick { get; init; }
}

/// <summary>Dauerhafter Zustand des Zweihand-Markts.</summary>
public sealed class UsedMarketState
{
    public Dictionary<string, UsedListing> Listings { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, PartItem> Reserved { get; } = new(StringComparer.Ordinal);
    public List<UsedTrade> Ledger { get; } = new();
    public Dictionary<string, int> PendingCredits { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<PartItem>> PendingReturns { get; } = new(StringComparer.Ordinal);
}
