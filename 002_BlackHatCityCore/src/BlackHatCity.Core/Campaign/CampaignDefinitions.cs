/*
 * Declares the campaign content records as loaded from definitions, and the mutable runtime
 * classes built from them: a running mission with its objectives and decisions, and the overall
 * campaign progress. MissionPersistence saves only the mission id, deadline, escalation flags and
 * completed objective ids; a load rebuilds the mission from the content and lays those values on
 * top. Objectives can depend on earlier decisions, so the active set changes as Decisions fills.
 */
namespace BlackHatCity.Core;

/// <summary>Der Kampagnen-Content aus campaign.json: Bezirke, Orte, Wege, die Hauptlinie und die Finale.</summary>
public sealed record CampaignDefinition(
    IReadOnlyList<District> Districts,
    IReadOnlyList<LocationDefinition> Locations,
    IReadOnlyList<Route> Routes,
    IReadOnlyList<MissionDefinition> Missions,
    IReadOnlyList<MissionDefinition> Finales)
{
    /// <summary>
    /// Just another name for Missions; finales are not part of the main line.
    /// </summary>
    public IReadOnlyList<MissionDefinition> MainLine => Missions;

    /// <summary>
    /// Searches the main line first and the finales after it, ignoring case; on a duplicate id the
    /// main-line mission wins, and an unknown id gives null.
    /// </summary>
    public MissionDefinition? Find(string id) => Missions.Concat(Finales)
        .FirstOrDefault(mission => mission.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}

public sealed record LocationDefinition(string Id, string Name, string District, IReadOnlyList<string>? AccessModes);

public sealed record MissionDefinition(
    string Id,
    CampaignAct Act,
    string Title,
    MissionType Type,
    IReadOnlyList<string> Briefing,
    int Reward,
    int DeadlineTicks,
    IReadOnlyList<NodeDefinition> Nodes,
    IReadOnlyList<EntryDefinition> Entries,
    IReadOnlyList<ObjectiveDefinition> Objectives,
    string Source,
    bool Dynamic,
    bool PaysOut,
    string? TrapFile,
    string? DisablesIdsOnInject,
    IReadOnlyList<string>? Unlocks,
    CompletionDefinition? OnComplete,
    Ending RequiresEnding);

public sealed record NodeDefinition(string Ip, string Name, NodeKind Kind, int Security, bool Honeypot, bool Ids, string Description,
    IReadOnlyList<PortDefinition>? Ports, IReadOnlyList<FileDefinition>? Files, IReadOnlyList<string>? Links);

public sealed record PortDefinition(int Number, string Service, bool Open, bool Vulnerable);

public sealed record FileDefinition(string Name, int Size, FileKind Kind, bool Encrypted, int Value, string? Content);

public sealed record EntryDefinition(string Ip, string Location);

/// <summary>
/// RequiresDecision and RequiresOption are copied onto MissionObjective, where they decide whether
/// the objective counts as active.
/// </summary>
public sealed record ObjectiveDefinition(string Id, ObjectiveKind Kind, string Description, string? TargetIp, string? File, string? Location,
    int Threshold, IReadOnlyList<string>? Options, string? RequiresDecision, string? RequiresOption);

public sealed record CompletionDefinition(Dictionary<string, int>? Reputation, int Police, IReadOnlyList<string>? Feed,
    Dictionary<string, Dictionary<string, int>>? ReputationByOption);

/// <summary>Eine laufende Mission der Kampagne.</summary>
public sealed class Mission
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public MissionType Type { get; init; }
    public CampaignAct Act { get; init; }
    public string Source { get; init; } = "";
    public IReadOnlyList<string> Briefing { get; init; } = [];
    public int Reward { get; init; }
    public bool PaysOut { get; init; }
    public bool AllowsDynamicObjective { get; init; }
    public string? TrapFile { get; init; }
    public string? DisablesIdsOnInject { get; init; }
    public IReadOnlyList<string> UnlocksOnAccept { get; init; } = [];
    public IReadOnlyList<string> FeedOnComplete { get; init; } = [];
    public int PoliceOnComplete { get; init; }
    /// <summary>
    /// Settable so that loading a save can put back the stored deadline over the one computed when
    /// the mission starts.
    /// </summary>
    public long DeadlineTick { get; set; }
    public Dictionary<Faction, int> ReputationOnComplete { get; } = new();
    /// <summary>
    /// Option names are matched without regard to case.
    /// </summary>
    public Dictionary<string, Dictionary<Faction, int>> ReputationByOption { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> NodeIps { get; } = [];
    public List<MissionObjective> Objectives { get; } = [];
    /// <summary>
    /// Keyed by objective id: on load, MissionPersistence copies each completed objective's option
    /// from the campaign decision key "missionId:objectiveId" into this map under the objective's
    /// id.
    /// </summary>
    public Dictionary<string, string> Decisions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public MissionPhase Phase { get; set; } = MissionPhase.Execution;
    public bool WasDetected { get; set; }
    public bool SecurityEscalated { get; set; }

    public bool IsOver => Phase is MissionPhase.Completed or MissionPhase.Failed;

    /// <summary>Ziele, deren Entscheidungs-Bedingung erfüllt ist.</summary>
    public IEnumerable<MissionObjective> ActiveObjectives => Objectives.Where(objective =>
        objective.RequiresDecision is null
        || Decisions.TryGetValue(objective.RequiresDecision, out var option)
           && (objective.RequiresOption is null || option.Equals(objective.RequiresOption, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// An objective with no RequiresDecision is always active; otherwise its decision must be
    /// recorded and, if RequiresOption is set, must match it ignoring case. For example,
    /// RequiresDecision "d1" with RequiresOption "leak" is active when Decisions["d1"] is "LEAK"
    /// and inactive when d1 is missing. With no active objectives this is true, because All is true
    /// on an empty set.
    /// </summary>
    public bool AllObjectivesComplete => ActiveObjectives.All(objective => objective.IsCompleted);
}

public sealed class MissionObjective
{
    public required string Id { get; init; }
    public ObjectiveKind Kind { get; init; }
    public string Description { get; init; } = "";
    public string? TargetIp { get; init; }
    public string? File { get; init; }
    public string? LocationId { get; init; }
    public int Threshold { get; init; }
    public IReadOnlyList<string> Options { get; init; } = [];
    public string? RequiresDecision { get; init; }
    public string? RequiresOption { get; init; }
    public bool IsScaled { get; init; }
    public bool IsCompleted { get; set; }
    /// <summary>
    /// On load, every restored completed objective is credited to the primary player.
    /// </summary>
    public string? CompletedBy { get; set; }
}

public sealed record MissionConsequence(ConsequenceKind Kind, string Text)
{
    /// <summary>
    /// One shared instance that stands for no consequence.
    /// </summary>
    public static MissionConsequence None { get; } = new(ConsequenceKind.None, "");
}

/// <summary>Stand der Kampagne: Hauptlinien-Index, Ende, freigeschaltete Befehle, Entscheidungen.</summary>
public sealed class CampaignState
{
    public int Index { get; set; }
    public bool IsComplete { get; set; }
    public Ending Ending { get; set; } = Ending.Undecided;
    /// <summary>
    /// Command names are compared ignoring case.
    /// </summary>
    public HashSet<string> UnlockedCommands { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> CompletedMissionIds { get; } = [];
    /// <summary>
    /// Keys take the form "missionId:objectiveId", the form MissionPersistence uses to look up a
    /// completed objective's chosen option.
    /// </summary>
    public Dictionary<string, string> Decisions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Faction? FriendFaction { get; set; }
    public int GeneratedContracts { get; set; }
}
