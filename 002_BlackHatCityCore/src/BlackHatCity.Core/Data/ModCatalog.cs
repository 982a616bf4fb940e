/*
 * Validates mod manifests from JSON and orders mods so each loads after its dependencies.
 * ResolveLoadOrder walks the dependency graph depth-first, checks each dependency's minimum
 * version through IsVersionAtLeast, and throws on cycles, missing mods or outdated dependencies.
 * ModProfiles keeps named mod lists in memory, keyed without regard to case.
 */
using System.Text.Json.Serialization;

namespace BlackHatCity.Core;

public enum ModType { Asset, Tool, Content }

public static class ModCatalog
{
    /// <summary>
    /// A null result or a blank Id, Name or dependency Id throws instead of returning a manifest.
    /// </summary>
    public static ModManifest LoadManifest(string json)
    {
        var manifest = System.Text.Json.JsonSerializer.Deserialize<ModManifest>(json, CampaignContent.JsonOptions) ?? throw new InvalidOperationException("Ungültiges Mod-Manifest.");
        if (string.IsNullOrWhiteSpace(manifest.Id) || string.IsNullOrWhiteSpace(manifest.Name)) throw new InvalidOperationException("Mod benötigt Id und Name.");
        if (manifest.Dependencies?.Any(dependency => string.IsNullOrWhiteSpace(dependency.Id)) is true) throw new InvalidOperationException("Mod-Abhängigkeit benötigt eine Id.");
        return manifest;
    }

    public static bool IsCompatibleWithGame(ModManifest manifest, string gameVersion) => IsVersionAtLeast(gameVersion, manifest.MinimumGameVersion);
    public static IReadOnlyList<ModManifest> ResolveLoadOrder(IEnumerable<ModManifest> manifests)
    {
        // Ids are matched ignoring case, so two manifests whose Ids differ only in case make
        // ToDictionary throw.
        var all = manifests.ToDictionary(manifest => manifest.Id, StringComparer.OrdinalIgnoreCase);
        var result = new List<ModManifest>();
        // visiting holds the current descent chain, so re-entering a member means a cycle; visited
        // marks mods already placed in result.
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Visit(ModManifest manifest)
        {
            if (visited.Contains(manifest.Id)) return;
            if (!visiting.Add(manifest.Id)) throw new InvalidOperationException("Zyklische Mod-Abhängigkeit bei " + manifest.Id + ".");
            foreach (var dependency in manifest.Dependencies ?? Array.Empty<ModDependency>())
            {
                if (!all.TryGetValue(dependency.Id, out var dependencyManifest)) throw new InvalidOperationException($"Fehlende Abhängigkeit: {dependency.Id} für {manifest.Id}.");
                if (!IsVersionAtLeast(dependencyManifest.Version, dependency.MinimumVersion)) throw new InvalidOperationException($"Abhängigkeit {dependency.Id} ist für {manifest.Id} zu alt.");
                Visit(dependencyManifest);
            }
            // Appending only after all dependencies gives post-order: if A depends on B, B
            // precedes A whatever their LoadOrder.
            visiting.Remove(manifest.Id); visited.Add(manifest.Id); result.Add(manifest);
        }
        // Roots are tried by LoadOrder, then Id, which fixes the order among mods with no
        // dependency between them.
        foreach (var manifest in all.Values.OrderBy(item => item.LoadOrder).ThenBy(item => item.Id, StringComparer.OrdinalIgnoreCase)) Visit(manifest);
        return result;
    }
    public static bool IsVersionAtLeast(string actual, string required)
    {
        // Version.TryParse needs at least two components, so a bare "2" becomes "2.0"; a failed
        // parse on either side returns false.
        static string Normalize(string version) => version.Split('.') is [_] ? version + ".0" : version;
        return Version.TryParse(Normalize(actual), out var actualVersion) && Version.TryParse(Normalize(required), out var requiredVersion) && actualVersion.CompareTo(requiredVersion) >= 0;
    }
}

public sealed class ModProfiles
{
    private readonly Dictionary<string, IReadOnlyList<string>> _profiles = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyCollection<string> Names => _profiles.Keys.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Saving overwrites any profile of the same name and stores the list deduplicated and sorted,
    /// ignoring case.
    /// </summary>
    public void Save(string name, IEnumerable<string> mods) => _profiles[name] = mods.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    public bool TryLoad(string name, out IReadOnlyList<string> mods) => _profiles.TryGetValue(name, out mods!);
    public IReadOnlyList<string> Load(string name) => _profiles.TryGetValue(name, out var mods) ? mods : throw new KeyNotFoundException("Mod-Profil " + name + " fehlt.");
}
