namespace BlackHatCity.Core;

/// <summary>Die Kampagne am Engine: Entscheidungen, freie Aufträge nach der Kampagne und die Fristen auf der Uhr.</summary>
public sealed partial class GameEngine
{
    public MissionDirector Director { get; } = new();

    private CommandResult CampaignCommand(Player player, string[] tokens) => tokens[0].ToLowerInvariant() switch
    {
        "decide" => Decide(player, tokens.ElementAtOrDefault(1), tokens.ElementAtOrDefault(2)),
        _ => Contract(),
    };

    /// <summary>decide [Ziel] [Option]: fällt die Entscheidung eines offenen Decide-Ziels; Sync hakt es danach ab.</summary>
    private CommandResult Decide(Player player, string? objectiveId, string? option)
    {
        var mission = State.Mission;
        if (mission is null || mission.IsOver) return Refuse("Kein laufender Auftrag.");
        if (objectiveId is null) return Refuse("decide [Ziel] [Option]");
        var target = mission.ActiveObjectives.FirstOrDefault(objective => objective.Kind == ObjectiveKind.Decide && !objective.IsCompleted
            && objective.Id.Equals(objectiveId, StringComparison.OrdinalIgnoreCase));
        if (target is null) return Refuse($"Keine offene Entscheidung {objectiveId}.");
        var chosen = target.Options.FirstOrDefault(candidate => candidate.Equals(option, StringComparison.OrdinalIgnoreCase));
        if (chosen is null) return Refuse($"decide {target.Id} [{string.Join("|", target.Options)}]");

        Campaign.RecordDecision(mission, target.Id, chosen);
        target.CompletedBy = player.Id;
        return Reply((true, $"Entscheidung {target.Id}: {chosen}."));
    }

    /// <summary>contract: nach der Kampagne ein neuer freier Auftrag des MissionDirector ("neue Aufträge über 'contract'").</summary>
    private CommandResult Contract()
    {
        if (!State.Campaign.IsComplete) return Refuse("Freie Aufträge gibt es erst nach der Kampagne.");
        if (State.Mission is { IsOver: false } running) return Refuse($"Erst den laufenden Auftrag abschließen: {running.Title}.");
        var mission = State.Mission = MissionLoader.Instantiate(State, Director.GenerateContract(State), Math.Max(1, State.Players.Count));
        return Lines([$"== {mission.Title} ({mission.Act}) — Quelle: {mission.Source} ==", .. mission.Briefing]);
    }

    /// <summary>Auf der Uhr: Frist und Eskalation des laufenden Auftrags (MissionDirector), je Spieler.</summary>
    private void WatchMission()
    {
        foreach (var player in State.Players.Values)
        {
            var consequence = Director.EvaluateDynamic(State, player);
            if (consequence.Kind != ConsequenceKind.None) State.AddFeed(consequence.Text);
        }
    }
}
