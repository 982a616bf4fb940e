namespace BlackHatCity.Core;

/// <summary>
/// The art asset catalogue - the single map of which SVG a named thing wears. Only the game's
/// own world wears art (the rig, the rooms, the city); external services keep their
/// deliberately neutral monochrome glyph, so the world and the endpoint stay visually apart.
///
/// Pure data: asset paths, the fallback rules, and the accent palette. No engine type.
/// </summary>
public static class ArtCatalog
{
    /// <summary>The asset root inside the pack.</summary>
    public const string Root = "res://art/";

    /// <summary>The assets a pack must ship, relative to Root.</summary>
    public static readonly IReadOnlyList<string> Required =
    [
        Wallpaper, SceneServerRoom, SceneDesk,
        "szenen/iso-nightschool.svg", "szenen/iso-datalink.svg", "szenen/iso-hafen.svg", "szenen/iso-leitung.svg",
        "knoten/rig.svg", "knoten/arbeitsplatz.svg", "knoten/relay.svg", "knoten/sicherheit.svg",
        "knoten/dienst.svg", "knoten/gateway.svg", "knoten/server.svg", "knoten/rack.svg",
        "knoten/einstieg.svg",
        "status/bestaetigt.svg", "status/abgelehnt.svg", "status/trace.svg", "status/gefahr.svg",
        "status/chance.svg", "status/ausstehend.svg",
        "figuren/ghost.svg", "figuren/kontakt.svg", "figuren/admin.svg", "figuren/verfolger.svg",
        "figuren/helfer.svg",
        "beute/datenkern.svg", "beute/fragment.svg", "beute/beleg.svg", "beute/signatur.svg", "beute/credits.svg",
        "beute/lizenz.svg",
        "module/cpu.svg", "module/ram.svg", "module/disk.svg", "module/netzadapter.svg",
        "module/scanner.svg", "module/logfilter.svg", "module/beschleuniger.svg", "module/gehaeuse.svg",
        "orte/nightschool.svg", "orte/datalink.svg", "orte/hafen.svg", "orte/leitung.svg",
        "orte/meridian.svg", "logo/hacker-city-icon.svg",
    ];

    /// <summary>How a portrait or icon identifies its subject across the UI seams.</summary>
    public enum PortraitRole { Player, Client, Admin, Tracer, Crew }

    /// <summary>The full-window city wallpaper - the title, the city and the node layer's ground.</summary>
    public const string Wallpaper = "szenen/stadt-nacht.svg";
    public const int WallpaperWidth = 1280, WallpaperHeight = 400;

    /// <summary>The scene pictures a stage's interior wears.</summary>
    public const string SceneServerRoom = "szenen/serverraum.svg";
    public const string SceneDesk = "szenen/arbeitsplatz.svg";

    /// <summary>One block in the shared region diorama.</summary>
    public const int BlockWidth = 256, BlockHeight = 224;

    /// <summary>The size of one place picture.</summary>
    public const int PlaceWidth = 160, PlaceHeight = 96;

    /// <summary>The city ground tile.</summary>
    public const string CityGround = "orte/meridian.svg";

    /// <summary>The neutral glyph every external service wears, and its size.</summary>
    public const string ServiceSprite = "knoten/dienst.svg";
    public const int ServicePx = 48;

    /// <summary>The size of a status mark.</summary>
    public const int MarkPx = 24;

    /// <summary>A map node's symbol: the home rig first, then the node's glyph.</summary>
    public static string NodeSprite(MapGlyph glyph, MapRole role) => role == MapRole.Home ? "knoten/rig.svg" : glyph switch
    {
        MapGlyph.Home => "knoten/rig.svg",
        MapGlyph.Workstation => "knoten/arbeitsplatz.svg",
        MapGlyph.Relay => "knoten/relay.svg",
        MapGlyph.Security => "knoten/sicherheit.svg",
        MapGlyph.PublicService => ServiceSprite,
        _ => role == default ? "knoten/gateway.svg" : "knoten/server.svg",
    };

    /// <summary>A region's block in the shared diorama, or null.</summary>
    public static string? RegionBlock(string? regionId) => regionId switch
    {
        "nightschool" or "old-town" or "old-town-flat" or "residential" or "residential-block" => "szenen/iso-nightschool.svg",
        "datalink" or "finance" or "finance-alley" or "helix-tower" => "szenen/iso-datalink.svg",
        "revier" or "harbor" or "harbor-warehouse" or "zollkontor" or "harbor-depot" => "szenen/iso-hafen.svg",
        "gridlane" or "underground" or "underground-hub" or "old-exchange" => "szenen/iso-leitung.svg",
        _ => null,
    };

