using System.Collections.Generic;

namespace BlackHatCity.Core;

/// <summary>One sold rig component, with its price, build material and
/// whether it can be built.</summary>
public sealed record RecipeDto(
    string Id, string Name, string Benefit,
    int Price, string Material, int MaterialCost,
    bool Blueprint, bool Owned, bool Buildable, string Reason,
    string Family = "scanner");

/// <summary>One distinct raw material held, with its count.</summary>
public sealed record MaterialDto(string Id, string Name, int Count);

/// <summary>The module rig + materials + cosmetics, with slot usage and scan
/// reach.</summary>
public sealed record LoadoutDto(
    IReadOnlyList<ModuleDto> Modules, IReadOnlyList<RecipeDto> Recipes,
    IReadOnlyList<MaterialDto> Materials, IReadOnlyList<string> Cosmetics,
    int Slots, int Used, int ScanReach, bool ScanQuiet,
    string? WornCosmetic = null);
