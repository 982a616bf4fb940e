/*
 * Immutable positional records bundle a territory desk view with one nested incident record.
 */
using System.Collections.Generic;

namespace BlackHatCity.Core;

public sealed record RevierIncidentDto(string Id, string Phase, int SecondsLeft, int Attackers, int Defenders, string Outcome);

/// <summary>
/// Record equality calls each list's own Equals, so equal contents in different list instances
/// usually compare unequal.
/// </summary>
public sealed record RevierDeskDto(IReadOnlyList<RevierCardDto> Territories, string Focus, string Role, string Report,
    IReadOnlyList<RevierHostDto> Hosts, IReadOnlyList<string> Alerts, IReadOnlyList<string> Exposed, RevierIncidentDto Incident,
    IReadOnlyList<string> Caps);
