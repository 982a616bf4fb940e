using System.Collections.Generic;

namespace BlackHatCity.Core;

/// <summary>
/// Persisted snapshot of one Body's rig.
///
/// <para><b>Shape:</b> <see cref="Installed"/> is the player's loadout in
/// install order; <see cref="Stock"/> is the Body's base loadout in its
/// original order. Both lists are <see cref="SavedPart"/> snapshots, so
/// each entry is independently addressable on load.</para>
/// </summary>
public sealed record SavedRig(
    IReadOnlyList<SavedPart> Installed,
    IReadOnlyList<SavedPart> Stock);
