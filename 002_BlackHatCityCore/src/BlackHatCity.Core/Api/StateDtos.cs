/*
 * Defines the immutable records the core hands to the client as one game state: world clock and
 * weather, campaign progress, nodes, city layout, players, factions, market, jobs, and optional
 * per-desk panels. The large positional records carry the fields every state has, while init-only
 * properties with defaults hold the parts a view may leave unset. The client stores these in Main
 * and passes them to each app's Refresh, and Present reads the local player's processes from them.
 */
namespace BlackHatCity.Core;

/// <summary>Der Spielstand, wie ihn die Apps sehen: Welt, Kampagne, Netz, Stadt, Spieler und die Desk-Panels des lokalen Spielers.</summary>
public sealed record GameStateDto(
    long Tick, int Day, int Hour, string Weather, int PoliceLevel,
    bool CampaignComplete, int CampaignIndex, int CampaignLength, string Ending,
    MissionDto? Mission, PvpDto? Pvp,
    NodeDto[] Nodes, IReadOnlyList<DistrictDto> Districts, IReadOnlyList<LocationDto> Locations, IReadOnlyList<RouteDto> Routes,
    IReadOnlyList<PlayerViewDto> Players, IReadOnlyList<FactionDto> Factions, IReadOnlyList<MarketVendorDto> Market,
    IReadOnlyList<BuildingDto> Buildings, IReadOnlyList<VenueDto> Venues, IReadOnlyList<string> SecureLocations,
    IReadOnlyList<JobDto> Jobs, IReadOnlyList<string> Feed, bool CoopEnabled)
{
    /// <summary>
    /// Defaults to an empty list, so views can loop over the edges of a state that never set them.
    /// </summary>
    public IReadOnlyList<EdgeDto> Edges { get; init; } = [];
    /// <summary>
    /// Each desk panel below stays null unless the state that builds this record fills it, so an
    /// app reading one has to handle null.
    /// </summary>
    public AlphaViewDto? Alpha { get; init; }
    public SammlungDeskDto? Sammlung { get; init; }
    public LicenseDeskDto? Licenses { get; init; }
    public UsedMarketDto? UsedMarket { get; init; }
    public RivalMatchDto? Rival { get; init; }
    public RevierDeskDto? Revier { get; init; }
    public RisikoDeskDto? Risiko { get; init; }
    public CrewRosterDto? Crew { get; init; }
}

/// <summary>Was ein Spieler von sich selbst sieht.</summary>
public sealed record PlayerViewDto(
    string Id, string Alias, int Trace, int Money, int Battery, int Cpu, int Ram, int UsedStorage, int Storage,
    string LocationId, string? ConnectedTo, int Obfuscation, int Damage, bool Uplink, string UplinkAccess, int AccountNumber,
    BankDto Bank, IReadOnlyList<string> Inventory, IReadOnlyList<string> Route, int MaxHops, IReadOnlyList<string> Bookmarks,
    IReadOnlyList<string> Equipment, IReadOnlyList<string> Tools, int TraceDetector, int Reputation, int JobsDone, string? CrewId,
    bool BountiesUnlocked, bool HasActiveRedOp, IReadOnlyList<JobDto> Offers, IReadOnlyList<JobDto> ActiveJobs, TraceHuntDto? Hunt,
    int BatteryCapacity, bool AtHome, IReadOnlyList<string> Software, bool Jailed, IReadOnlyList<ProcessDto> Processes, int DiskUsed,
    int DownloadSpeed, int UploadSpeed, bool QuickConnect, int LogDeleterLevel, IReadOnlyList<string> FudProxies)
{
    /// <summary>
    /// Files starts empty and the rig, loadout, unlock, rack and pickup views start null when they
    /// are not set.
    /// </summary>
    public IReadOnlyList<FileDto> Files { get; init; } = [];
    public RigDto? Rig { get; init; }
    public LoadoutDto? Loadout { get; init; }
    public UnlockViewDto? Unlocks { get; init; }
    public HostYardDto? Rack { get; init; }
    public IReadOnlyList<RigPartDto>? Pickup { get; init; }
}

/// <summary>
/// Positional fields describe what is known about a host; the init-only fields after it have
/// defaults, so older construction sites still compile.
/// </summary>
public sealed record NodeDto(
    string Ip, string Name, string Kind, int Security, bool Compromised, bool Discovered, bool Honeypot, bool HasIds,
    bool InDirectory, bool OpenRelay, string Description, IReadOnlyList<PortDto> Ports, IReadOnlyList<FileDto> Files,
    IReadOnlyList<string> Links, string Company, string Role, bool IsPublic, bool LoginProtected,
    IReadOnlyList<AdminContactDto> Admins, bool HasLogging)
{
    /// <summary>
    /// Id and Source default to empty strings and Access to false when not set.
    /// </summary>
    public string Id { get; init; } = "";
    public string Knowledge { get; init; } = "";
    public bool Access { get; init; }
    public string Source { get; init; } = "";
    public bool Shared { get; init; }
    /// <summary>
    /// Layer defaults to "World" when the producer does not name a layer.
    /// </summary>
    public string Layer { get; init; } = "World";
    public long LearnedAt { get; init; }
}

