/*
 * Immutable record for a two-sided swap: each side's alias, kind, label and confirmation, plus
 * status and version.
 */
namespace BlackHatCity.Core;

public sealed record SwapPreviewDto(
    string Id,
    int Version,
    string LeftAlias,
    string LeftKind,
    string LeftLabel,
    string RightAlias,
    string RightKind,
    string RightLabel,
    bool LeftConfirmed,
    bool RightConfirmed,
    bool MineLeft,
    string Status,
    int LeftSeenVersion = 0,
    int RightSeenVersion = 0);
