namespace BlackHatCity.Core;

/// <summary>Saved alert for a player at a given tick.</summary>
public sealed record RivalAlertSave(string PlayerId, string Text, long Tick);

/// <summary>NPC implant: budget and host semantics without a separate mechanic.</summary>
public static class RivalNpc
{
    /// <summary>Role keys for the two fixed NPC implant hosts.</summary>
    public const string LogisticsRole = "logistics";
    public const string GridRole = "grid";
    /// <summary>Implant kinds.</summary>
    public const string KindRelay = "relay";
    public const string KindCompute = "compute";
    /// <summary>NPC hacker budget.</summary>
    public const int TotalCpu = 10;
    public const int TotalBw = 10;
    /// <summary>Fixed base CPU/BW use of the NPC, counted before any implant.</summary>
    public const int NpcCpu = 4;
    public const int NpcBw = 4;
    /// <summary>Implant module: relay (+1 CPU, +2 BW).</summary>
    public const int RelayCpu = 1;
    public const int RelayBw = 2;
    /// <summary>Implant module: compute (+2 CPU, +1 BW).</summary>
    public const int ComputeCpu = 2;
    public const int ComputeBw = 1;
    /// <summary>Implant module: veil (+BW) — hides the load pattern in the trace.</summary>
    public const int VeilBw = 1;
    /// <summary>Implant module: sensor (+CPU).</summary>
    public const int SensorCpu = 1;
    /// <summary>Implant module: fallback (+BW).</summary>
    public const int FallbackBw = 1;
    /// <summary>Implant module: load (+CPU +BW) — applies while the implant carries load.</summary>
    public const int LoadCpu = 1;
    public const int LoadBw = 1;

    /// <summary>Host KeyNode ids end with ":&lt;role&gt;".</summary>
    public static bool IsHost(string nodeId)
        => nodeId.EndsWith(":" + LogisticsRole, StringComparison.Ordinal)
        || nodeId.EndsWith(":" + GridRole, StringComparison.Ordinal);

    public static string HostRole(string nodeId)
        => nodeId.EndsWith(":" + GridRole, StringComparison.Ordinal) ? GridRole : LogisticsRole;

    public static string HostLabel(string nodeId)
        => HostRole(nodeId) == GridRole ? "Rechen-Host" : "Logistik-Host";

    public static string? ParseKind(string? text)
        => (text ?? "").Trim().ToLowerInvariant() switch
        {
            KindRelay or "hop" => KindRelay,
            KindCompute or "rechnen" or "cpu" => KindCompute,
            _ => null
        };

    public static string KindLabel(string kind) => kind == KindCompute ? "Rechenimplantat" : "Relay-Implantat";

    /// <summary>CPU/BW cost of an implant: base plus its modules.</summary>
    public static (int Cpu, int Bw) Cost(RivalImplant implant)
    {
        var (cpu, bw) = implant.Kind == KindCompute ? (ComputeCpu, ComputeBw) : (RelayCpu, RelayBw);
        if (implant.Veil) bw += VeilBw;
        if (implant.Sensor) cpu += SensorCpu;
        if (implant.Fallback) bw += FallbackBw;
        if (implant.Load > 0) { cpu += LoadCpu; bw += LoadBw; }
        return (cpu, bw);
    }

    /// <summary>Budget in use: NPC base cost plus the cost of every given implant.</summary>
    public static (int Cpu, int Bw) Used(IEnumerable<RivalImplant> implants)
    {
        var cpu = NpcCpu;
        var bw = NpcBw;
        foreach (var implant in implants)
        {
            var (c1, b1) = Cost(implant);
            cpu += c1;
            bw += b1;
        }

        return (cpu, bw);
    }

    /// <summary>Check whether <paramref name="candidate"/> fits into the current budget (an implant with the same Id is replaced).</summary>
    public static bool Fits(IEnumerable<RivalImplant> current, RivalImplant candidate)
    {
        var (cpu, bw) = Used(current);
        var (c1, b1) = Cost(candidate);
        var existing = current.Any(item => item.Id == candidate.Id);
        if (existing)
        {
            var old = current.First(item => item.Id == candidate.Id);
            var (c2, b2) = Cost(old);
            return cpu - c2 + c1 <= TotalCpu && bw - b2 + b1 <= TotalBw;
        }

        return cpu + c1 <= TotalCpu && bw + b1 <= TotalBw;
    }

    /// <summary>Scan reveals an implant under heavy load (Load 2+), or under any load when it has no veil.</summary>
    public static bool ScanReveals(RivalImplant implant) => implant.Load >= 2 || (implant.Load >= 1 && !implant.Veil);

    /// <summary>Patrol/tracer reveal an implant unless it is veiled without heavy load.</summary>
    public static bool ProbeReveals(RivalImplant implant) => !implant.Veil || implant.Load >= 2;
}

/// <summary>One implant on a host.</summary>
public sealed class RivalImplant
{
    public required string Id { get; init; }

    /// <summary>Host node id: <see cref="RivalNpc.IsHost"/>.</summary>
    public required string HostId { get; init; }

    public required string ActorId { get; set; }
    public required string Side { get; set; }
    public required string Kind { get; init; }
    public bool Veil { get; set; }
    public bool Sensor { get; set; }
    public bool Fallback { get; set; }
    public int Load { get; set; }

    public bool Isolated { get; set; }

    /// <summary>Implant destroyed.</summary>
    public bool Lost { get; set; }

    public HashSet<string> FoundBy { get; } = new(StringComparer.Ordinal);

    /// <summary>Visibility for an actor: owner, the owner's side and finders see the implant.</summary>
    public bool VisibleTo(string viewerId, string? viewerSide)
        => ActorId == viewerId
           || (viewerSide is { Length: > 0 } && Side == viewerSide)
           || FoundBy.Contains(viewerId);

    public RivalImplantSave Save() => new(Id, HostId, ActorId, Side, Kind, Veil, Sensor, Fallback, Load, Isolated, FoundBy.ToArray(), Lost);
}

/// <summary>Summary of one side.</summary>
public sealed record RivalSideDto(string Id, string Name, int Members, IReadOnlyList<string> Aliases, bool Budget, bool Loadout, bool Ready, int OpenSlots = 0, int Helpers = 0);

/// <summary>A timed effect on a node path.</summary>
public sealed record RivalEffectDto(string Path, string Kind, int SecondsLeft);
