/*
 * Defines implants and the rules for their resource cost, capacity, detection and noise band. Cost
 * prices one implant in CPU and bandwidth from its kind and flags. Used sums those costs on top of
 * a base of 4 each, and Fits checks the total against a cap of 10 on both. The scan, probe and
 * band helpers read Load, Veil and Quiet, and RevierImplant holds the mutable state and snapshots
 * it through Save.
 */
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core;

public static class RevierRules
{
    public const int HardenCpu = 1;
    public const int QuietBw = 1;
    public const int RecoveryFee = 40;

    public static (int Cpu, int Bw) Cost(RevierImplant implant)
    {
        // A Kind of exactly "compute" (ordinal, case-sensitive) starts at 2 CPU and 1 bandwidth;
        // any other Kind starts at 1 CPU and 2 bandwidth.
        int cpu = implant.Kind == "compute" ? 2 : 1;
        int bw = implant.Kind == "compute" ? 1 : 2;
        if (implant.Veil) bw += 1;
        if (implant.Sensor) cpu += 1;
        if (implant.Fallback) bw += 1;
        if (implant.Harden) cpu += HardenCpu;
        if (implant.Quiet) bw += QuietBw;
        // Example: a compute implant with Sensor set and Load 1 costs 2+1+1 = 4 CPU and 1+1 = 2
        // bandwidth.
        if (implant.Load > 0)
        {
            cpu += 1;
            bw += 1;
        }
        return (cpu, bw);
    }

    public static (int Cpu, int Bw) Used(IEnumerable<RevierImplant> implants)
    {
        // The base of 4 applies even to an empty set, and every implant passed is counted, Lost
        // ones included.
        int cpu = 4;
        int bw = 4;
        foreach (var implant in implants)
        {
            var cost = Cost(implant);
            cpu += cost.Cpu;
            bw += cost.Bw;
        }
        return (cpu, bw);
    }

    public static bool Fits(IEnumerable<RevierImplant> current, RevierImplant candidate)
    {
        var used = Used(current);
        var cost = Cost(candidate);
        // When an implant with the same Id is already present, its cost is subtracted, so an
        // in-place replacement is not counted twice.
        var old = current.FirstOrDefault(item => item.Id == candidate.Id);
        if (old is null)
        {
            return used.Cpu + cost.Cpu <= 10 && used.Bw + cost.Bw <= 10;
        }

        var oldCost = Cost(old);
        return used.Cpu - oldCost.Cpu + cost.Cpu <= 10 && used.Bw - oldCost.Bw + cost.Bw <= 10;
    }

    public static bool ScanReveals(RevierImplant implant) =>
        implant.Load >= 2 || (implant.Load >= 1 && !implant.Veil && !implant.Quiet);

    /// <summary>
    /// Unlike ScanReveals, this reveals an implant with neither Veil nor Quiet even at Load 0.
    /// </summary>
    public static bool ProbeReveals(RevierImplant implant) =>
        implant.Load >= 2 || (!implant.Veil && !implant.Quiet);

    public static string Band(IEnumerable<RevierImplant> implants)
    {
        var active = implants.Where(i => !i.Lost).ToArray();
        // Lost implants are ignored, so a set with only Lost implants is also "leer".
        if (active.Length == 0) return "leer";
        return active.Any(i => i.Load >= 2 || (!i.Veil && !i.Quiet && i.Load > 0)) ? "laut" : "sparsam";
    }

    /// <summary>
    /// Applies Band's noise test to one implant without the Lost check, so it never returns "leer".
    /// </summary>
    public static string BandOf(RevierImplant implant) =>
        implant.Load >= 2 || (!implant.Veil && !implant.Quiet && implant.Load > 0) ? "laut" : "sparsam";
}

public sealed class RevierImplant
{
    public required string Id { get; init; }
    public required string HostId { get; init; }
    public required string ActorId { get; set; }
    public required string Kind { get; init; }
    public bool Veil { get; set; }
    public bool Sensor { get; set; }
    public bool Fallback { get; set; }
    public bool Harden { get; set; }
    public bool Quiet { get; set; }
    public int Load { get; set; }
    public bool Isolated { get; set; }
    public bool Lost { get; set; }
    public bool HardTried { get; set; }
    public long ExpiresAt { get; set; }
    public HashSet<string> FoundBy { get; } = new(StringComparer.Ordinal);

    public bool VisibleTo(string viewerId) => ActorId == viewerId || FoundBy.Contains(viewerId);

    /// <summary>
    /// FoundBy is copied to an array, and the positional order places FoundBy and ExpiresAt before
    /// Lost and HardTried.
    /// </summary>
    public RevierImplantSave Save() => new(
        Id,
        HostId,
        ActorId,
        Kind,
        Veil,
        Sensor,
        Fallback,
        Harden,
        Quiet,
        Load,
        Isolated,
        FoundBy.ToArray(),
        ExpiresAt,
        Lost,
        HardTried);
}
