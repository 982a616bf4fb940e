using System.Linq;

namespace BlackHatCity.Core;

/// <summary>
/// Koop: Sonderprozesse helfen bei aktivem Koop nur Mitgliedern
/// derselben Crew. BYPASS gilt nur für den jeweiligen Knoten.
/// </summary>
public static class CrewSupport
{
    public static bool CanSupport(GameState state, Player helper, Player target)
    {
        return helper.Id == target.Id
            || state.CoopEnabled
                && helper.CrewId is { } crewId
                && crewId == target.CrewId
                && state.Crews.TryGetValue(crewId, out var crew)
                && crew.IsMember(helper.Id)
                && crew.IsMember(target.Id);
    }

    /// <summary>Bestes (kleinste) BYPASS-Slowdown eines Mitglieds am angegebenen Knoten.</summary>
    public static double TraceSlow(GameState state, Player target, string? nodeIp)
    {
        if (nodeIp is null) return 1;
        var helpers = state.Players.Values.Where(helper => CanSupport(state, helper, target));
        return helpers
            .SelectMany(helper => helper.Processes)
            .Where(proc => proc.Kind == ProcessKind.MonitorBypass && proc.NodeIp == nodeIp)
            .Select(proc => proc.Effect)
            .DefaultIfEmpty(1)
            .Min();
    }
}
