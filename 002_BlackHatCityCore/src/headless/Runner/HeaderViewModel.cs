/*
 * Declares two immutable records that carry member and fragment state as plain data, compared by
 * value.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Only the first seven fields are required; Role defaults to "lead" and every later field defaults
/// to false, zero or null.
/// </summary>
public sealed record AlphaMemberDto(string Id, string Alias, string File, bool Downloaded, bool Clean, bool Disconnected,
    bool Claimed, string Role = "lead", bool Contributed = false, bool HasAccess = false, string? ContributionKind = null,
    bool Covering = false, int CoverCpu = 0, int CoverRam = 0, double CoverEffect = 0, string? CoverNode = null);
public sealed record AlphaFragmentDto(string File, bool Secured);
