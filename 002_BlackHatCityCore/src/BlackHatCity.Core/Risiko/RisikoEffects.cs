/*
 * Immutable records hold saved Risiko state: effects placed on a target, updates from a publisher
 * on a channel, and a mission with its owner, phase, deadline and step flags.
 */
namespace BlackHatCity.Core;

/// <summary>
/// HelperId defaults to null and HelpOpen to false when a save leaves them out.
/// </summary>
public sealed record RisikoEffectSave(
    string Id,
    string Kind,
    string TargetId,
    string SourceId,
    string Scope,
    string ScopeId,
    long Until,
    bool Quarantined,
    bool Removed,
    string Revealed,
    int Damage,
    string? HelperId = null,
    bool HelpOpen = false);

public sealed record RisikoUpdateSave(string Id, string Kind, string PublisherId, string Scope, string ScopeId, string ChannelId, bool Applied);
public sealed record RisikoMissionSave(string OwnerId, string Phase, long Deadline, string ParcelId, bool Inspected, bool Quarantined, bool BackedUp, bool Restored, bool Paid, string HelperId, int HelpSlots);
