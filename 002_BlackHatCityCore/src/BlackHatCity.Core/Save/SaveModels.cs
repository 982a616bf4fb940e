namespace BlackHatCity.Core;

using System.Text.Json;

/// <summary>One autonomous rival's saved match: identity, the phase timeline and outcome, the spawned members, isolation, the intel they carry, their operation access, what they've already claimed, plus the quarantine provenance (until when, side and path), the logistics and grid carry, the player's hot implant traces, the stacked alerts, the fallback reliefs already armed, and the lost Rights. Fields added later default to null or 0 so older saves still load.</summary>
public sealed record RivalMatchSave(
    string Id,
    string Owner,
    int Network,
    string Phase,
    long PhaseEnds,
    string Outcome,
    string? Winner,
    string? Token,
    string? Entry,
    string? Service,
    string? Maintenance,
    string? Target,
    IReadOnlyList<RivalMemberSave> Members,
    IReadOnlyList<string> Isolated,
    IReadOnlyDictionary<string, long> IsolatedUntil,
    IReadOnlyDictionary<string, IReadOnlyList<KnowledgeEntry>> Knowledge,
    IReadOnlyList<RivalAccessSave> Access,
    IReadOnlyList<string> Claimed,
    IReadOnlyDictionary<string, int>? HelpSlots = null,
    long QuarantineUntil = 0,
    string? QuarantineSide = null,
    string? QuarantinePath = null,
    string? Logistics = null,
    string? Grid = null,
    IReadOnlyList<RivalImplantSave>? Implants = null,
    IReadOnlyList<RivalAlertSave>? Alerts = null,
    IReadOnlyList<string>? FallbackArmed = null,
    int LostRights = 0);
