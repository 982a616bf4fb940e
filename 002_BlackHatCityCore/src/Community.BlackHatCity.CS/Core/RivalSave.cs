using System.Collections.Generic;

namespace BlackHatCity.Core;

/// <summary>The persisted Rival state.</summary>
/// <remarks>Holds the matches plus the saved week reports.</remarks>
public sealed record RivalSave(
    int Version,
    IReadOnlyList<RivalMatchSave> Matches,
    IReadOnlyDictionary<string, string> Reports);
