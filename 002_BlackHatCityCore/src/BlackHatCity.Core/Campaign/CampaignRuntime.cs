/*
 * Runs the campaign over one shared GameState. It picks the current mission definition from the
 * main line, or from the finales once the main line is used up, and turns it into a running
 * mission through MissionLoader. Sync checks each open objective after every command and calls
 * Complete once all are done. Complete applies money, reputation and police effects, then Advance
 * moves the campaign index and starts the next mission at once. Decisions are stored both on the
 * mission and in the campaign under "missionId:objectiveId", and that campaign copy is what later
 * branches read.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Der Ablauf der Kampagne: Annahme, Zielverfolgung, Konsequenzen, Abschluss —
/// und die Weichen (Entscheidungen, Ende, Finale).
/// </summary>
public sealed class CampaignRuntime
{
    public const string GameVersion = "1.0.0";

    private readonly GameState _state;

    public CampaignRuntime(GameState state) => _state = state;

    /// <summary>
    /// While the index is inside the main line, it returns that entry; past it, it returns the
    /// first finale whose RequiresEnding equals the chosen ending, or null if none matches.
    /// </summary>
    public MissionDefinition? CurrentDefinition
    {
        get
        {
            var main = _state.Content.MainLine;
            if (_state.Campaign.Index < main.Count) return main[_state.Campaign.Index];
            return _state.Content.Finales.FirstOrDefault(mission => mission.RequiresEnding == _state.Campaign.Ending);
        }
    }

    /// <summary>Nimmt die aktuelle Annahme als laufende Mission an.</summary>
    public Mission? StartCurrentMission()
    {
        // A mission that is still running is returned unchanged, so repeated calls never build a
        // second instance or add its nodes twice.
        if (_state.Mission is { IsOver: false }) return _state.Mission;
        var definition = CurrentDefinition;
        if (definition == null) return null;

        // At least 1, so an empty player table still loads the mission at solo size with no
        // replicas.
        int playerCount = Math.Max(1, _state.Players.Count);
        var mission = MissionLoader.Instantiate(_state, definition, playerCount);
        _state.Mission = mission;
        foreach (var command in mission.UnlocksOnAccept) _state.Campaign.UnlockedCommands.Add(command);
        _state.AddFeed($"== {mission.Title} ({mission.Act}) — Quelle: {mission.Source} ==");
        foreach (var line in mission.Briefing) _state.AddFeed(line);
        return mission;
    }

    /// <summary>Merkt eine Entscheidung der aktuellen Mission — bleibt über Neustart erhalten.</summary>
    public void RecordDecision(Mission mission, string objectiveId, string option)
    {
        // The campaign key joins mission and objective ids, e.g. "double-contract" and "contract"
        // give "double-contract:contract", which ResolveFriendFaction reads.
        mission.Decisions[objectiveId] = option;
        _state.Campaign.Decisions[mission.Id + ":" + objectiveId] = option;

        // Die Wahl im entscheidenden Auftrag legt das Ende fest.
        if (mission.Id == "perfect-hack" && objectiveId == "ending" && Enum.TryParse<Ending>(option, ignoreCase: true, out var ending))
            _state.Campaign.Ending = ending;
        if (mission.Id == "who-was-it")
            ResolveFriendFaction();
    }

    /// <summary>Zielverfolgung einmal pro Befehl. Liefert Konsequenzen (z.B. MissionCompleted).</summary>
    public MissionConsequence Sync(Player actor)
    {
        var mission = _state.Mission;
        if (mission == null || mission.IsOver) return MissionConsequence.None;

        // Only objectives that are still open are checked, so CompletedBy keeps the first player
        // who met each one.
        foreach (var objective in mission.ActiveObjectives.Where(objective => !objective.IsCompleted))
        {
            if (Satisfied(objective, actor))
            {
                objective.IsCompleted = true;
                objective.CompletedBy = actor.Id;
                _state.AddFeed("[Ziel erfüllt] " + objective.Description);
            }
        }

        // The phase check keeps Complete from running twice for the same mission.
        return mission.AllObjectivesComplete && mission.Phase != MissionPhase.Completed
            ? Complete(mission, actor)
            : MissionConsequence.None;
    }

    private bool Satisfied(MissionObjective objective, Player actor) => objective.Kind switch
    {
        ObjectiveKind.Download => objective.File != null && actor.HasFile(objective.File),
        ObjectiveKind.Upload => objective.CompletedBy != null,
        ObjectiveKind.Delete => objective.TargetIp != null && _state.World.Nodes.TryGetValue(objective.TargetIp, out var node)
                                && node.Files.All(file => !file.Name.Equals(objective.File, StringComparison.OrdinalIgnoreCase)),
        ObjectiveKind.Sniff => objective.TargetIp != null && _state.World.Nodes.TryGetValue(objective.TargetIp, out var node) && node.Sniffers.Count > 0,
        ObjectiveKind.Inject => objective.TargetIp != null && _state.World.Nodes.TryGetValue(objective.TargetIp, out var node) && node.Injections.Count > 0,
        ObjectiveKind.Scan => objective.TargetIp != null && _state.World.Nodes.TryGetValue(objective.TargetIp, out var node) && node.IsDiscovered,
        ObjectiveKind.Travel => objective.LocationId != null && _state.Players.Values.Any(player => player.LocationId.Equals(objective.LocationId, StringComparison.OrdinalIgnoreCase)),
        ObjectiveKind.Repair => _state.Players.Values.Any(player => player.Laptop.Damage == 0 && player.Laptop.IsOperational) && actor.Laptop.Damage == 0,
        ObjectiveKind.Obfuscate => _state.Players.Values.Any(player => player.Connection.Obfuscation >= objective.Threshold),
        ObjectiveKind.Stealth => objective.CompletedBy != null,
        ObjectiveKind.Decide => objective.CompletedBy != null,
        _ => false,
    };

    /// <summary>Ziel-Hook beim physischen Trennen der Leitung — der Weg durchs Türloch.</summary>
    public void NotifyDisconnect(Player actor)
    {
        var mission = _state.Mission;
        if (mission == null || mission.IsOver) return;
        // A Stealth objective is met when the disconnecting player's Trace is below its Threshold;
        // e.g. Trace 40 against Threshold 50 succeeds. Completing the mission is left to the next
        // Sync.
        foreach (var objective in mission.ActiveObjectives.Where(o => o.Kind == ObjectiveKind.Stealth && !o.IsCompleted))
        {
            if (actor.Trace < objective.Threshold)
            {
                objective.IsCompleted = true; objective.CompletedBy = actor.Id; actor.Stats.Escapes++;
                _state.AddFeed("[Ziel erfüllt] " + objective.Description);
            }
        }
    }

    private MissionConsequence Complete(Mission mission, Player actor)
    {
        mission.Phase = MissionPhase.Completed;
        if (mission.PaysOut)
        {
            actor.Money += mission.Reward;
            actor.Bank.Record("Von", mission.Source, actor.AccountNumber.ToString(), mission.Reward, _state.World.Tick);
        }

        // The first value in the mission's Decisions selects the option-specific reputation table;
        // if no decision was recorded, only the flat table applies.
        var chosenOption = mission.Decisions.Values.FirstOrDefault();
        foreach (var (faction, amount) in mission.ReputationOnComplete) _state.Reputation[faction] += amount;
        if (chosenOption != null && mission.ReputationByOption.TryGetValue(chosenOption, out var byOption))
            foreach (var (faction, amount) in byOption) _state.Reputation[faction] += amount;
        // Police level stays within 0 to 5; e.g. level 4 with PoliceOnComplete 3 gives 5.
        _state.World.PoliceLevel = Math.Clamp(_state.World.PoliceLevel + mission.PoliceOnComplete, 0, 5);

        foreach (var line in mission.FeedOnComplete) _state.AddFeed(line);
        _state.AddFeed("Auftrag abgeschlossen: " + mission.Title + (mission.PaysOut ? $" (+{mission.Reward} CR)" : string.Empty) + ".");
        _state.Campaign.CompletedMissionIds.Add(mission.Id);
        Advance();
        return new MissionConsequence(ConsequenceKind.MissionCompleted, mission.Title + " abgeschlossen.");
    }

    private void Advance()
    {
        var main = _state.Content.MainLine;
        // The index only grows while it is inside the main line; completing a mission once it is
        // past the end, which is the finale, closes the campaign.
        if (_state.Campaign.Index < main.Count) _state.Campaign.Index++;
        else { _state.Campaign.IsComplete = true; _state.AddFeed("Die Kampagne ist abgeschlossen. Meridian bleibt offen — neue Aufträge über 'contract'."); return; }

        // Wer die Hauptlinie beendet, ohne ein Ende zu wählen, landet still in der Geisterschaft.
        if (_state.Campaign.Index >= main.Count && _state.Campaign.Ending == Ending.Undecided)
            _state.Campaign.Ending = Ending.Ghost;
        // The Ghost default is set before this call, so CurrentDefinition can already find the
        // matching finale.
        StartCurrentMission();
    }

    private void ResolveFriendFaction()
    {
        // Only the exact option "protect" in the double-contract decision puts the friend with the
        // IndependentOperators; any other value, or no decision, gives CreativeMinds.
        if (_state.Campaign.Decisions.TryGetValue("double-contract:contract", out var choice) && choice == "protect")
            _state.Campaign.FriendFaction = Faction.IndependentOperators;
        else
            _state.Campaign.FriendFaction = Faction.CreativeMinds;
        _state.AddFeed($"Der Freund steht auf der Seite der Fraktion: {_state.Campaign.FriendFaction}.");
    }
}
