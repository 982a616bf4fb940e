namespace BlackHatCity.Core;

/// <summary>Der Spielstand als Datei: Primärspieler, Welt, Kampagne, der Spieler-Blob und die Register-Blobs (<see cref="GameState.ExportMeta"/>).</summary>
public sealed record SaveGame(
    int Version, string Alias, int Money, double Trace, int Battery, int BatteryCapacity, int Damage,
    int Cpu, int Ram, int StorageMb, int UsedStorageMb, string LocationId,
    long Tick, int Day, int Hour, Weather Weather, int PoliceLevel,
    int CampaignIndex, bool CampaignComplete, Ending Ending,
    IReadOnlyList<string> Inventory, IReadOnlyList<string> UnlockedCommands, IReadOnlyList<string> CompletedMissions,
    Dictionary<string, string> Decisions, Dictionary<string, int> Reputation, PlayerStats? Stats, string? PlayerBlob,
    string? PlayerId = null, IReadOnlyDictionary<string, string>? Meta = null);

/// <summary>Die Spielerdaten im Spieler-Blob.</summary>
public sealed record PlayerSave(
    string Alias, int Money, int AccountNumber, string LocationId, double Trace, int TraceDetector,
    int Cpu, int Ram, int StorageMb, int UsedStorageMb, int Battery, int BatteryCapacity, int Damage,
    IReadOnlyList<string> Software, Dictionary<string, int> Equipment, IReadOnlyList<string> Bookmarks,
    int Loan, IReadOnlyList<BankTransaction> Transactions, bool Uplink, string? UplinkAccess,
    IReadOnlyList<SavedHostFile> Inventory, long JailUntilTick, int Reputation, int JobsDone, int StandardIndex, string? CrewId,
    IReadOnlyList<string>? CompletedJobs, IReadOnlyList<SavedJob>? ActiveJobs,
    int DownloadSpeed, int UploadSpeed, bool QuickConnect, int LogDeleterLevel,
    SavedRig? Rig = null, IReadOnlyList<SavedPart>? Pickup = null, IReadOnlyList<string>? ModuleSlots = null,
    IReadOnlyList<string>? CraftedModules = null, IReadOnlyList<string>? Cards = null, string? EquippedCard = null,
    IReadOnlyList<string>? Cosmetics = null, string? WornCosmetic = null, Dictionary<string, int>? Materials = null,
    IReadOnlyList<SavedMessage>? Mail = null, int MailSeq = 0);

/// <summary>Ein angenommener Job im Spieler-Blob.</summary>
public sealed record SavedJob(
    string Id, string Track, string Title, string Brief, string TargetIp, string TargetName,
    string? File, int Reward, int Difficulty, string Sender, string Scope,
    string Category, int DeadlineTicks, int RepReward, int RepPenalty,
    long ExpiryTick, bool IsIntro, bool ScriptedBust, int Stipend);
