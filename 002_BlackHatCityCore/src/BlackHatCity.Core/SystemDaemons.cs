namespace BlackHatCity.Core;

/// <summary>Ein laufender Prozess mit Fortschrittsbalken in MB.</summary>
public sealed class HackProcess
{
    public required string Id { get; init; }
    public required ProcessKind Kind { get; init; }
    /// <summary>Anzeigename.</summary>
    public required string Label { get; init; }
    public double TotalMb { get; init; }
    public double DoneMb { get; set; }
    /// <summary>Aktuelle Fortschrittsrate (MB/Tick).</summary>
    public double RateMb { get; set; }
    /// <summary>CPU-Last auf dem Laptop.</summary>
    public int CpuLoad { get; init; } = 1;
    /// <summary>RAM-Last auf dem Laptop.</summary>
    public int RamLoad { get; init; } = 1;
    /// <summary>Knoten, auf den der Prozess bezogen ist.</summary>
    public string? NodeIp { get; init; }
    /// <summary>Bei Transfers: Dateiname.</summary>
    public string? FileName { get; init; }
    public int AnchorNode { get; init; }
    public double Effect { get; init; } = 1.0;
    /// <summary>Rack, auf das der Prozess ausgelagert ist, mit der dort gebuchten Last.</summary>
    public string? HostedOn { get; init; }
    public int HostCpu { get; init; }
    public int HostRam { get; init; }

    public double Progress => TotalMb <= 0 ? 1.0 : Math.Clamp(DoneMb / TotalMb, 0.0, 1.0);
    public bool IsDone => DoneMb >= TotalMb;
    public int EtaTicks => RateMb <= 0 ? 0 : (int)Math.Ceiling((TotalMb - DoneMb) / RateMb);
}
