using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>One site block as it lands on disk.</summary>
public sealed record SavedSiteBlock(string Id, string Kind, string Text,
    IReadOnlyList<string> Assets);

public sealed record SavedService(
    string Id,
    string HostId,
    string Alias,
    string Title,
    string Tagline,
    bool Listed,
    IReadOnlyList<SavedSiteBlock> Blocks,
    IReadOnlyList<string> Publishers);

public sealed record ServiceRegistrySave(
    int Version,
    IReadOnlyList<SavedService> Services);

/// <summary>The published-service registry, saved and restored.
///
/// Restore lowercases each alias and runs titles, taglines and block text back
/// through PublicSites.Sanitize.
///
/// An entry without an id or alias is skipped, as is a block of unknown kind;
/// the rest of the services still come back.</summary>
public static class ServicePersistence
{
    public const int CurrentVersion = 1;
    public const string MetaKey = "services";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(GameState state)
    {
        var services = state.Services.Values
            .Select(s => new SavedService(
                s.Id,
                s.HostId,
                s.Alias,
                s.Title,
                s.Tagline,
                s.Listed,
                s.Blocks.Select(b => new SavedSiteBlock(
                    b.Id, b.Kind.ToString(), b.Text, b.Assets.ToArray())).ToArray(),
                s.Publishers.Order(StringComparer.Ordinal).ToArray()))
            .ToArray();

        return JsonSerializer.Serialize(new ServiceRegistrySave(CurrentVersion, services), Json);
    }

    public static void Apply(GameState state, string json)
    {
        var save = JsonSerializer.Deserialize<ServiceRegistrySave>(json, Json);
        if (save?.Services == null) return;

        state.Services.Clear();
        foreach (var entry in save.Services)
        {
            if (string.IsNullOrWhiteSpace(entry.Id) || string.IsNullOrWhiteSpace(entry.Alias)) continue;

            var svc = new PublishedService
            {
                Id = entry.Id,
                HostId = entry.HostId ?? "",
                Alias = entry.Alias.ToLowerInvariant(),
                Title = PublicSites.Sanitize(entry.Title, 48),
                Tagline = PublicSites.Sanitize(entry.Tagline, 120),
                Listed = entry.Listed,
            };

            foreach (var block in entry.Blocks ?? Array.Empty<SavedSiteBlock>())
            {
                if (!Enum.TryParse(block.Kind, ignoreCase: true, out SiteBlockKind kind)) continue;
                var b = new SiteBlock
                {
                    Id = string.IsNullOrWhiteSpace(block.Id) ? Guid.NewGuid().ToString("N") : block.Id,
                    Kind = kind,
                    Text = PublicSites.Sanitize(block.Text, 400),
                };
                // Still run assets back through the catalog: the file is editable.
                if (kind == SiteBlockKind.Depot)
                    b.Assets.AddRange((block.Assets ?? Array.Empty<string>()).Where(SiteAssetCatalog.IsAllowed));
                svc.Blocks.Add(b);
            }

            foreach (var p in entry.Publishers ?? Array.Empty<string>())
                if (!string.IsNullOrWhiteSpace(p)) svc.Publishers.Add(p);

            // Keyed by Id.
            state.Services[svc.Id] = svc;
        }
    }
}
