/*
 * Declares three sealed positional records holding parcel, effect and update data; being records,
 * instances with equal field values compare equal.
 */
namespace BlackHatCity.Core;

public sealed record RisikoParcelDto(
    string Id, string Kind, string Name, string Audit, bool Inspected, bool Quarantined,
    bool Installed, string Scope, int Duration, string Damage, string Removal,
    bool HelpOpen, bool Mine);

/// <summary>
/// Unlike the parcel record, Damage here is an int, not a string.
/// </summary>
public sealed record RisikoEffectDto(
    string Id, string Kind, string Target, string Scope, int SecondsLeft, int Damage,
    string Removal, bool HelpOpen, bool Quarantined, string Revealed);

public sealed record RisikoUpdateDto(
    string Id, string Kind, string Scope, string Publisher, bool Applied, string RiskNote);
