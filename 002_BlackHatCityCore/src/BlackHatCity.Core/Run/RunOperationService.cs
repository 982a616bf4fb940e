/*
 * Defines two immutable positional records: a desk snapshot with its mission, timer, parcels,
 * effects, updates and caps, and a single parcel's saved fields.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Record equality compares the list members by reference, so two desks holding equal but separate
/// lists are not equal.
/// </summary>
public sealed record RisikoDeskDto(string Mission, string Phase, int SecondsLeft, string Report, bool BackupReady, bool UpdateAccess, int HelpSlots, IReadOnlyList<RisikoParcelDto> Parcels, IReadOnlyList<RisikoEffectDto> Effects, IReadOnlyList<RisikoUpdateDto> Updates, IReadOnlyList<string> Caps);
/// <summary>
/// Three independent flags mark a parcel as inspected, quarantined or installed.
/// </summary>
public sealed record RisikoParcelSave(string Id, string Kind, string HolderId, string Audit, bool Inspected, bool Quarantined, bool Installed, string Scope, string ScopeId, string ChannelId, long CreatedAt);
