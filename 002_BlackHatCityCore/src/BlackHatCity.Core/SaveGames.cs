/*
 * Converts a game state to indented JSON and back through a flat, versioned SaveGame record.
 * Serialize copies values from the primary player, the world, the campaign and the reputation
 * table into that record, and adds the player's serialized blob and the exported meta. Restore
 * rejects unreadable or unsupported saves and builds a fresh game with the saved alias and player
 * id. It then overwrites that game's fields with clamped saved values, applying the player blob
 * and the meta only after the plain fields are set.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace BlackHatCity.Core;

public static class SaveGames
{
    /// <summary>
    /// Serialize writes this version, and Restore accepts 1 up to it, so raising it keeps older
    /// saves loadable and rejects newer ones.
    /// </summary>
    private const int CurrentVersion = 2;

    public static string Serialize(GameState state)
    {
        var player = state.Primary;
        // Inventory and unlocked commands are sorted so that equal states produce identical JSON.
        // Reputation keys become enum names, which Restore parses back.
        var save = new SaveGame(
            Version: CurrentVersion,
            Alias: player.Alias,
            Money: player.Money,
            Trace: player.TraceValue,
            Battery: player.Laptop.Battery,
            BatteryCapacity: player.Laptop.BatteryCapacity,
            Damage: player.Laptop.Damage,
            Cpu: player.Laptop.Cpu,
            Ram: player.Laptop.Ram,
            StorageMb: player.Laptop.StorageMb,
            UsedStorageMb: player.Laptop.UsedStorageMb,
            LocationId: player.LocationId,
            Tick: state.World.Tick,
            Day: state.World.Day,
            Hour: state.World.Hour,
            Weather: state.World.Weather,
            PoliceLevel: state.World.PoliceLevel,
            CampaignIndex: state.Campaign.Index,
            CampaignComplete: state.Campaign.IsComplete,
            Ending: state.Campaign.Ending,
            Inventory: player.Inventory.Keys.Order().ToArray(),
            UnlockedCommands: state.Campaign.UnlockedCommands.Order().ToArray(),
            CompletedMissions: state.Campaign.CompletedMissionIds.ToArray(),
            Decisions: state.Campaign.Decisions,
            Reputation: state.Reputation.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value),
            Stats: player.Stats,
            PlayerBlob: PlayerPersistence.Serialize(player),
            PlayerId: player.Id,
            Meta: state.ExportMeta());
        // Default naming is used here, and Restore deserializes without options, so both sides
        // must keep the same property names.
        return JsonSerializer.Serialize(save, new JsonSerializerOptions { WriteIndented = true });
    }

    public static GameState Restore(string json)
    {
        // A JSON literal null deserializes to null and is rejected here. A version of 0 or 3 fails
        // the range check below.
        var save = JsonSerializer.Deserialize<SaveGame>(json)
            ?? throw new InvalidOperationException("Ungültiger Spielstand.");
        if (save.Version is < 1 or > CurrentVersion)
        {
            throw new NotSupportedException($"Spielstand-Version {save.Version} wird nicht unterstützt.");
        }

        // The fresh game supplies content and defaults, so anything the save lacks keeps its
        // new-game value.
        var state = GameFactory.CreateNewGame(save.Alias, save.PlayerId);
        // Count itself is allowed: with five main-line missions an index of 5 survives, while 9
        // becomes 5.
        state.Campaign.Index = Math.Clamp(save.CampaignIndex, 0, state.Content.MainLine.Count);
        state.Campaign.IsComplete = save.CampaignComplete;
        state.Campaign.Ending = save.Ending;
        // Entries are added to the new game's collections, and decisions overwrite any existing
        // key.
        foreach (var id in save.CompletedMissions) state.Campaign.CompletedMissionIds.Add(id);
        foreach (var (key, value) in save.Decisions) state.Campaign.Decisions[key] = value;
        foreach (var command in save.UnlockedCommands) state.Campaign.UnlockedCommands.Add(command);

        var player = state.Primary;
        player.Money = save.Money;
        player.TraceValue = Math.Clamp(save.Trace, 0d, 5d);
        player.LocationId = save.LocationId;
        // Capacity must be set before battery. A capacity of 500 with a battery of 450 restores as
        // 400 and 400, and a capacity of 0 becomes 100.
        player.Laptop.BatteryCapacity = save.BatteryCapacity <= 0 ? 100 : Math.Min(400, save.BatteryCapacity);
        player.Laptop.Battery = Math.Clamp(save.Battery, 0, player.Laptop.BatteryCapacity);
        player.Laptop.Damage = Math.Clamp(save.Damage, 0, 100);
        player.Laptop.Cpu = Math.Max(1, save.Cpu);
        player.Laptop.Ram = Math.Max(1, save.Ram);
        player.Laptop.StorageMb = Math.Max(32, save.StorageMb);
        player.Laptop.UsedStorageMb = Math.Max(0, save.UsedStorageMb);
        // Null stats leave the fresh counters untouched.
        if (save.Stats is not null)
        {
            player.Stats.Scans = save.Stats.Scans; player.Stats.Connections = save.Stats.Connections;
            player.Stats.Downloads = save.Stats.Downloads; player.Stats.Exploits = save.Stats.Exploits;
            player.Stats.Cracks = save.Stats.Cracks; player.Stats.Scripts = save.Stats.Scripts;
            player.Stats.Wipes = save.Stats.Wipes; player.Stats.Travels = save.Stats.Travels;
            player.Stats.Escapes = save.Stats.Escapes;
        }
        // Only ids are saved, so each item comes back as a zero-size, non-mission data file.
        foreach (var id in save.Inventory) player.Inventory[id] = new SimFile(id, 0, FileKind.Data, IsMission: false);
        state.World.Tick = Math.Max(0L, save.Tick);
        state.World.Day = Math.Max(1, save.Day);
        state.World.Hour = Math.Clamp(save.Hour, 0, 23);
        state.World.Weather = save.Weather;
        state.World.PoliceLevel = Math.Clamp(save.PoliceLevel, 0, 5);
        foreach (var (key, value) in save.Reputation)
        {
            // Names that match no Faction are skipped silently.
            if (Enum.TryParse<Faction>(key, out var faction)) state.Reputation[faction] = value;
        }
        if (save.PlayerBlob is { Length: > 0 } blob) PlayerPersistence.Apply(state.Primary, blob);
        player.Jobs.OfferStandard(state.Jobs); // Angebote stehen nicht im Blob: neu auslegen.
        // Meta is imported last, after world, campaign and player values are in place.
        if (save.Meta is not null) state.ImportMeta(save.Meta);
        return state;
    }
}
