namespace BlackHatCity.Core;

public sealed record SavedCrewMember(string PlayerId, string Role, string? Alias = null);

public sealed record SavedCrewInvite(
    string InviteeId,
    string InviterId,
    long CreatedAtTick,
    string? InviteeAlias = null,
    string? InviterAlias = null);

/// A note posted by a crew member on the crew's board. Kept on the SavedCrew record itself, so it is
/// persisted and restored with the rest of the crew data.
public sealed record SavedCrewNote(string Id, string AuthorId, string Text, long CreatedAtTick);

public sealed record SavedCrew(
    string Id,
    string Name,
    string OwnerId,
    IReadOnlyList<SavedCrewMember> Members,
    IReadOnlyList<SavedCrewInvite> Invites,
    int Treasury = 0,
    IReadOnlyList<SavedCrewNote>? Board = null);

public sealed record CrewRegistrySave(int Version, IReadOnlyList<SavedCrew> Crews);

public sealed record CrewRosterMemberDto(string Id, string Alias, string Role, bool Online);
