namespace BlackHatCity.Core;

/// <summary>Ein Ort in der Stadt, an dem man etwas erledigen kann.</summary>
public sealed record CityVenue(string LocationId, VenueKind Kind, string Name, string Detail);

/// <summary>Die Anlaufstellen der Stadt je Ort: Läden, Hehler und Kontakte.</summary>
public static class CityMap
{
    public static IReadOnlyList<CityVenue> Venues { get; } =
    [
        new("harbor-warehouse", VenueKind.HardwareShop, "Hafen-Elektronik", "Übertaktete Ware und Modems aus den Containern — bestellt wird über hardware.onion."),
        new("underground-hub", VenueKind.SoftwareShop, "Kellerbörse", "Tools und Software der Szene — der Laden hängt an software.onion."),
        new("underground-hub", VenueKind.Fence, "Grigors Hehlerei", "Einbruchswerkzeug für Gebäude, keine Fragen."),
        new("residential-block", VenueKind.Contact, "Treppenhaus-Treff", "Hier tauscht man Adressen und Kontakte."),
    ];
}

/// <summary>Befehlswerkzeuge, die der Spieler durch seine Praxis freispielt.</summary>
public static class CommandCatalog
{
    /// <summary>Die Grundbefehle sofort; crack nach dem ersten Zugang, wipe nach dem ersten Transfer.</summary>
    public static string[] UnlockedTools(PlayerStats stats) =>
        new[] { "scan", "exploit", "connect", "download" }
            .Concat(stats.Exploits > 0 ? ["crack"] : [])
            .Concat(stats.Downloads > 0 ? ["wipe"] : [])
            .ToArray();
}