public sealed record PortDto(int Number, string Service, bool Vulnerable);
public sealed record FileDto(string Name, int SizeMb, bool Encrypted, int Value, string Kind, string? Origin = null);
public sealed record AdminContactDto(string Name, string Email, string Role);
public sealed record DistrictDto(string Id, string Name, int Security, string Mood);
public sealed record LocationDto(string Id, string Name, string DistrictId, IReadOnlyList<string> AccessModes, IReadOnlyList<string> ReachableIps);
public sealed record RouteDto(string From, string To, int TravelTicks, string Risk);
public sealed record MissionDto(string Id, string Title, string Act, string Source, string Phase, int Reward, long RemainingTicks,
    IReadOnlyList<string> Briefing, IReadOnlyList<ObjectiveDto> Objectives);
public sealed record ObjectiveDto(string Id, string Kind, string Description, bool Completed, bool Scaled);
public sealed record PvpDto(string Id, string Status, string TargetId, string? Winner, IReadOnlyList<CrewDto> Crews, string? ObjectiveFile = null);
/// <summary>
/// Trace is a decimal here, while player trace elsewhere in these records is an int; MemberIds may
/// be null.
/// </summary>
public sealed record CrewDto(string Id, string Name, int Score, decimal Trace, bool Compromised, int MemberCount, IReadOnlyList<string>? MemberIds = null);
public sealed record FactionDto(string Faction, int Reputation);
public sealed record MarketVendorDto(string Id, string Name, string Category, string Site, string Flavor, IReadOnlyList<MarketListingDto> Listings);
public sealed record MarketListingDto(string ItemId, string Name, string Kind, string Description, int Price, bool InStock);
public sealed record BuildingDto(string Id, string Name, string LocationId, string Description, bool GrantsUplink, bool FullyBreached, IReadOnlyList<LayerDto> Layers);
public sealed record LayerDto(string Class, int Level, bool Defeated);
public sealed record VenueDto(string LocationId, string Kind, string Name, string Detail);
public sealed record JobDto(string Id, string Track, string Status, string Title, string Brief, string TargetIp, string TargetName,
    int Reward, int Difficulty, string Sender, string Scope, string Category, int RemainingTicks);
public sealed record TraceHuntDto(int Level, int HopsTotal, int Cleared, string? CurrentNode, double NodeProgress, bool ShowNode, bool ShowTimers,
    double EtaNodeTicks, double EtaTotalTicks, IReadOnlyList<string> Chain);
public sealed record BankDto(int Balance, int CashOnHand, int Loan, int NetWorth, string AccountNumber, IReadOnlyList<BankTransactionDto> Transactions);
public sealed record BankTransactionDto(string Direction, string Contact, string AccountNo, int Amount, long Tick);
/// <summary>
/// Main multiplies RamLoad by 1024 for the task manager's RAM column and sums it against the
/// player's Ram, and it shows EtaTicks as seconds. RateMb, HostedOn, NodeIp and FileName have
/// defaults, so callers can omit them.
/// </summary>
public sealed record ProcessDto(string Id, string Kind, string Label, int Progress, int DoneMb, int TotalMb, int EtaTicks, int CpuLoad, int RamLoad,
    double RateMb = 0, string? HostedOn = null, string? NodeIp = null, string? FileName = null);
/// <summary>
/// Passed to the map, crew and operations apps alongside the game state as the shared board of
/// notes, pings and positions.
/// </summary>
public sealed record CollaborationDto(IReadOnlyList<SharedNote> Notes, IReadOnlyList<MapPing> Pings, IReadOnlyList<PlayerPosition> Positions);
public sealed record AlphaJoinOfferDto(string OperationId, string Title, int Reward, int Occupied, int SeatCap, int LateSupportSlots, bool Late, bool Lead, bool Support);
public sealed record CrewIdentity(string Name, string Role, string Id, int Motif, string Accent, int Online, int Total, int Treasury, ProjectDto? Project, bool HasCrew);
/// <summary>Eine Seite des Einstiegs-Guides: Schritt, Anker, Text, Rückblick, Ort und Schlüssel.</summary>
public sealed record GuideCard(GuideStep Step, GuideAnchor Anchor, string Title, string Body, string Review, PlaceFace Place, string Key);
public sealed record PlaceFace(string Slug, string Title, string Sector, string Text, string? SecondSlug, string? SecondTitle, string? SecondText);
