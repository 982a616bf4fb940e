using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>Der laufende Auftrag der Hauptlinie im Spielstand: Frist, Eskalation und erfüllte Ziele.</summary>
public sealed record MissionSave(int Version, string Id, long DeadlineTick, bool WasDetected, bool SecurityEscalated, IReadOnlyList<string> Completed);

/// <summary>
/// Register "mission": der Auftrag selbst entsteht beim Laden neu aus dem Content (nach dem gespeicherten Kampagnen-Index);
/// das Register legt Frist und erfüllte Ziele darüber. Die Entscheidungen stehen schon in <see cref="CampaignState.Decisions"/>.
/// </summary>
public static class MissionPersistence
{
    public const string MetaKey = "mission";
    public const int CurrentVersion = 1;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(GameState state) => state.Mission is { IsOver: false } mission
        ? JsonSerializer.Serialize(new MissionSave(CurrentVersion, mission.Id, mission.DeadlineTick, mission.WasDetected, mission.SecurityEscalated,
            mission.Objectives.Where(objective => objective.IsCompleted).Select(objective => objective.Id).ToArray()), Json)
        : "";

    public static void Apply(GameState state, string json)
    {
        var save = JsonSerializer.Deserialize<MissionSave>(json, Json);
        if (save is null || save.Completed == null || save.Version is < 1 or > CurrentVersion)
            throw new InvalidOperationException("Nicht unterstützte Auftrags-Version.");
        if (state.Campaign.IsComplete) return;
        var mission = new CampaignRuntime(state).StartCurrentMission();
        if (mission is null || mission.Id != save.Id) return;

        mission.DeadlineTick = save.DeadlineTick;
        mission.WasDetected = save.WasDetected;
        mission.SecurityEscalated = save.SecurityEscalated;
        foreach (var objective in mission.Objectives.Where(objective => save.Completed.Contains(objective.Id)))
        {
            objective.IsCompleted = true;
            objective.CompletedBy = state.PrimaryPlayerId;
            if (state.Campaign.Decisions.TryGetValue(mission.Id + ":" + objective.Id, out var option)) mission.Decisions[objective.Id] = option;
        }
    }
}
