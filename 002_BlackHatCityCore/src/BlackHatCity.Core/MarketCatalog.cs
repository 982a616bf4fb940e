/*
 * Defines the black-market catalog and what a purchase does. Prices and stock are never stored:
 * each is recomputed from a hash of vendor id, item id, a salt word and the day, so it stays fixed
 * within one day and changes on the next. Resolve combines stock and price to choose a vendor for
 * an item. Apply then turns the bought item into changes on the player's laptop, software, gear or
 * the campaign's unlocked commands. The Items dictionary and the Vendors list are the only catalog
 * data, and they are linked only by item id strings.
 */
namespace BlackHatCity.Core;

/// <summary>
/// PriceFactor scales every item's BasePrice for this vendor before the daily variation is applied.
/// ItemIds are matched case-insensitively against the keys of Items, and an id missing from Items
/// can never be resolved.
/// </summary>
public sealed record MarketVendor(string Id, string Name, string Category, string Site, string Flavor, double PriceFactor, IReadOnlyList<string> ItemIds);

/// <summary>
/// BasePrice is the price before vendor factor and daily variation. Kind selects the branch in
/// Apply that decides what buying the item changes.
/// </summary>
public sealed record MarketItem(string Id, string Name, MarketKind Kind, string Description, int BasePrice);

