/*
 * Immutable records describe one Risiko command sent by a player and the receipt that answers it,
 * carrying back a revision, courier pay, any fine and a note for the mission owner.
 */
namespace BlackHatCity.Core;

public enum RisikoCommandKind { ProposeReview, InspectLogs, Quarantine, Backup, Restore, Pay, Ignore, UseExpertHelp }

/// <summary>
/// HelperId and ParcelId default to null, so callers may leave them out.
/// </summary>
public sealed record RisikoAction(
    string PlayerId,
    RisikoCommandKind Kind,
    string? PublisherId,
    string? ScopeId,
    string Scope,
    long AtMs,
    long ExpectedRevision,
    string? HelperId = null,
    string? ParcelId = null);

public enum RisikoCommandStatus { Accepted, Rejected, Conflict, Stale, Duplicate }

public sealed record RisikoReceipt(RisikoCommandStatus Status, string Reason, long Revision, int CourierPay, int FineApplied, long FineUntil, string MissionOwnerNote);
