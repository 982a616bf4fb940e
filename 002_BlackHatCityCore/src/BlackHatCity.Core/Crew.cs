namespace BlackHatCity.Core;

/// <summary>
/// Öffentliche Crew-Jobs und der eigene Crewmitglieds-Marker als Runstate-Werte.
/// Beide Records sind Werte: jeder Konsument kann sie ableiten, ohne die Quelle zu mutieren.
/// </summary>
/// <param name="Role">Rolle des Jobs.</param>
/// <param name="Label">Anzeigetext des Jobs.</param>
/// <param name="Command">Command-Tag des Jobs.</param>
/// <param name="SeatsLeft">Offene Plätze.</param>
/// <param name="SeatCap">Maximale Anzahl Plätze.</param>
/// <param name="Reward">Belohnung für den Beitritt.</param>
/// <param name="Budget">Budget des Jobs.</param>
/// <param name="Condition">Bedingung des Jobs.</param>
/// <param name="PflichtFragment">Markiert einen Pflicht-Fragment-Seat.</param>
/// <param name="Late">LateJoin-Marker.</param>
public sealed record CrewJoinCard(
    string Role,
    string Label,
    string Command,
    int SeatsLeft,
    int SeatCap,
    int Reward,
    string Budget,
    string Condition,
    bool PflichtFragment,
    bool Late);

/// <summary>
/// Der Marker des eigenen Crewmitglieds.
/// </summary>
/// <param name="Kind">Art des Markers.</param>
/// <param name="NodeId">Id des zugehörigen Nodes.</param>
/// <param name="NodeIp">IP des zugehörigen Nodes.</param>
/// <param name="Caption">Anzeigetext des Markers.</param>
public sealed record CrewMark(
    CrewMarkKind Kind,
    string NodeId,
    string NodeIp,
    string Caption);
