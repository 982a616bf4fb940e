/*
 * Describes the city and its network as plain data: World holds the clock, weather, police level
 * and collections of nodes, districts, locations, routes and buildings. Nodes are keyed by IP,
 * districts and locations by Id, all ignoring case. Access to a node is stored per actor id:
 * HasAccess checks one actor, while IsCompromised is true as soon as any actor holds a grant; a
 * building counts as breached once every layer is defeated.
 */
namespace BlackHatCity.Core;

/// <summary>Die Stadt und ihr Netz: Zeit, Wetter, Polizei, Knoten (nach IP), Orte, Wege und Gebäude.</summary>
public sealed class World
{
    public long Tick { get; set; }
    /// <summary>
    /// A new world starts on day 1 at hour 20.
    /// </summary>
    public int Day { get; set; } = 1;
    public int Hour { get; set; } = 20;
    public Weather Weather { get; set; } = Weather.Clear;
    public int PoliceLevel { get; set; }
    /// <summary>
    /// Keyed by IP, so a node added under an IP already present replaces the old one.
    /// </summary>
    public Dictionary<string, NetworkNode> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<NetworkEdge> Edges { get; } = [];
    public Dictionary<string, District> Districts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Location> Locations { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Route> Routes { get; } = [];
    public List<Building> Buildings { get; } = [];
    /// <summary>Orte mit sicherem Uplink.</summary>
    public HashSet<string> SecureLocations { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record District(string Id, string Name, int Security, string Mood);

public sealed record Route(string From, string To, int TravelTicks, PhysicalRisk Risk);

/// <summary>Ergebnis einer Bewegung durch die Stadt.</summary>
public sealed record PhysicalEvent(string Kind, string Text, int Encounters, int Ticks);

public sealed class Building
{
    /// <summary>
    /// Id, Name and LocationId must be given at creation and cannot change afterwards; Layers can
    /// still be added to.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string LocationId { get; init; }
    public string Description { get; init; } = "";
    public bool GrantsSecureUplink { get; init; }
    public List<BuildingLayer> Layers { get; } = [];
    /// <summary>
    /// All over an empty list is true, so a building without layers counts as fully breached.
    /// </summary>
    public bool FullyBreached => Layers.All(layer => layer.Defeated);
}

public sealed class BuildingLayer
{
    public required SecurityClass Class { get; init; }
    public required int Level { get; init; }
    public bool Defeated { get; set; }
}

/// <summary>Ein Knoten im Netz der Stadt. Zugänge gelten je Spieler.</summary>
public sealed class NetworkNode(string ip, string name, NodeKind kind, int Difficulty, bool Bootstrap, string? id = null)
{
    /// <summary>
    /// Falls back to the IP when no id is given.
    /// </summary>
    public string Id { get; } = id ?? ip;
    public string Ip { get; } = ip;
    public string Name { get; set; } = name;
    public NodeKind Kind { get; } = kind;
    /// <summary>
    /// Starts with the Difficulty argument, and HasIds below with the Bootstrap argument.
    /// </summary>
    public int Security { get; set; } = Difficulty;
    public bool HasIds { get; set; } = Bootstrap;
    public bool IsHoneypot { get; set; }
    public bool IsDiscovered { get; set; }
    public bool IsCompromised => Access.Count > 0;
    public bool InDirectory { get; set; }
    public bool IsOpenRelay { get; set; }
    public bool IsPublic { get; set; }
    public bool LoginProtected { get; set; }
    /// <summary>
    /// Logging is on by default, unlike the other flags.
    /// </summary>
    public bool HasLogging { get; set; } = true;
    public string Description { get; set; } = "";
    public string Company { get; set; } = "";
    public string Role { get; set; } = "";
    public string? MissionId { get; set; }
    /// <summary>Leitung des Ziels in MB/s; 0 = keine Grenze.</summary>
    public int Bandwidth { get; set; }
    public List<Port> Ports { get; } = [];
    public List<SimFile> Files { get; } = [];
    public List<string> Links { get; } = [];
    public List<AdminContact> Admins { get; } = [];
    /// <summary>
    /// Keyed by actor id with exact case, one grant per actor.
    /// </summary>
    public Dictionary<string, AccessGrant> Access { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Sniffers { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Injections { get; } = new(StringComparer.Ordinal);
    public HashSet<string> FudProxyOwners { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Overwrites an earlier grant of the same actor, so source and tick always show the latest
    /// one.
    /// </summary>
    public void Grant(string actorId, string source, long tick) => Access[actorId] = new AccessGrant(actorId, source, tick);
    public bool HasAccess(string actorId) => Access.ContainsKey(actorId);
}

public sealed record Port(int Number, string Service, bool IsOpen, bool IsVulnerable);

public sealed record AdminContact(string Name, string Email, string Role);

/// <summary>Eine Datei auf einem Knoten, im Inventar oder im Rack-Depot.</summary>
public sealed record SimFile(string Name, int SizeMb, FileKind Kind, bool IsEncrypted = false, int Value = 0, string? Content = null, string? Origin = null, bool IsMission = false);
