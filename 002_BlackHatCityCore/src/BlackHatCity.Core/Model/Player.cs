/*
 * Models a player as one mutable object: identity and money, trace state, the laptop, bank and
 * connection, plus sets and maps of files, software, modules and cards. The name-keyed collections
 * compare case-insensitively, so lookups such as HasFile ignore case. Derived values like Trace,
 * DiskFreeMb and HasActiveRedOp are computed on each read from the stored fields.
 */
namespace BlackHatCity.Core;

/// <summary>Ein Spieler: Laptop, Konto, Leitung, Dateien, Software, Fortschritt und Trace.</summary>
public sealed class Player
{
    /// <summary>
    /// Only id, alias and account number are set here; Money starts at 0 and everything else at its
    /// default.
    /// </summary>
    public Player(string id, string alias, int accountNumber)
    {
        Id = id; Alias = alias; AccountNumber = accountNumber;
    }

    public string Id { get; }
    /// <summary>
    /// Changeable after creation, unlike Id.
    /// </summary>
    public string Alias { get; set; }
    public int AccountNumber { get; set; }
    public int Money { get; set; }
    public string LocationId { get; set; } = "";
    public string? CrewId { get; set; }
    public int Reputation { get; set; }

    /// <summary>Trace-Wert 0..5; <see cref="Trace"/> ist die ganze Stufe davon.</summary>
    public double TraceValue { get; set; }
    /// <summary>
    /// Rounds down, e.g. TraceValue 2.7 gives stage 2.
    /// </summary>
    public int Trace => (int)Math.Floor(TraceValue);
    /// <summary>Abgemeldete Spieler: ihr Trace läuft nicht weiter.</summary>
    public bool TraceFrozen { get; set; }
    public int TraceDetectorLevel { get; set; }
    public ActiveTrace? Hunt { get; set; }
    public long JailUntilTick { get; set; }

    public Laptop Laptop { get; } = new();
    public BankAccount Bank { get; } = new();
    public Connection Connection { get; } = new();
    public bool HasUplink { get; set; }
    public string UplinkAccess { get; set; } = "";
    public bool QuickConnect { get; set; }
    /// <summary>
    /// Starts at 1, while TraceDetectorLevel starts at 0.
    /// </summary>
    public int LogDeleterLevel { get; set; } = 1;

    /// <summary>
    /// Keyed by file name ignoring case, so "Data.bin" and "data.bin" are the same entry.
    /// </summary>
    public Dictionary<string, SimFile> Inventory { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Blueprint> Blueprints { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Software { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Bookmarks { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Missing kinds count as level 0 through GearLevel.
    /// </summary>
    public Dictionary<GearKind, int> Equipment { get; } = new();
    public List<HackProcess> Processes { get; } = [];
    public PlayerJobs Jobs { get; } = new();
    public PlayerStats Stats { get; } = new();

    public Rig? Rig { get; set; }
    public List<PartItem> Pickup { get; } = [];
    public HashSet<string> Modules { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A list, so unlike Modules it keeps order and may hold the same name more than once.
    /// </summary>
    public List<string> ModuleSlots { get; } = [];
    public HashSet<string> CraftedModules { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Cards { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? EquippedCard { get; set; }
    public HashSet<string> Cosmetics { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? WornCosmetic { get; set; }
    public Dictionary<string, int> Materials { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Mailbox Mailbox { get; } = new();
    public PersonalProgress Progress { get; } = new();

    /// <summary>Belegter Platz auf der Laptop-Platte: System plus Dateien im Inventar.</summary>
    public int DiskUsedMb => Laptop.UsedStorageMb + Inventory.Values.Sum(file => file.SizeMb);
    /// <summary>
    /// Clamped at 0: with 128 MB storage, 20 MB system and 120 MB of files, used is 140 and free is
    /// 0, not -12.
    /// </summary>
    public int DiskFreeMb => Math.Max(0, Laptop.StorageMb - DiskUsedMb);
    /// <summary>
    /// True as soon as any active job is on the Red track.
    /// </summary>
    public bool HasActiveRedOp => Jobs.Active.Any(job => job.Track == JobTrack.Red);

    public bool HasFile(string name) => Inventory.ContainsKey(name);
    public bool HasSoftware(string name) => Software.Contains(name);
    public int GearLevel(GearKind kind) => Equipment.GetValueOrDefault(kind);
}

/// <summary>Der simulierte Laptop; die Startwerte sind die Grundteile des Rig-Katalogs.</summary>
public sealed class Laptop
{
    public int Cpu { get; set; } = 3;
    public int Ram { get; set; } = 6;
    public int StorageMb { get; set; } = 128;
    public int UsedStorageMb { get; set; }
    public int Battery { get; set; } = 100;
    public int BatteryCapacity { get; set; } = 100;
    public int Damage { get; set; }
    public int DownloadSpeed { get; set; } = 6;
    public int UploadSpeed { get; set; } = 4;
    /// <summary>
    /// Needs both damage below 100 and some battery left; damage 100 or battery 0 stops it.
    /// </summary>
    public bool IsOperational => Damage < 100 && Battery > 0;
}

/// <summary>Die aktive Leitung: Proxy-Kette (Route) und das verbundene Ziel.</summary>
public sealed class Connection
{
    public string? TargetIp { get; set; }
    public List<string> Route { get; } = [];
    public int Obfuscation { get; set; }
    /// <summary>
    /// Connected means only that a target IP is set; the route plays no part.
    /// </summary>
    public bool IsConnected => TargetIp is not null;

    public void Drop() => TargetIp = null;
}

/// <summary>Zähler der Spieleraktionen.</summary>
public sealed class PlayerStats
{
    public int Scans { get; set; }
    public int Connections { get; set; }
    public int Downloads { get; set; }
    public int Exploits { get; set; }
    public int Cracks { get; set; }
    public int Scripts { get; set; }
    public int Wipes { get; set; }
    public int Travels { get; set; }
    public int Escapes { get; set; }
}

/// <summary>Ein Lua-Blueprint des Spielers.</summary>
public sealed record Blueprint(string Name, string Source, int RequiredCpu = 1);

/// <summary>Ergebnis eines Blueprint-Laufs: Erfolg, Ausgabe und verbrauchte command-Aufrufe.</summary>
public sealed record BlueprintRunResult(bool Success, IReadOnlyList<string> Lines, int Used);
