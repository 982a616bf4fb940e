namespace BlackHatCity.Core;

/// <summary>
/// One entry of the cosmetic catalogue: its id and category, the asset that
/// draws it, who holds the right to it, how it is covered and a note.
/// </summary>
public sealed record CosmeticSlot(
    string Id,
    string Category,
    string Asset,
    string Right,
    CosmeticCoverage Coverage,
    string Note);
