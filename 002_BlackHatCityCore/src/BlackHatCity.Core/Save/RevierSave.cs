/*
 * Immutable records hold a saved Revier snapshot: a version number, one record per territory and a
 * string-to-string report map, with each territory nesting its own lists of sub-records.
 */
using System;
using System.Collections.Generic;

namespace BlackHatCity.Core;

/// <summary>
/// Serialized Revier state.
/// </summary>
public sealed record RevierSave(
    int Version,
    IReadOnlyList<RevierTerritorySave> Territories,
    IReadOnlyDictionary<string, string> Reports);

/// <summary>
/// Keeps one territory's state, with Phase stored as text, WindowEnds and ProtectUntil as longs,
/// and Knowledge mapping string keys to KnowledgeEntry lists.
/// </summary>
public sealed record RevierTerritorySave(
    string Id,
    string Phase,
    long WindowEnds,
    long ProtectUntil,
    IReadOnlyList<RevierHolderSave> Holders,
    IReadOnlyList<RevierExposedSave> Exposed,
    IReadOnlyList<RevierImplantSave> Implants,
    IReadOnlyList<RevierAlertSave> Alerts,
    IReadOnlyList<RevierLockSave> Locks,
    IReadOnlyDictionary<string, IReadOnlyList<KnowledgeEntry>> Knowledge,
    IReadOnlyList<RevierAccessSave> Access,
    RevierIncidentSave Incident,
    int Alarm,
    IReadOnlyList<string> AdminLog);
