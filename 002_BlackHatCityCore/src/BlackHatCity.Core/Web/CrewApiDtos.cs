using System.Collections.Generic;

namespace BlackHatCity.Core
{
    /// <summary>
    /// S150.B: a crew invite row, carrying the invitee's alias as well as
    /// their id, so the UI shows names rather than 8-char id stubs.
    /// </summary>
    public sealed record CrewRosterInviteDto(
        string CrewId, string CrewName,
        string InviteeId, string InviteeAlias,
        string InviterId, string InviterAlias);

    /// <summary>
    /// A printed crew-board note.
    /// </summary>
    public sealed record CrewBoardNoteDto(
        string Id, string AuthorId, string AuthorAlias,
        string Text, long CreatedAtTick, bool CanDelete);

    /// <summary>
    /// The crew tab's view of the player's crew (web). <c>MyRole</c> is
    /// "Owner", "Member", or "" (no current crew). <c>Invites</c> are the
    /// invitations the owner has outstanding; <c>Incoming</c> are crews
    /// inviting this player to join. Empty when the player has nobody.
    /// </summary>
    public sealed record CrewRosterDto(
        string Id,
        string Name,
        string OwnerId,
        string MyRole,
        IReadOnlyList<CrewRosterMemberDto> Members,
        IReadOnlyList<CrewRosterInviteDto> Invites,
        IReadOnlyList<CrewRosterInviteDto> Incoming,
        int Treasury = 0,
        IReadOnlyList<CrewBoardNoteDto> Board = null,
        bool CanTrade = false,
        ProjectDto Project = null);
}