    /// <summary>Places without one design of their own borrow a district's (a resource or a depot).</summary>
    public static string? PlaceArt(string? id) => id switch
    {
        "old-town" or "old-town-flat" or "residential" or "residential-block" or "nightschool" => "orte/nightschool.svg",
        "finance" or "finance-alley" or "helix-tower" or "datalink" => "orte/datalink.svg",
        "harbor" or "harbor-warehouse" or "zollkontor" or "harbor-depot" => "orte/hafen.svg",
        "gridlane" or "underground" or "underground-hub" or "old-exchange" => "orte/leitung.svg",
        _ => null,
    };

    /// <summary>A firm's standing place by the name or slug an admin runs it under, or null.</summary>
    public static string? FirmPlace(string? hint)
    {
        if (string.IsNullOrWhiteSpace(hint)) return null;
        foreach (var c in PublicDirectory.Firms)
            if (hint.Equals(c.Slug, StringComparison.OrdinalIgnoreCase) || hint.Equals(c.Name, StringComparison.OrdinalIgnoreCase)
                || hint.Contains(c.Slug, StringComparison.OrdinalIgnoreCase) || hint.Contains(c.Name, StringComparison.OrdinalIgnoreCase))
                return PlaceArt(c.Slug);
        return null;
    }

    /// <summary>The header's diorama: the district scene (revier-id contract) under a frame that carries the state.</summary>
    public static string HeaderScene(string? revierId) =>
        string.Equals(revierId, "gridlane", StringComparison.OrdinalIgnoreCase) ? "szenen/iso-leitung.svg" : "szenen/iso-hafen.svg";

    /// <summary>The prefix of an art file's colour-blind-safe variant.</summary>
    public const string BlindPrefix = "blind/";

    /// <summary>
    /// An art file stepped to its colour-blind-safe variant where the game already speaks colour
    /// blind; a file that already is the variant stays as it is.
    /// </summary>
    public static string? Variant(string? file, bool colorBlindSafe) =>
        string.IsNullOrEmpty(file) || !colorBlindSafe || file.StartsWith(BlindPrefix, StringComparison.Ordinal)
            ? file : BlindPrefix + file;

    /// <summary>The header's meaning and its hex accent - what the picture is silent about, per the current exposure/telegraph state.</summary>
    public readonly record struct HeaderFrame(string Scene, string Word, string Hex, bool Triangle);

    /// <summary>Which header frame a conflict state wears: the exposure or an arena commitment colours the shared picture.</summary>
    public static HeaderFrame ConflictHeader(GameStateDto? state, string? revierId, AccessibilitySettings? settings = null)
    {
        settings ??= new AccessibilitySettings();
        var scene = HeaderScene(revierId);
        if (ConflictFx.ExposureLive(state)) return new(scene, "EXPOSITION LÄUFT", VisualStyle.DangerOf(settings), true);
        var arena = ConflictFx.Arena(state);
        if (arena.Label == "TEILNAHME OFFEN") return new(scene, "TEILNAHME OFFEN", VisualStyle.OpportunityOf(settings), false);
        var reveal = state?.Revier?.Territories.Any(t => t.Phase == "Protected"
            && (string.IsNullOrEmpty(revierId) || t.Id == revierId)) == true;
        if (reveal) return new(scene, "ÖFFENTLICH / SICHER", VisualStyle.SafeOf(settings), false);
        return new(scene, arena.Label, FrameHex(arena.Color, settings), false);
    }

    /// <summary>A legacy colour over the frame channel, stepped to its accessible counterpart.</summary>
    static string FrameHex(string color, AccessibilitySettings settings) =>
        !settings.ColorBlindSafe ? color
        : color == "e4455f" ? VisualStyle.DangerOf(settings)
        : color == "e6a23c" ? VisualStyle.OpportunityOf(settings)
        : color == "3ddc7a" ? VisualStyle.LinkOf(settings)
        : color == "a3e9c4" ? VisualStyle.SafeOf(settings)
        : color;

    /// <summary>The readout's status mark beside its circling word; a word without one gets the pending mark.</summary>
    public static string StatusMark(string word) => word switch
    {
        "BESTÄTIGT" or "GESICHERT" => "status/bestaetigt.svg",
        "ABGELEHNT" or "FEHLSCHLAG" => "status/abgelehnt.svg",
        "TRACE / AKTIV" or "TRACE / FORTSCHREITEND" or "ORTUNG" => "status/trace.svg",
        "GEFAHR" or "EXPOSITION LÄUFT" or "FAHNDUNG" => "status/gefahr.svg",
        "ANGEBOT" or "NEU" => "status/chance.svg",
        _ => "status/ausstehend.svg",
    };

