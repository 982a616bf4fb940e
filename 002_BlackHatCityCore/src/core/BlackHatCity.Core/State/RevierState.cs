/*
 * Six immutable positional records with value equality, each a flat bundle of string identifiers,
 * plus a long tick or time value on the alert, lock, access and incident records.
 */
namespace BlackHatCity.Core;

public sealed record RevierAlertSave(string PlayerId, string Text, long Tick);

public sealed record RevierHolderSave(string PlayerId, string Alias, string CrewId);

public sealed record RevierExposedSave(string AssetId, string OwnerId, string Kind, string NodeId, string Ip, bool Isolated);

public sealed record RevierLockSave(string ActorId, string HostId, string Kind, long Until);

public sealed record RevierAccessSave(string NodeId, string ActorId, string Source, long Tick);

/// <summary>
/// Record equality compares these lists by reference, so two incidents with equal contents but
/// separate list instances are not equal.
/// </summary>
public sealed record RevierIncidentSave(string Id, string Phase, long EndsAt, IReadOnlyList<string> Attackers, IReadOnlyList<string> Defenders, IReadOnlyList<string> Absent, string Outcome);
