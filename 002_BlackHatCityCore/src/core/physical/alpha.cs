/*
 * Immutable records with value equality: one holds an operation, player, amount and tick; the
 * other bundles versioned lists and string-keyed maps.
 */
using System.Collections.Generic;

namespace BlackHatCity.Core;

public sealed record AlphaReward(
    string OperationId,
    string PlayerId,
    int Amount,
    long Tick);

/// <summary>
/// Hunts and Results default to null when omitted, so readers must handle null.
/// </summary>
public sealed record AlphaSave(
    int Version,
    int NextNetwork,
    IReadOnlyList<AlphaOperationSave> Operations,
    IReadOnlyDictionary<string, string> Reports,
    IReadOnlyDictionary<string, AlphaHuntSave>? Hunts = null,
    IReadOnlyDictionary<string, AlphaResultSave>? Results = null);
