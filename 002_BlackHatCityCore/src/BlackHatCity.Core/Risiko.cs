/*
 * Declares immutable records that form a save snapshot holding parcel, effect, update, mission and
 * backup lists, plus string reports.
 */
using System.Text.Json;
using MoonSharp.Interpreter;

namespace BlackHatCity.Core;

/// <summary>
/// Pairs a player id with a tick count.
/// </summary>
public sealed record RisikoBackupSave(string PlayerId, long Tick);

/// <summary>
/// Read-only list and dictionary types stop holders of a save from adding or removing entries
/// through it.
/// </summary>
public sealed record RisikoSave(
    int Version,
    IReadOnlyList<RisikoParcelSave> Parcels,
    IReadOnlyList<RisikoEffectSave> Effects,
    IReadOnlyList<RisikoUpdateSave> Updates,
    IReadOnlyList<RisikoMissionSave> Missions,
    IReadOnlyList<RisikoBackupSave> Backups,
    IReadOnlyDictionary<string, string> Reports);
