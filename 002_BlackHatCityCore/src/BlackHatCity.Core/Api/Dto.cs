namespace BlackHatCity.Core;

/// <summary>
/// Ein operatives Fenster einer Crew: Besitzer, Ziel-Maschine, Relay-Hop (gemeinsam und eigener),
/// Phase, Belohnung, Restzeit, Mitglieder und offene Fragmente.
/// family = Art der Operation, standardmäßig "beschaffen".
/// </summary>
public sealed record AlphaOperationDto(
    string Id, string Title, string Brief, string OwnerId, string TargetIp, string RelayIp,
    string Phase, int Reward, int SecondsLeft,
    System.Collections.Generic.IReadOnlyList<AlphaMemberDto> Members,
    System.Collections.Generic.IReadOnlyList<AlphaFragmentDto>? OpenFragments = null,
    string? OwnRelayIp = null, string? CrewRelayIp = null, int LateSupportSlots = 0,
    string Family = "beschaffen");

/// <summary>Was der Crew-Tab gerade anbietet: Verträge, laufende Op, letzter Bericht, beitretbare Op, Ergebnis, Beitrittsangebot und Nachrichten.</summary>
public sealed record AlphaViewDto(
    System.Collections.Generic.IReadOnlyList<AlphaContract> Contracts,
    AlphaOperationDto? Operation, string? Report, string? JoinableId,
    bool JoinableSupport = false,
    AlphaResultDto? Result = null,
    AlphaJoinOfferDto? JoinOffer = null,
    System.Collections.Generic.IReadOnlyList<AlphaMessageDto>? Messages = null,
    string? Contact = null);

/// <summary>Der gespeicherte Stand einer Relay-Jagd: die Kette, wie viele Glieder schon gebrochen sind,
/// der Fortschritt und die Geschwindigkeit, die weggewischten Einträge und der zugehörige Job.</summary>
public sealed record AlphaHuntSave(
    System.Collections.Generic.IReadOnlyList<string> Chain,
    int Cleared,
    double Progress,
    double Speed,
    System.Collections.Generic.IReadOnlyList<string> Wiped,
    string? JobId);
