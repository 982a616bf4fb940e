/*
 * Tracks one owned rack: its capacities are looked up from HostCatalog by Model and Tier on every
 * read, while BusyCpu and BusyRam hold the load already booked and Stash holds files that count
 * against Storage.
 */
namespace BlackHatCity.Core;

/// <summary>Ein gekauftes Server-Rack: Besitz, Profil, Stufe, gebuchte Last und Depot.</summary>
public sealed class HostedServer
{
    public required string Id { get; init; }
    public HostOwnerKind OwnerKind { get; set; }
    public required string OwnerId { get; set; }
    public HostProfile Profile { get; set; } = HostProfile.Relay;
    public string Model { get; set; } = HostCatalog.Standard;
    public int Tier { get; set; } = 1;
    public long CreatedAtTick { get; set; }
    public string? ReservedOpId { get; set; }
    public int BusyCpu { get; set; }
    public int BusyRam { get; set; }
    public List<SimFile> Stash { get; } = [];

    /// <summary>
    /// Not cached, so changing Model or Tier changes all four capacities at once.
    /// </summary>
    private HostCapacity Capacity => HostCatalog.Capacity(Model, Tier);
    public int Cpu => Capacity.Cpu;
    public int Ram => Capacity.Ram;
    public int Storage => Capacity.Storage;
    public int Bandwidth => Capacity.Bandwidth;
    /// <summary>
    /// Summed on each call; an empty stash gives 0.
    /// </summary>
    public int StashUsed => Stash.Sum(file => file.SizeMb);

    /// <summary>
    /// Equality still fits: with Cpu 8 and BusyCpu 6, a request of 2 passes and 3 fails; RAM must
    /// fit as well.
    /// </summary>
    public bool CanCompute(int cpu, int ram) => BusyCpu + cpu <= Cpu && BusyRam + ram <= Ram;
    public bool CanStash(int mb) => StashUsed + mb <= Storage;
}

/// <summary>Kapazität eines Racks je Modell und Stufe.</summary>
public sealed record HostCapacity(int Cpu, int Ram, int Storage, int Bandwidth, double RelayBrake, int ComputeRate);

/// <summary>Ein Rack-Modell als Sammlungskarte: Problem, Nutzen, Nachteil, Quelle und Doppel-Regel.</summary>
public sealed record HostModel(string Id, string Name, int BuyPrice, string Problem, string Benefit, string Downside, string Source, string Duplicates);