    /// <summary>The scene a stage's interior wears.</summary>
    public static string? StageScene(StageKind kind) => kind switch
    {
        StageKind.Workstation => SceneDesk,
        StageKind.Archive or StageKind.FileServer or StageKind.CryptoVault => SceneServerRoom,
        _ => null,
    };

    /// <summary>A stage's node - the symbol from the one vocabulary the network map speaks.</summary>
    public static string StageSprite(StageKind kind) => kind switch
    {
        StageKind.Workstation => "knoten/arbeitsplatz.svg",
        StageKind.Gateway => "knoten/gateway.svg",
        StageKind.Archive or StageKind.FileServer => "knoten/server.svg",
        _ => "knoten/einstieg.svg",
    };

    /// <summary>A route hop's node by its kind; Proxy and Router share the relay.</summary>
    public static string HopSprite(string kind) => kind switch
    {
        "Proxy" or "Router" => "knoten/relay.svg",
        "Firewall" => "knoten/sicherheit.svg",
        "Workstation" or "Console" => "knoten/arbeitsplatz.svg",
        _ => "knoten/server.svg",
    };

    /// <summary>A rig module's symbol by slot or model id (slot glyphs, the asset maintainer's slot names).</summary>
    public static string ModuleSprite(string slotOrModelId)
    {
        var id = slotOrModelId.Trim();
        if (id.Length == 0) return "module/cpu.svg";
        if (id.Equals("Cpu", StringComparison.OrdinalIgnoreCase) || id.StartsWith("cpu-", StringComparison.OrdinalIgnoreCase)) return "module/cpu.svg";
        if (id.Equals("Ram", StringComparison.OrdinalIgnoreCase) || id.StartsWith("ram-", StringComparison.OrdinalIgnoreCase)) return "module/ram.svg";
        if (id.Equals("Storage", StringComparison.OrdinalIgnoreCase) || id.StartsWith("disk-", StringComparison.OrdinalIgnoreCase)) return "module/disk.svg";
        // Network outranks the housing prefix: net-gehaeuse is a network adapter.
        if (id.Equals("Network", StringComparison.OrdinalIgnoreCase) || id.StartsWith("net-", StringComparison.OrdinalIgnoreCase)) return "module/netzadapter.svg";
        if (id.Equals("log-filter", StringComparison.OrdinalIgnoreCase)) return "module/logfilter.svg";
        if (id.Equals("gehaeuse-carbon", StringComparison.OrdinalIgnoreCase) || id.StartsWith("gehaeuse", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("theme-", StringComparison.OrdinalIgnoreCase) || id is "carbon" or "nacht" or "bernstein") return "module/gehaeuse.svg";
        if (id.Equals("datenkern", StringComparison.OrdinalIgnoreCase)) return "beute/datenkern.svg";
        if (id.Equals("signatur", StringComparison.OrdinalIgnoreCase)) return "beute/signatur.svg";
        if (id.Equals("karte-analyse", StringComparison.OrdinalIgnoreCase) || id.Contains("beschleun", StringComparison.OrdinalIgnoreCase)
            || id.Contains("analyse", StringComparison.OrdinalIgnoreCase)) return "module/beschleuniger.svg";
        var module = ModuleCatalog.Find(id);
        if (module != null && module.Family == "scanner" || id.StartsWith("scan-", StringComparison.OrdinalIgnoreCase)) return "module/scanner.svg";
        module = ModuleCatalog.Find(id);
        if (module != null && module.Family == "logwerk") return "module/logfilter.svg";
        var part = RigCatalog.Find(id);
        return part != null ? ModuleSprite(part.Slot.ToString()) : "module/cpu.svg"; // cpu slot stays the glyph fallback
    }

    /// <summary>
    /// The souvenir's quality rung: 1 stock, 2 upgraded, 3 top grade. A catalogued part ranks
    /// by market tier (price 0 is default stock); a cracking module ranks by blueprint.
    /// Unknown models wear stock.
    /// </summary>
    public static int ModuleQuality(string? modelOrId)
    {
        var part = RigCatalog.Find(modelOrId);
        if (part != null)
        {
            var ladder = RigCatalog.Parts.Where(p => p.Slot == part.Slot && p.ForSale).OrderBy(p => p.Value).ToArray();
            if (ladder.Length == 0) return 1;
            var rung = Array.FindIndex(ladder, p => p.Model.Equals(part.Model, StringComparison.OrdinalIgnoreCase));
            return rung < 0 ? (part.Price == 0 ? 1 : 2) : Math.Clamp(1 + rung * 2 / Math.Max(1, ladder.Length - 1), 1, 3);
        }
        var module = ModuleCatalog.Find(modelOrId);
        return module != null ? (module.Blueprint ? 2 : 1) : 1;
    }

    /// <summary>A portrait head by contact; free for icons, journal rows and the seams to come.</summary>
    public static string Portrait(PortraitRole role) => role switch
    {
        PortraitRole.Player => "figuren/ghost.svg",
        PortraitRole.Client => "figuren/kontakt.svg",
        PortraitRole.Admin => "figuren/admin.svg",
        PortraitRole.Tracer => "figuren/verfolger.svg",
        PortraitRole.Crew => "figuren/helfer.svg",
        _ => "figuren/ghost.svg",
    };

    /// <summary>A portrait's accent, the hex the disc and the attribution lines wear.</summary>
    public static string PortraitAccent(PortraitRole role) => role switch
    {
        PortraitRole.Player => "3ddc7a",
        PortraitRole.Client => "e6a23c",
        PortraitRole.Admin => "8aa0b3",
        PortraitRole.Tracer => "e4455f",
        PortraitRole.Crew => "3ddc7a",
        _ => "8aa0b3",
    };

    /// <summary>
    /// Whose portrait a mail sender wears: the client firm, the assigning HQ or the crew. Null
    /// for mails without one human sender (debriefs, narrative newsletters) - those wear no
    /// portrait rather than a guessed one.
    /// </summary>
    public static PortraitRole? RoleOf(string? sender)
    {
        if (string.IsNullOrWhiteSpace(sender)) return null;
        var trimmed = sender.Trim();
        if (trimmed.Equals("Crew-Support", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Crew Support", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("Crew", StringComparison.OrdinalIgnoreCase) && trimmed.Contains("Support", StringComparison.OrdinalIgnoreCase))
            return PortraitRole.Crew;
        // The session's firms first, before the looser name fallbacks below.
        foreach (var c in PublicDirectory.Firms)
            if (c.Slug.Equals(trimmed, StringComparison.OrdinalIgnoreCase) || c.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains(c.Slug, StringComparison.OrdinalIgnoreCase) || trimmed.Contains(c.Name, StringComparison.OrdinalIgnoreCase)
                || c.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                return c.Slug.Equals("nightschool", StringComparison.OrdinalIgnoreCase) ? PortraitRole.Client : PortraitRole.Admin;
        if (trimmed.Contains("nightschool", StringComparison.OrdinalIgnoreCase)) return PortraitRole.Client; // a sender naming the school
        if (trimmed.Contains("datalink", StringComparison.OrdinalIgnoreCase)) return PortraitRole.Admin; // the HQ that assigns the work
        return null;
    }

    /// <summary>
    /// A loot row's ledger swatch - one picture per entitlement kind, the row text the
    /// complete comprehension surface. Credits, material, file and licence are told apart
    /// without reading; a material shows its signature, a file its fragment.
    /// </summary>
    public static string LootSprite(string? kind, string? name)
    {
        var k = kind.Trim();
        var text = name ?? "";
        if (k.Equals("credits", StringComparison.OrdinalIgnoreCase) || k.Equals("lizenz", StringComparison.OrdinalIgnoreCase)
            || k.Equals("unlock", StringComparison.OrdinalIgnoreCase) || k.Equals("license", StringComparison.OrdinalIgnoreCase))
        {
            if (k.Equals("credits", StringComparison.OrdinalIgnoreCase)) return "beute/credits.svg";
            return "beute/lizenz.svg";
        }
        if (k.Equals("material", StringComparison.OrdinalIgnoreCase))
            return text.Contains("Signatur", StringComparison.OrdinalIgnoreCase) || text.Equals("signatur", StringComparison.OrdinalIgnoreCase)
                || text.Equals(ModuleCatalog.MaterialName("signatur"), StringComparison.OrdinalIgnoreCase) ? "beute/signatur.svg" : "beute/datenkern.svg";
        if (k.Equals("file", StringComparison.OrdinalIgnoreCase)) return DebriefFx.IsFragment(text) ? "beute/fragment.svg" : "beute/beleg.svg";
        // A kind-less row with a name reads as a licence.
        if (k.Length == 0 && text.Length > 0) return "beute/lizenz.svg";
        return "beute/beleg.svg";
    }

    /// <summary>A loot row's accent, the credit/material/file hex the swatch and row share.</summary>
    public static string LootAccent(string? kind, string? name)
    {
        var k = kind.Trim();
        if (k.Equals("credits", StringComparison.OrdinalIgnoreCase)) return "e6a23c";
        if (k.Equals("material", StringComparison.OrdinalIgnoreCase) || k.Equals("file", StringComparison.OrdinalIgnoreCase)) return "3ddc7a";
        if (k.Equals("lizenz", StringComparison.OrdinalIgnoreCase) || k.Equals("unlock", StringComparison.OrdinalIgnoreCase) || k.Equals("license", StringComparison.OrdinalIgnoreCase)) return "a3e9c4";
        return "8aa0b3";
    }
}
