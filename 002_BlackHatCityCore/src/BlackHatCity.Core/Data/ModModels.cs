namespace BlackHatCity.Core;

/// <summary>Das Manifest einer Mod (manifest.json im Mod-Ordner).</summary>
public sealed record ModManifest(string Id, string Name, string Version, string MinimumGameVersion, ModType Type,
    IReadOnlyList<string> ContentFiles, IReadOnlyList<ModDependency>? Dependencies = null, int LoadOrder = 0);

public sealed record ModDependency(string Id, string MinimumVersion);

/// <summary>Eine gefundene Mod mit Ordner und ob sie zur Spielversion passt.</summary>
public sealed record ModEntry(ModManifest Manifest, string Directory, bool Compatible);

/// <summary>Ergebnis beim Laden einer Mod eines Profils.</summary>
public sealed record ModLoadResult(string Id, bool Loaded, string Message);

/// <summary>Die PvP-Balance aus pvp.json.</summary>
public sealed record PvpBalance();
