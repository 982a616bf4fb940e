/*
 * Holds one crew invitation linking crew, inviter, invitee and creation tick.
 */
namespace BlackHatCity.Core;

public sealed record CrewInvite(string CrewId, string InviterId, string InviteeId, long CreatedAtTick);
