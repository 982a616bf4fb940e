namespace BlackHatCity.Core;

// The license record: the store/market selling axis, independent of the
// equipment slot axis. Managed software is a copyable source grant; purchased
// software is a possibly transferable, copied use right. Live finds and
// released software (Hint) remain non-transferable fallbacks.
public sealed class LicenseGrant
{
    public required string Id { get; init; }
    public required string PackageId { get; init; }
    public required LicenseModel Model { get; set; }
    public int Version { get; init; } = 1;
    public required string AuthorId { get; set; }
    public required string HolderId { get; set; }
    public HolderKind HolderKind { get; set; } = HolderKind.Player;
    public LicenseStatus Status { get; set; } = LicenseStatus.Active;
    public bool Transferable { get; set; } = true;
    public bool Sellable { get; set; }
    public AuditStatus Audit { get; init; } = AuditStatus.Clean;
    public bool Copyable { get; set; }
    // Crew-licensed software is stored once per crew, but installed on many
    // crew terminals. Individual installations are references, not clones.
    public int ConcurrentSeats { get; set; }
    public HashSet<string> Installs { get; } = new(StringComparer.Ordinal);
    public string? OriginLicenseId { get; set; }
    public string AuthorLabel { get; set; } = "";
    public string PublisherId { get; set; } = "";
    public string PublisherLabel { get; set; } = "";
    public long CreatedAtTick { get; set; }
}

public sealed class LicenseListing
{
    public required string Id { get; init; }
    public required string LicenseId { get; init; }
    public required string SellerId { get; init; }
    public string SellerAlias { get; set; } = "";
    public string? CrewId { get; set; }
    public bool ToKasse { get; set; }
    public int Price { get; set; }
    public int Fee { get; set; }
    public UsedListingStatus Status { get; set; } = UsedListingStatus.Open;
    public long ListedAtTick { get; set; }
    public string? TradeId { get; set; }
}

public sealed class LicenseTrade
{
    public required string Id { get; init; }
    public required string ListingId { get; init; }
    public required string LicenseId { get; init; }
    public required string SellerId { get; init; }
    public required string BuyerId { get; init; }
    public int Price { get; init; }
    public int Fee { get; init; }
    public int SellerProceeds { get; init; }
    public bool ToKasse { get; init; }
    public string? CrewId { get; init; }
    public long Tick { get; init; }
}

public sealed class SwapSide
{
    public required string PlayerId { get; set; }
    public SwapItemKind Kind { get; set; }
    public required string ItemId { get; set; }
    public string Label { get; set; } = "";
}

public sealed class SwapDeal
{
    public required string Id { get; init; }
    public required string LeftPlayerId { get; init; }
    public required string RightPlayerId { get; init; }
    public SwapSide Left { get; set; } = null!;
    public SwapSide Right { get; set; } = null!;
    public int Version { get; set; } = 1;
    public SwapStatus Status { get; set; } = SwapStatus.Open;
    public int LeftConfirmedVersion { get; set; }
    public int RightConfirmedVersion { get; set; }
    public string? TradeId { get; set; }
    public long CreatedAtTick { get; set; }
}

public sealed class SwapTrade
{
    public required string Id { get; init; }
    public required string DealId { get; init; }
    public int Version { get; init; }
    public required string LeftPlayerId { get; init; }
    public required string RightPlayerId { get; init; }
    public required string LeftKind { get; init; }
    public required string LeftItemId { get; init; }
    public required string RightKind { get; init; }
    public required string RightItemId { get; init; }
    public long Tick { get; init; }
}

public sealed class LicenseRegistryState
{
    public Dictionary<string, LicenseGrant> Grants { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, LicenseListing> Listings { get; } = new(StringComparer.Ordinal);
    public List<LicenseTrade> Ledger { get; } = new();
    public Dictionary<string, SwapDeal> Swaps { get; } = new(StringComparer.Ordinal);
    public List<SwapTrade> SwapLedger { get; } = new();
    // Hardware bought while the buyer's companion threw: the part leaves the
    // seller now, takes no inventory slot, and waits here for collection.
    public Dictionary<string, PartItem> ReservedParts { get; } = new(StringComparer.Ordinal);
    // Seller co-sign credits from completed swaps (payee → amount) until they
    // visit a Laden; Credits.Cash is untouched.
    public Dictionary<string, int> PendingCredits { get; } = new(StringComparer.Ordinal);
}
