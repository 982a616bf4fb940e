/*
 * Holds the whole session state in one object: the world, players keyed by id, campaign, markets,
 * crews, servers and the optional Alpha desks. AddPlayer hands out unique account numbers and
 * makes the first player added the primary one, which Primary then reads.
 */
namespace BlackHatCity.Core;

/// <summary>Der ganze Spielstand einer Session: Welt, Spieler, Crews, Märkte, Kampagne und die Alpha-Desks.</summary>
public sealed partial class GameState(CampaignDefinition content)
{
    /// <summary>
    /// Next account number to try; AddPlayer moves it past numbers already held.
    /// </summary>
    private int _nextAccount = 4711;

    public CampaignDefinition Content { get; } = content;
    public World World { get; } = new();
    public Dictionary<string, Player> Players { get; } = new(StringComparer.Ordinal);
    public string PrimaryPlayerId { get; set; } = "";
    /// <summary>
    /// Throws from the dictionary indexer while PrimaryPlayerId is still empty or names no player.
    /// </summary>
    public Player Primary => Players[PrimaryPlayerId];
    /// <summary>Wird von jeder Änderung hochgezählt.</summary>
    public int Revision { get; set; }
    public bool CoopEnabled { get; set; }

    public CampaignState Campaign { get; } = new();
    public Mission? Mission { get; set; }
    public PvpMatch? PvP { get; set; }
    /// <summary>
    /// Every faction starts at 0.
    /// </summary>
    public Dictionary<Faction, int> Reputation { get; } = Enum.GetValues<Faction>().ToDictionary(faction => faction, _ => 0);
    public JobCatalog Jobs { get; } = new();
    public List<string> Feed { get; } = [];

    public Dictionary<string, Crew> Crews { get; } = new(StringComparer.Ordinal);
    public LicenseRegistryState Licenses { get; } = new();
    public UsedMarketState Market { get; } = new();
    public Dictionary<string, HostedServer> Servers { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, PublishedService> Services { get; } = new(StringComparer.Ordinal);
    public CollaborationBoard Board { get; } = new();
    public OnlineAlpha? Alpha { get; set; }

    public Player AddPlayer(string id, string alias)
    {
        while (Players.Values.Any(player => player.AccountNumber == _nextAccount)) _nextAccount++;
        // Starts at the first campaign location, or an empty id if the content has none.
        var player = new Player(id, alias, _nextAccount++) { LocationId = Content.Locations.Count > 0 ? Content.Locations[0].Id : "" };
        // An existing id is replaced, not rejected.
        Players[id] = player;
        if (PrimaryPlayerId.Length == 0) PrimaryPlayerId = id;
        return player;
    }

    public void AddFeed(string line) => Feed.Add(line);
}

/// <summary>Ein klassisches PvP-Match zweier Crews um ein Ziel.</summary>
public sealed class PvpMatch(string id, string targetId)
{
    public string Id { get; } = id;
    public string TargetId { get; } = targetId;
    /// <summary>
    /// New matches start in the lobby.
    /// </summary>
    public PvPStatus Status { get; set; } = PvPStatus.Lobby;
    public string? Winner { get; set; }
    public Dictionary<string, PvpCrew> Crews { get; } = new(StringComparer.Ordinal);
}

/// <summary>Ergebnis eines Befehls: Erfolg, Ausgabezeilen und die Revision danach.</summary>
public sealed record CommandResult(bool Success, IReadOnlyList<string> Lines, int Revision);
