/*
 * Immutable records for feature unlocks: a decision carrying its conditions, plus DTOs nesting
 * conditions in features and features in a view with version and counts.
 */
namespace BlackHatCity.Core;

public sealed record UnlockDecision(
    string FeatureId,
    bool Allowed,
    string Title,
    string Benefit,
    string NextAction,
    IReadOnlyList<UnlockCondition> Conditions,
    string? Missing);

/// <summary>
/// Met is stored, not computed from Required and Current, so builders must keep the three
/// consistent.
/// </summary>
public sealed record UnlockConditionDto(
    string Id,
    string Label,
    int Required,
    int Current,
    bool Met);

public sealed record UnlockFeatureDto(
    string Id,
    string Title,
    string Benefit,
    bool Unlocked,
    string NextAction,
    IReadOnlyList<UnlockConditionDto> Conditions,
    string? Missing);

public sealed record UnlockViewDto(
    int TableVersion,
    int QualifiedOps,
    int Reputation,
    IReadOnlyList<string> Contracts,
    IReadOnlyList<UnlockFeatureDto> Features);
