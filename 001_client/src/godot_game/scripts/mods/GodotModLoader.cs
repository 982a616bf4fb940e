/*
 * Finds mods under the user mods folder, stores named profiles of mod ids in a JSON file, and
 * loads the mods of one profile. SaveProfile writes profiles to disk, LoadProfilesFile reads them
 * back into a ModProfiles, and LoadProfile takes that object. Loading reads each listed mod's
 * manifest, reports unreadable or incompatible mods as failures, orders the rest with
 * ModCatalog.ResolveLoadOrder, then mounts the .pck file of each content mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

public sealed class GodotModLoader {
  public string ModsRoot => ProjectSettings.GlobalizePath("user://mods");
  public string ProfilesPath => ProjectSettings.GlobalizePath("user://mod_profiles.json");
  public IReadOnlyList<ModEntry> ScanAvailable() {
    var entries = new List<ModEntry>();
    Directory.CreateDirectory(ModsRoot);
    foreach (var directory in Directory.GetDirectories(ModsRoot)) {
      var file = Path.Combine(directory, "manifest.json");
      // Folders without a manifest are skipped, and any exception while parsing one leaves that
      // folder out of the list.
      if (!File.Exists(file)) continue;
      try {
        var manifest = ModCatalog.LoadManifest(File.ReadAllText(file));
        entries.Add(new ModEntry(manifest, directory, ModCatalog.IsCompatibleWithGame(manifest, "1.0.0")));
      } catch { }
    }
    return entries;
  }

  public ModProfiles LoadProfilesFile() {
    var profiles = new ModProfiles();
    if (!File.Exists(ProfilesPath)) return profiles;
    // A file holding JSON null gives an empty profile set.
    var data = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(ProfilesPath)) ?? new Dictionary<string, string[]>();
    foreach (var (name, ids) in data) profiles.Save(name, ids);
    return profiles;
  }

  public void SaveProfile(string name, IEnumerable<string> ids) {
    var data = File.Exists(ProfilesPath)
      ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(ProfilesPath)) ?? new Dictionary<string, string[]>()
      : new Dictionary<string, string[]>();
    // Rewrites the whole file, so other profiles are kept and a profile with the same name is
    // replaced. Ids are de-duplicated ignoring case, keeping the first, so ["A","a","B"] becomes
    // ["A","B"].
    data[name] = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    File.WriteAllText(ProfilesPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
  }

  public IReadOnlyList<ModLoadResult> LoadProfile(ModProfiles profiles, string profileName) {
    Directory.CreateDirectory(ModsRoot);
    var loaded = new List<(ModManifest Manifest, string Directory)>();
    var results = new List<ModLoadResult>();
    if (!profiles.TryLoad(profileName, out var ids)) return new[] { new ModLoadResult(profileName, false, "Profil nicht gefunden.") };
    foreach (var id in ids) {
      // The profile id is used directly as the folder name.
      var directory = Path.Combine(ModsRoot, id);
      var manifestPath = Path.Combine(directory, "manifest.json");
      try {
        var manifest = ModCatalog.LoadManifest(File.ReadAllText(manifestPath));
        if (!ModCatalog.IsCompatibleWithGame(manifest, "1.0.0")) { results.Add(new ModLoadResult(id, false, $"Braucht Spielversion {manifest.MinimumGameVersion}.")); continue; }
        loaded.Add((manifest, directory));
      } catch (Exception error) { results.Add(new ModLoadResult(id, false, error.Message)); }
    }
    IReadOnlyList<ModManifest> ordered;
    // If ordering fails, one failure under the profile name is returned and no mod is loaded.
    try { ordered = ModCatalog.ResolveLoadOrder(loaded.Select(item => item.Manifest)); }
    catch (Exception error) { results.Add(new ModLoadResult(profileName, false, error.Message)); return results; }
    foreach (var manifest in ordered) {
      var directory = loaded.First(item => item.Manifest.Id == manifest.Id).Directory;
      try {
        if (manifest.Type == ModType.Content) {
          // Takes the first .pck entry. With none, the path is the mod folder itself, which
          // File.Exists rejects, so the mod fails.
          var pck = Path.Combine(directory, manifest.ContentFiles.FirstOrDefault(file => file.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)) ?? string.Empty);
          if (!File.Exists(pck) || !ProjectSettings.LoadResourcePack(pck)) throw new InvalidOperationException("PCK konnte nicht geladen werden.");
        }
        // Mods that are not content mods are reported as loaded without further steps.
        results.Add(new ModLoadResult(manifest.Id, true, "geladen"));
      } catch (Exception error) { results.Add(new ModLoadResult(manifest.Id, false, error.Message)); }
    }
    return results;
  }
}
