/*
 * Converts a Player to and from a JSON blob using web defaults, which means camelCase names and
 * case-insensitive reading. Serialize flattens player, laptop, bank, job, rig and mail state into
 * a PlayerSave record and writes enum values as their names. Apply reads such a blob back into an
 * existing Player: it clamps numbers into allowed ranges, replaces collections wholesale and drops
 * parts or equipment whose names no longer parse. Offered jobs are never saved and are cleared on
 * load, and a blob without a rig leaves the current rig in place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BlackHatCity.Core;

/// <summary>
/// Speichert die Spielerdaten als JSON.
/// </summary>
public static class PlayerPersistence
{
    /// <summary>
    /// One shared options instance is reused so System.Text.Json can cache its type metadata across
    /// calls.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Serialisiert den Spielerzustand (ohne angebotene Aufträge).</summary>
    public static string Serialize(Player p) => JsonSerializer.Serialize(new PlayerSave(
        p.Alias, p.Money, p.AccountNumber, p.LocationId,
        p.TraceValue, p.TraceDetectorLevel,
        p.Laptop.Cpu, p.Laptop.Ram, p.Laptop.StorageMb, p.Laptop.UsedStorageMb,
        p.Laptop.Battery, p.Laptop.BatteryCapacity, p.Laptop.Damage,
        p.Software.ToArray(),
        p.Equipment.ToDictionary(e => e.Key.ToString(), e => e.Value),
        p.Bookmarks.ToArray(),
        p.Bank.LoanAmount,
        p.Bank.Transactions.Select(t => new BankTransaction(t.Direction, t.Contact, t.AccountNo, t.Amount, t.Tick)).ToArray(),
        p.HasUplink, p.UplinkAccess,
        p.Inventory.Values.Select(f => new SavedHostFile(f.Name, f.SizeMb, f.Kind.ToString(), f.IsEncrypted, f.Value, f.Content)).ToArray(),
        p.JailUntilTick, p.Reputation, p.Jobs.Done, p.Jobs.StandardIndex, p.CrewId,
        p.Jobs.Completed.ToArray(),
        p.Jobs.Active.Select(ToSavedJob).ToArray(),
        p.Laptop.DownloadSpeed, p.Laptop.UploadSpeed, p.QuickConnect, p.LogDeleterLevel,
        p.Rig is null ? null : new SavedRig(p.Rig.Installed.Values.Select(ToSavedPart).ToArray(), p.Rig.Stock.Select(ToSavedPart).ToArray()),
        p.Pickup.Select(ToSavedPart).ToArray(), p.ModuleSlots.ToArray(), p.CraftedModules.ToArray(), p.Cards.ToArray(), p.EquippedCard,
        p.Cosmetics.ToArray(), p.WornCosmetic, new Dictionary<string, int>(p.Materials), Auftragspost.ToSave(p), p.Mailbox.Seq), Json);

    /// <summary>
    /// Slot is stored by name, matching the name parse in FromSavedPart.
    /// </summary>
    private static SavedPart ToSavedPart(PartItem i) => new(i.Id, i.Model, i.Slot.ToString(), i.Name, i.Value);
    /// <summary>
    /// Returns null when the slot name no longer parses, the id is blank, or the value is zero or
    /// negative; callers drop these nulls with OfType&lt;PartItem&gt;.
    /// </summary>
    private static PartItem? FromSavedPart(SavedPart s) => !Enum.TryParse<PartSlot>(s.Slot, out var slot) || string.IsNullOrWhiteSpace(s.Id) || s.Value <= 0
        ? null : new PartItem { Id = s.Id, Model = s.Model, Slot = slot, Name = s.Name, Value = s.Value };

    /// <summary>
    /// Track, scope and category are written as names, and FromSavedJob parses them back.
    /// </summary>
    private static SavedJob ToSavedJob(Job j) => new(
        j.Id, j.Track.ToString(), j.Title, j.Brief, j.TargetIp, j.TargetName,
        j.File, j.Reward, j.Difficulty, j.Sender, j.Scope.ToString(),
        j.Category.ToString(), j.DeadlineTicks, j.RepReward, j.RepPenalty,
        j.ExpiryTick, j.IsIntro, j.ScriptedBust, j.Stipend);

    /// <summary>
    /// An enum name that no longer parses falls back to Blue, Solo or Standard instead of failing
    /// the whole load.
    /// </summary>
    private static Job FromSavedJob(SavedJob s) => new()
    {
        Id = s.Id,
        Track = Enum.TryParse<JobTrack>(s.Track, out var track) ? track : JobTrack.Blue,
        Title = s.Title, Brief = s.Brief, TargetIp = s.TargetIp, TargetName = s.TargetName,
        File = s.File, Reward = s.Reward, Difficulty = s.Difficulty, Sender = s.Sender,
        Scope = Enum.TryParse<JobScope>(s.Scope, out var scope) ? scope : JobScope.Solo,
        Category = Enum.TryParse<JobCategory>(s.Category, out var cat) ? cat : JobCategory.Standard,
        DeadlineTicks = s.DeadlineTicks, RepReward = s.RepReward, RepPenalty = s.RepPenalty,
        IsIntro = s.IsIntro, ScriptedBust = s.ScriptedBust, Stipend = s.Stipend,
        ExpiryTick = s.ExpiryTick,
    };

    /// <summary>
    /// Deserialization finishes before any field is assigned, so malformed JSON throws before the
    /// player changes, and a JSON null leaves the player as it was.
    /// </summary>
    public static void Apply(Player p, string json)
    {
        var d = JsonSerializer.Deserialize<PlayerSave>(json, Json);
        if (d is null) return;
        p.Alias = d.Alias;
        p.Money = d.Money;
        p.AccountNumber = d.AccountNumber;
        // A blank saved location keeps the player's current one.
        p.LocationId = string.IsNullOrWhiteSpace(d.LocationId) ? p.LocationId : d.LocationId;
        // A saved trace of 7.2 loads as 5.0, and a negative one loads as 0.
        p.TraceValue = Math.Clamp(d.Trace, 0.0, 5.0);
        p.TraceDetectorLevel = Math.Clamp(d.TraceDetector, 0, 5);
        p.Laptop.Cpu = Math.Max(1, d.Cpu);
        p.Laptop.Ram = Math.Max(1, d.Ram);
        // Storage has a floor of 32 MB, just as CPU and RAM have a floor of 1.
        p.Laptop.StorageMb = Math.Max(32, d.StorageMb);
        p.Laptop.UsedStorageMb = Math.Max(0, d.UsedStorageMb);
        // Capacity is set before Battery because the battery is clamped to it: capacity 0 becomes
        // 100 and 900 becomes 400, and a battery of 150 with capacity 120 loads as 120.
        p.Laptop.BatteryCapacity = d.BatteryCapacity <= 0 ? 100
            : Math.Min(400, d.BatteryCapacity);
        p.Laptop.Battery = Math.Clamp(d.Battery, 0, p.Laptop.BatteryCapacity);
        // Zero or negative speeds take the defaults 6 and 4 before the clamp to 1..200; a saved
        // download of 0 loads as 6, and one of 500 loads as 200.
        p.Laptop.DownloadSpeed = Math.Clamp(d.DownloadSpeed <= 0 ? 6 : d.DownloadSpeed, 1, 200);
        p.Laptop.UploadSpeed = Math.Clamp(d.UploadSpeed <= 0 ? 4 : d.UploadSpeed, 1, 200);
        p.QuickConnect = d.QuickConnect;
        // A level of 0 or below loads as 1, and one above 4 loads as 4.
        p.LogDeleterLevel = Math.Clamp(d.LogDeleterLevel <= 0 ? 1 : d.LogDeleterLevel, 1, 4);
        p.Laptop.Damage = Math.Clamp(d.Damage, 0, 100);
        p.HasUplink = d.Uplink;
        p.UplinkAccess = d.UplinkAccess ?? string.Empty;
        p.JailUntilTick = Math.Max(0, d.JailUntilTick);
        p.Reputation = Math.Max(0, d.Reputation);
        p.CrewId = d.CrewId;
        p.Jobs.Done = Math.Max(0, d.JobsDone);
        p.Jobs.StandardIndex = Math.Max(0, d.StandardIndex);
        p.Jobs.Completed.Clear();
        // The `?? []` lets blobs without these lists load as empty.
        foreach (var id in d.CompletedJobs ?? []) p.Jobs.Completed.Add(id);
        p.Jobs.Active.Clear();
        foreach (var j in d.ActiveJobs ?? []) p.Jobs.Active.Add(FromSavedJob(j));
        p.Jobs.Offered.Clear();   // bewusst nicht persistiert
        p.Software.Clear();
        p.Software.UnionWith(d.Software);
        p.Bookmarks.Clear();
        p.Bookmarks.UnionWith(d.Bookmarks);
        p.Equipment.Clear();
        // Equipment keys are GearKind names, and any name that no longer parses is skipped.
        foreach (var (name, level) in d.Equipment)
            if (Enum.TryParse(name, out GearKind kind))
                p.Equipment[kind] = level;
        p.Bank.LoanAmount = d.Loan;
        p.Bank.Transactions.Clear();
        foreach (var t in d.Transactions)
            p.Bank.Record(t.Direction, t.Contact, t.AccountNo, t.Amount, t.Tick);
        p.Inventory.Clear();
        // Inventory is keyed by file name, so a later entry with the same name replaces an earlier
        // one, and unknown kinds become Data.
        foreach (var f in d.Inventory)
            p.Inventory[f.Name] = new SimFile(f.Name, f.SizeMb,
                Enum.TryParse(f.Kind, out FileKind k) ? k : FileKind.Data,
                f.Encrypted, f.Value, f.Content);
        // Rig, Abholfach, Module, Karten, Gehäuse und Material; ein älterer Blob ohne Rig behält das Start-Rig.
        if (d.Rig is not null)
        {
            // A fresh Rig replaces the current one, so only the saved parts remain; if two
            // installed parts share a slot, the last one wins.
            p.Rig = new Rig();
            foreach (var part in d.Rig.Installed.Select(FromSavedPart).OfType<PartItem>()) p.Rig.Installed[part.Slot] = part;
            p.Rig.Stock.AddRange(d.Rig.Stock.Select(FromSavedPart).OfType<PartItem>());
        }
        p.Pickup.Clear();
        // Invalid saved parts are filtered out the same way as rig parts.
        p.Pickup.AddRange((d.Pickup ?? []).Select(FromSavedPart).OfType<PartItem>());
        p.ModuleSlots.Clear();
        p.ModuleSlots.AddRange(d.ModuleSlots ?? []);
        p.CraftedModules.Clear();
        p.CraftedModules.UnionWith(d.CraftedModules ?? []);
        p.Cards.Clear();
        p.Cards.UnionWith(d.Cards ?? []);
        p.EquippedCard = d.EquippedCard;
        p.Cosmetics.Clear();
        p.Cosmetics.UnionWith(d.Cosmetics ?? []);
        p.WornCosmetic = d.WornCosmetic;
        p.Materials.Clear();
        foreach (var (id, count) in d.Materials ?? []) p.Materials[id] = count;
        // Mail is restored last, using the saved entries and the sequence counter.
        Auftragspost.Apply(p, d.Mail, d.MailSeq);
    }
}