/// <summary>
/// Holds only static data and pure day-based calculations, so every caller sees the same prices and
/// stock for a given day without any shared mutable market state.
/// </summary>
public static class MarketCatalog
{
/// <summary>Tägliche Schwarzmarkt-Preisdrift: stabil am selben Tag, je nach Día anders — Leute kaufen dann,
/// wenn's gerade günstig ist. Dazu täglicher Bestand pro Händler (4 von 5 Waren liegen tatsächlich im Regal).</summary>
public static int CurrentPrice(MarketVendor vendor, MarketItem item, int day)
    => Math.Max(1, (int)Math.Round(item.BasePrice * vendor.PriceFactor * Variation(vendor.Id, item.Id, day)));

/// <summary>
/// Stock is decided per item, vendor and day: a hash remainder of 0 out of 5 means out of stock, so
/// roughly one item in five is missing. The parts are ordered differently from the price hash and
/// use the "stock" salt, so availability does not follow from the price.
/// </summary>
public static bool IsAvailable(MarketVendor vendor, string itemId, int day)
    => Hash(itemId, vendor.Id, "stock", day) % 5 != 0;     // ~4 von 5 Waren liegen tatsächlich im Regal

/// <summary>Die günstigste Quelle einer Ware heute — für fällige Kurier-Lieferungen (kein Fixpreis mehr: der Markt
/// entscheidet, wann du günstig dran kommst) und für "komm wieder, wenn's verfügbar ist".</summary>
public static (MarketVendor Vendor, MarketItem Item)? Resolve(string? vendorId, string itemId, int day)
{
    // Unknown item ids end the lookup at once with null, before any vendor is checked.
    if (!Items.TryGetValue(itemId, out var item)) return null;
    // The vendor must list the item (case-insensitive), match vendorId if one is given, and have
    // the item in stock today. With a vendorId this reduces to a check of that one vendor.
    var vendors = Vendors.Where(vendor => vendor.ItemIds.Contains(itemId, StringComparer.OrdinalIgnoreCase)
        && (vendorId is null || vendor.Id.Equals(vendorId, StringComparison.OrdinalIgnoreCase))
        && IsAvailable(vendor, itemId, day)).ToArray();
    // No vendor carries the item in stock today, or the named vendor lacks it; callers get null
    // and can retry on another day.
    if (vendors.Length == 0) return null;
    // OrderBy is a stable sort, so when two vendors quote the same price the one listed earlier in
    // Vendors wins. Prices are computed with the same day, so the result matches what CurrentPrice
    // shows.
    var cheapest = vendors.OrderBy(vendor => CurrentPrice(vendor, item, day)).First();
    return (cheapest, item);
}

/// <summary>
/// The hash remainder lies in 0..55, giving a multiplier from 0.75 to 1.30 in steps of 0.01.
/// Example: remainder 25 gives 1.00, so a cpu (base 400) at a vendor with factor 0.80 costs 320 in
/// CurrentPrice, and Math.Max keeps any price at least 1.
/// </summary>
private static double Variation(string vendor, string item, int day)
    => 0.75 + (Hash(vendor, item, "price", day) % 56) / 100.0;   // 0.75–1.30× des Laden-Faktors, täglich neu gewürfelt

/// <summary>
/// Produces a deterministic 32-bit value from the string forms of all parts, so the same vendor,
/// item, salt and day always give the same price and stock.
/// </summary>
private static uint Hash(params object[] parts)
{
    // Unchecked lets the multiplications wrap modulo 2^32 instead of throwing on overflow.
    unchecked
    {
        uint h = 2166136261;
        foreach (var part in parts)
        {
            // A null ToString result counts as empty, so that part adds only the separator below.
            foreach (var character in (part.ToString() ?? ""))
            {
                h = (h ^ character) * 16777619;
            }
            // The '|' separator after each part keeps ("ab","c") and ("a","bc") from hashing the
            // same.
            h = (h ^ '|') * 16777619;
        }
        return h;
    }
}

/// <summary>
/// Applies one purchase immediately and returns the message to show. It charges no money and
/// performs no stock check, so callers must handle both before calling. Buying the same item again
/// raises the level again for stepped items, while capped ones stay at their cap.
/// </summary>
public static string Apply(GameState state, Player player, MarketItem item)
{
    switch (item.Kind)
    {
        case MarketKind.Cpu: player.Laptop.Cpu += 1; return "+1 CPU installiert.";
        case MarketKind.Ram: player.Laptop.Ram += 2; return "+2 RAM installiert.";
        case MarketKind.Storage: player.Laptop.StorageMb += 128; return "+128 MB Speicher installiert.";
        // Capacity rises by 60 up to 400, and the charge is then set to the new capacity. Example:
        // at capacity 380 the result is 400, full charge.
        case MarketKind.Battery:
            // Größerer Akku: mehr Kapazität (längere Laufzeit unterwegs) und gleich voll geladen.
            player.Laptop.BatteryCapacity = Math.Min(400, player.Laptop.BatteryCapacity + 60);
            player.Laptop.Battery = player.Laptop.BatteryCapacity;
            return $"Neuer Akku: Kapazität {player.Laptop.BatteryCapacity}, voll geladen.";
        case MarketKind.Bandwidth:
            // Besseres Modem: mehr Down-/Upload — schnellerer Sniff/Siphon/Upload, weniger Zeit im Trace.
            player.Laptop.DownloadSpeed += 3;
            player.Laptop.UploadSpeed += 2;
            return $"Modem aufgerüstet: ↓{player.Laptop.DownloadSpeed} / ↑{player.Laptop.UploadSpeed} MB/s.";
        // Sets a flag only, so a second purchase changes nothing but still returns the message.
        case MarketKind.QuickConnect:
            player.QuickConnect = true;
            return "Auto-Uplink-Modul installiert — Verbindung jetzt per Klick auf das ONLINE/OFFLINE-Feld.";
        case MarketKind.ToolTunnel: state.Campaign.UnlockedCommands.Add("tunnel"); return "tunnel freigeschaltet.";
        case MarketKind.ToolSniff: state.Campaign.UnlockedCommands.Add("sniff"); return "sniff freigeschaltet.";
        case MarketKind.ToolGhost: state.Campaign.UnlockedCommands.Add("ghost"); return "ghost freigeschaltet.";
        case MarketKind.ToolRelay: state.Campaign.UnlockedCommands.Add("relay"); return "relay freigeschaltet.";
        // The level is capped at 5, so buying it at level 5 costs money with no gain.
        case MarketKind.ToolTraceDetector: player.TraceDetectorLevel = Math.Min(5, player.TraceDetectorLevel + 1); return $"Trace-Tool jetzt Stufe {player.TraceDetectorLevel}.";
        case MarketKind.SoftIpLookup: player.Software.Add("ip_lookup"); return "IP-Lookup installiert.";
        case MarketKind.SoftDownloader: player.Software.Add("file_downloader"); return "File-Downloader installiert.";
        case MarketKind.SoftDeleter: player.Software.Add("file_deleter"); return "File-Deleter installiert.";
        // Math.Max never lowers an existing level; it only lifts 0 to 1.
        case MarketKind.SoftLogDeleter: player.Software.Add("log_deleter"); player.LogDeleterLevel = Math.Max(1, player.LogDeleterLevel); return $"Log-Deleter installiert.";
        case MarketKind.SoftLogDeleterUpgrade:
            player.Software.Add("log_deleter");
            // The base level counts as at least 1 before adding, so an upgrade bought without the
            // base tool goes 0 -> 2, and it also installs the base tool. The cap is 4, where the
            // message adds the permanent-wipe note.
            player.LogDeleterLevel = Math.Min(4, Math.Max(1, player.LogDeleterLevel) + 1);
            return $"Log-Deleter jetzt Stufe {player.LogDeleterLevel}{(player.LogDeleterLevel >= 4 ? " (unwiederbringlich)" : "")}.";
        case MarketKind.SoftPasswordBreaker: player.Software.Add("password_breaker"); return "Password Breaker installiert (run password_breaker [IP]).";
        case MarketKind.SoftMonitorBypass: player.Software.Add("monitor_bypass"); return "Monitor Bypass installiert (run monitor_bypass).";
        case MarketKind.SoftTrojan: player.Software.Add("trojan"); return "Trojaner installiert (trojan [IP] — Server wird FUD-Proxy).";
        case MarketKind.SoftWorm: player.Software.Add("worm"); return "Wurm installiert (worm [IP] — verbreitet sich auf Firmennachbarn).";
        case MarketKind.SoftVirus: player.Software.Add("virus"); return "Virus installiert (virus [IP] — laute Ablenkung).";
        case MarketKind.SoftKeySniffer: player.Software.Add("keysniffer"); return "KeySniffer installiert (keysniff [IP] — liefert den Login zeitverzögert).";
        case MarketKind.SoftLogModifier: player.Software.Add("log_modifier"); return "Log-Modifier installiert (forge [IP] [Alias]).";
        case MarketKind.SoftLogUnDeleter: player.Software.Add("log_undeleter"); return "Log-UnDeleter installiert (undelete [IP] — Blue-Forensik).";
        case MarketKind.SoftFirewallDisable: player.Software.Add("firewall_disable"); return "Firewall-Disruptor installiert (disable [IP] — laut).";
        case MarketKind.SoftFirewallBypass: player.Software.Add("firewall_bypass"); return "Firewall-Bypass installiert (bypass [IP] — leiser Prozess).";
        case MarketKind.GearLockpick: return RaiseGear(player, GearKind.Lockpick);
        case MarketKind.GearDecoder: return RaiseGear(player, GearKind.Decoder);
        case MarketKind.GearCameraLoop: return RaiseGear(player, GearKind.CameraLoop);
        case MarketKind.GearBribe: return RaiseGear(player, GearKind.Bribe);
        case MarketKind.GearBioSpoof: return RaiseGear(player, GearKind.BioSpoof);
        // Kinds without a branch are accepted as a purchase with no effect.
        default: return "Gekauft.";
    }
}

/// <summary>
/// Shared by every gear branch: raises the gear level by one up to 5 and stores it under kind,
/// overwriting the previous value. Example: Lockpick at level 5 stays at 5.
/// </summary>
private static string RaiseGear(Player player, GearKind kind)
{
    var level = Math.Min(5, player.GearLevel(kind) + 1);
    player.Equipment[kind] = level;
    return $"{kind} jetzt Stufe {level}.";
}

/// <summary>
/// Keys are case-insensitive, matching the lookups in Resolve. ToDictionary throws on a duplicate
/// id, so each id must appear only once.
/// </summary>
public static IReadOnlyDictionary<string, MarketItem> Items { get; } = new[]
{
    new MarketItem("cpu", "Overclock-CPU", MarketKind.Cpu, "+1 CPU: Apps öffnen und Aktionen laufen schneller", 400),
    new MarketItem("ram", "RAM-Modul", MarketKind.Ram, "+2 RAM: mehr Fenster, kürzere Ladezeiten", 300),
    new MarketItem("storage", "Verschlüsselter Speicher", MarketKind.Storage, "+128 MB Speicherplatz", 250),
    new MarketItem("battery", "Hochleistungsakku", MarketKind.Battery, "+60 Akku-Kapazität (längere Laufzeit unterwegs) und voll geladen", 260),
    new MarketItem("bandwidth", "Glasfaser-Modem", MarketKind.Bandwidth, "+3 MB/s Download, +2 MB/s Upload: schnellere Transfers (weniger Zeit im Trace)", 320),
    new MarketItem("quickconnect", "Auto-Uplink-Modul", MarketKind.QuickConnect, "Luxus: Verbindung per Klick auf das ONLINE/OFFLINE-Feld herstellen — sonst nur im Terminal (uplink)", 1500),
    new MarketItem("tunnel", "Tunnel-Kit", MarketKind.ToolTunnel, "Schaltet den tunnel-Befehl frei", 500),
    new MarketItem("sniff", "Paket-Sniffer", MarketKind.ToolSniff, "Schaltet den sniff-Befehl frei", 450),
    new MarketItem("ghost", "Ghost-Suite", MarketKind.ToolGhost, "Schaltet den ghost-Befehl frei", 800),
    new MarketItem("relay", "Relay-Node", MarketKind.ToolRelay, "Schaltet den relay-Befehl frei", 600),
    new MarketItem("tracedetector", "Trace-Tool", MarketKind.ToolTraceDetector, "+1 Stufe: zeigt die Rückverfolgung bei Red-Ops (höher = genauer, mit Timern)", 350),
    new MarketItem("ip_lookup", "IP-Lookup", MarketKind.SoftIpLookup, "Schaltet InterNIC-/DNS-Suche und Scan nach Namen frei", 120),
    new MarketItem("file_downloader", "File-Downloader", MarketKind.SoftDownloader, "Nötig, um Dateien herunterzuladen (download)", 180),
    new MarketItem("file_deleter", "File-Deleter", MarketKind.SoftDeleter, "Nötig, um Dateien zu löschen (delete)", 180),
    new MarketItem("log_deleter", "Log-Deleter", MarketKind.SoftLogDeleter, "Verwischt Logs auf geloggten Servern (wipe)", 300),
    new MarketItem("password_breaker", "Password Breaker", MarketKind.SoftPasswordBreaker, "Prozess: knackt den Login geschützter Server über Zeit (run password_breaker [IP])", 700),
    new MarketItem("monitor_bypass", "Monitor Bypass", MarketKind.SoftMonitorBypass, "Prozess: bremst die Rückverfolgung enorm, bindet die ganze Hardware (run monitor_bypass) — braucht Profi-CPU/RAM", 1200),
    new MarketItem("logshred", "Log-Deleter-Upgrade", MarketKind.SoftLogDeleterUpgrade, "+1 Stufe Log-Deleter (bis v4 = unwiederbringlich, schlägt jeden Log-UnDeleter)", 450),
    new MarketItem("trojan", "Trojaner", MarketKind.SoftTrojan, "Nistet sich im Server ein: greift den Login ab und macht ihn zu deinem FUD-Proxy (trojan [IP])", 900),
    new MarketItem("worm", "Wurm", MarketKind.SoftWorm, "Verbreitet sich von einem infizierten Server auf die Nachbarn der Firma (worm [IP]) — mehr FUD-Proxys", 1100),
    new MarketItem("virus", "Virus", MarketKind.SoftVirus, "Sabotiert einen Server als laute Ablenkung: blockiert Ports, zieht Alarm auf sich (virus [IP])", 700),
    new MarketItem("keysniffer", "KeySniffer", MarketKind.SoftKeySniffer, "Keylogger: liefert den Login eines Servers zeitverzögert — auch sessionübergreifend (keysniff [IP])", 850),
    new MarketItem("log_modifier", "Log-Modifier", MarketKind.SoftLogModifier, "Fälscht Logeinträge: legt Alibis / falsche Fährten (forge [IP] [Alias])", 550),
    new MarketItem("log_undeleter", "Log-UnDeleter", MarketKind.SoftLogUnDeleter, "Blue-Forensik: stellt gelöschte Logs wieder her — außer gegen Deleter v4 (undelete [IP])", 650),
    new MarketItem("firewall_disable", "Firewall-Disruptor", MarketKind.SoftFirewallDisable, "Schaltet eine Firewall schnell ab — laut, +Alarm (disable [IP])", 800),
    new MarketItem("firewall_bypass", "Firewall-Bypass", MarketKind.SoftFirewallBypass, "Prozess: umgeht eine Firewall langsam und leise, ohne Spur (bypass [IP])", 1000),
    new MarketItem("lockpick", "Elektronischer Dietrich", MarketKind.GearLockpick, "+1 Stufe: knackt Schlösser (Lock)", 150),
    new MarketItem("decoder", "Keypad-Decoder", MarketKind.GearDecoder, "+1 Stufe: gegen Zahlenschlösser (Keypad)", 220),
    new MarketItem("cameraloop", "Kamera-Loop", MarketKind.GearCameraLoop, "+1 Stufe: legt Kameras lahm (Camera)", 260),
    new MarketItem("bribe", "Bestechungsgeld-Kit", MarketKind.GearBribe, "+1 Stufe: lenkt Wachen ab (Guard)", 180),
    new MarketItem("biospoof", "Bio-Spoofer", MarketKind.GearBioSpoof, "+1 Stufe: fälscht Biometrie (Biometric)", 400)
}.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);

