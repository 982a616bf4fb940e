/*
 * Two sealed positional records that carry text fields and flags, and compare equal when every
 * member matches.
 */
namespace BlackHatCity.Core;

public sealed record RiskFace(
    string Origin,
    string Inspect,
    string Finding,
    string Quarantine,
    string Secure,
    string Delivery,
    bool LooksClean,
    string Cleanliness);

/// <summary>
/// Nothing here ties EndedByServer to ExposureStillLive, so callers can set them independently.
/// </summary>
public sealed record ConflictOutcome(
    bool EndedByServer,
    string Cause,
    string Loss,
    string Kept,
    bool ExposureStillLive);
