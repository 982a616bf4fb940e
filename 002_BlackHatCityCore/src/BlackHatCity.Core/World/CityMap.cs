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

    /// <summary>Die Gebäude der Stadt (die Kennungen der Gebäude-Bilder), je Spiel neu, weil Einbrüche ihre Schichten öffnen.
    /// Die mit Antenne geben offen einen sicheren Uplink.</summary>
    public static IEnumerable<Building> Buildings() =>
    [
        Building("harbor-depot", "Hafendepot", "harbor-warehouse", "Containerdepot am Kai. Ein altes Schloss am Tor, sonst nichts.", false, (SecurityClass.Lock, 1)),
        Building("zollkontor", "Zollkontor", "harbor-warehouse", "Das Büro der Hafenzöllner: Zahlenschloss, Kamera, ein müder Wachmann.", false, (SecurityClass.Keypad, 1), (SecurityClass.Camera, 1), (SecurityClass.Guard, 1)),
        Building("old-exchange", "Alte Börse", "underground-hub", "Die stillgelegte Börse über dem Untergrund-Knoten; die Antenne auf dem Dach funkt noch.", true, (SecurityClass.Lock, 2), (SecurityClass.Camera, 2)),
        Building("helix-tower", "Helix-Tower", "finance-alley", "Der Glasturm der Finanzgasse mit eigener Richtfunk-Antenne.", true, (SecurityClass.Keypad, 3), (SecurityClass.Camera, 3), (SecurityClass.Guard, 3), (SecurityClass.Biometric, 3)),
    ];

    private static Building Building(string id, string name, string locationId, string description, bool uplink, params (SecurityClass Class, int Level)[] layers)
    {
        var building = new Building { Id = id, Name = name, LocationId = locationId, Description = description, GrantsSecureUplink = uplink };
        building.Layers.AddRange(layers.Select(layer => new BuildingLayer { Class = layer.Class, Level = layer.Level }));
        return building;
    }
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
