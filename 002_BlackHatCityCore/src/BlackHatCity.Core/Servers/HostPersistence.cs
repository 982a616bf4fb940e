using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>One file in a saved hostfile's stash.</summary>
public sealed record SavedHostFile(string Name, int SizeMb, string Kind, bool Encrypted, int Value, string Content);

/// <summary>One saved server. <paramref name="BusyCpu"/>/<paramref name="BusyRam"/> are
/// the resource meters at save time.</summary>
public sealed record SavedHost(string Id, string OwnerKind, string OwnerId, string Profile,
    int Tier, long CreatedAtTick, string? ReservedOpId, int BusyCpu, int BusyRam,
    IReadOnlyList<SavedHostFile> Stash, string? Model = null);

/// <summary>The saved hostfile as serialised in the save blob: the registry as the
/// player left it. <see cref="Version"/> is for forward-compat.</summary>
public sealed record HostRegistrySave(int Version, IReadOnlyList<SavedHost> Servers);

/// <summary>
/// Versioned save/load of the hostfile (the server registry). Like
/// <see cref="BountyPersistence"/>, it rides the generic save blob through
/// <c>GameState.ExportMeta</c>/<c>ImportMeta</c> (key <see cref="MetaKey"/>).
/// </summary>
public static class HostPersistence
{
    /// <summary>Schema version of the hostfile save. Increment on incompatible change.</summary>
    public const int CurrentVersion = 1;

    /// <summary>The persistence-meta key the hostfile uses to round-trip through the save blob.</summary>
    public const string MetaKey = "servers";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Serialise the hostfile to its versioned JSON form.</summary>
    public static string Serialize(GameState state)
    {
        var servers = state.Servers.Values.Select(h => new SavedHost(
            h.Id, h.OwnerKind.ToString(), h.OwnerId, h.Profile.ToString(), h.Tier,
            h.CreatedAtTick, h.ReservedOpId, h.BusyCpu, h.BusyRam,
            h.Stash.Select(f => new SavedHostFile(f.Name, f.SizeMb, f.Kind.ToString(),
                f.IsEncrypted, f.Value, f.Content)).ToArray(), h.Model)).ToArray();
        return JsonSerializer.Serialize(new HostRegistrySave(CurrentVersion, servers), Json);
    }

    /// <summary>Replace the live hostfile from a saved blob. Entries that are missing
    /// required fields are skipped.</summary>
    public static void Apply(GameState state, string json)
    {
        HostRegistrySave? data = JsonSerializer.Deserialize<HostRegistrySave>(json, Json);
        if (data?.Servers is null) return;

        state.Servers.Clear();
        foreach (SavedHost e in data.Servers)
        {
            if (string.IsNullOrWhiteSpace(e.Id) || string.IsNullOrWhiteSpace(e.OwnerId)) continue;
            var h = new HostedServer
            {
                Id = e.Id,
                OwnerKind = Enum.TryParse(e.OwnerKind, ignoreCase: true, out HostOwnerKind ok) ? ok : HostOwnerKind.Npc,
                OwnerId = e.OwnerId,
                Profile = Enum.TryParse(e.Profile, ignoreCase: true, out HostProfile hp) ? hp : HostProfile.Relay,
                Model = HostCatalog.NormalizeModel(e.Model),
                Tier = Math.Clamp(e.Tier <= 0 ? 1 : e.Tier, 1, 2),
                CreatedAtTick = Math.Max(0, e.CreatedAtTick),
                ReservedOpId = string.IsNullOrWhiteSpace(e.ReservedOpId) ? null : e.ReservedOpId,
                BusyCpu = Math.Max(0, e.BusyCpu),
                BusyRam = Math.Max(0, e.BusyRam),
            };
            foreach (SavedHostFile f in e.Stash ?? Array.Empty<SavedHostFile>())
            {
                if (string.IsNullOrWhiteSpace(f.Name) || f.SizeMb <= 0) continue;
                h.Stash.Add(new SimFile(f.Name, f.SizeMb,
                    Enum.TryParse(f.Kind, out FileKind fk) ? fk : FileKind.Data,
                    f.Encrypted, f.Value, f.Content, null));
            }
            state.Servers[h.Id] = h;
        }
    }
}