/// <summary>
/// Several items appear at more than one vendor (cpu, ram, battery, relay and others); Resolve
/// picks between them by today's price. Site groups vendors by the addresses listed in Sites.
/// </summary>
public static IReadOnlyList<MarketVendor> Vendors { get; } = new[]
{
    new MarketVendor("chipworks", "ChipWorks", "Hardware", "hardware.onion", "Übertaktete Ware aus dem Hafen.", 1.00, new[] { "cpu", "ram", "battery", "quickconnect" }),
    new MarketVendor("coldstore", "ColdStore", "Hardware", "hardware.onion", "Speicher, Akkus und Modems, kühl gelagert.", 0.92, new[] { "storage", "battery", "ram", "bandwidth" }),
    new MarketVendor("altmetal", "Altmetall Grigor", "Hardware", "hardware.onion", "Gebraucht, billig, riskant.", 0.80, new[] { "cpu", "storage" }),
    // Cluster Software: Exploits & Tunnel (NullSec) neben Anonymität & Logs (GhostKit); der Basar führt die Mitte.
    new MarketVendor("nullsec", "NullSec", "Software", "software.onion", "Exploits und Tunnel für die Szene.", 1.05, new[] { "tunnel", "sniff", "relay", "tracedetector", "ip_lookup", "file_downloader", "password_breaker" }),
    new MarketVendor("ghostkit", "GhostKit", "Software", "software.onion", "Anonymität, teuer aber sauber.", 1.15, new[] { "ghost", "relay", "tracedetector", "log_deleter", "logshred", "log_undeleter", "monitor_bypass", "firewall_bypass" }),
    new MarketVendor("basar", "Darknet-Basar", "Software", "software.onion", "Alles, wechselnde Bestände.", 0.95, new[] { "tunnel", "sniff", "ghost", "ip_lookup", "file_downloader", "file_deleter", "log_deleter", "log_modifier" }),
    new MarketVendor("wurmloch", "Wurmloch", "Malware", "malware.onion", "Payloads für die, die tiefer gehen — Trojaner, Würmer, Sniffer.", 1.10, new[] { "trojan", "worm", "virus", "keysniffer", "firewall_disable" }),
    new MarketVendor("fence", "Grigors Hehlerei", "Ausrüstung", "gear.onion", "Einbruchswerkzeug, keine Fragen.", 1.00, new[] { "lockpick", "decoder", "cameraloop", "bribe", "biospoof" })
};

/// <summary>Die darknet-eigenen .onion-Adressen des Schwarzmarkts.</summary>
public static IReadOnlyList<string> Sites { get; } = new[] { "hardware.onion", "software.onion", "malware.onion", "gear.onion" };
}
