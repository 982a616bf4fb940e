/*
 * Turns nodes of a simulated network map into display data: region ids and titles, bounding boxes
 * for grouping, glyphs and icons, German captions, freshness and reach text, and action cues that
 * carry console commands. A node's region comes from its layer first and otherwise from the public
 * directory's firm for its id. World gives the layout positions that Regions and Aggregates later
 * pad into boxes. Actions builds the full cue list for a selected node and VisibleActions trims it
 * for display. All members are static, and beyond their arguments they read only PublicDirectory
 * lookups.
 */
namespace BlackHatCity.Core;

public static class MapExploration
{
    /// <summary>
    /// Clustering needs a zoom strictly below this value, so a zoom of exactly 0.72 never clusters.
    /// </summary>
    public const float ClusterZoom = 0.72f;
    public const string RegionHome = "home", RegionNightschool = "nightschool", RegionDatalink = "datalink",
        RegionOperation = "operation", RegionRevier = "revier", RegionPublic = "public";

    public static string RegionId(MapNode node) => RegionId(node.Layer, node.Id);
    /// <summary>
    /// The layer checks run before the firm lookup, so an Own, Revier or Operation node never lands
    /// in a firm region, even if its id is in the directory. A node in any other layer whose id has
    /// no firm falls back to "public".
    /// </summary>
    public static string RegionId(string layer, string nodeId)
    {
        if (layer == "Own") return RegionHome;
        if (layer == "Revier") return RegionRevier;
        if (layer == "Operation") return RegionOperation;
        var firm = PublicDirectory.FirmOf(nodeId);
        return firm?.Slug ?? RegionPublic;
    }

    /// <summary>
    /// Any unmatched id, including firm slugs other than the two named ones, gets the public title.
    /// </summary>
    public static string RegionTitle(string regionId) => regionId switch
    {
        RegionHome => "Dein Rechner",
        RegionNightschool => "Nightschool Collective",
        RegionDatalink => "Datalink Systems",
        RegionOperation => "Privates Einsatznetz",
        RegionRevier => "Revier",
        _ => "Öffentliche Kontakte",
    };
    public static string RegionIdentity(string regionId) => regionId switch
    {
        RegionHome => "Simulierter Spiel-Endpunkt, kein realer Rechner.",
        RegionNightschool => "Nachbarschaftsnetz. Website und Mitarbeiter-Gateway sind öffentlich; das Intranet bleibt privat.",
        RegionDatalink => "IT-Dienstleister. Öffentliche Kontakte, kein Alpha-Intranet-Auftrag.",
        RegionOperation => "Nur dieser Einsatz. Endet mit der Instanz, kein öffentliches Firmenwissen.",
        RegionRevier => "Nur im bestätigten Revierfenster.",
        _ => "Öffentliche Ebene.",
    };

    /// <summary>
    /// The first matching rule wins: Home role, then website, then security. The `or` pattern binds
    /// inside `is`, so with an IDS present a Router shows as Security instead of Relay. A Firewall
    /// shows as Security either way.
    /// </summary>
    public static MapGlyph Glyph(string kind, MapRole role, string nodeId, bool hasIds) =>
        role == MapRole.Home ? MapGlyph.Home :
        PublicDirectory.IsWebsite(nodeId) ? MapGlyph.PublicService :
        hasIds && kind is "Firewall" or "Router" ? MapGlyph.Security :
        kind switch
        {
            "Workstation" or "Console" => MapGlyph.Workstation,
            "Proxy" or "Router" => MapGlyph.Relay,
            "Firewall" => MapGlyph.Security,
            _ => MapGlyph.Server,
        };
    public static string GlyphText(MapGlyph glyph) => glyph switch
    {
        MapGlyph.Home => "RECHNER",
        MapGlyph.Workstation => "ARBEITSPLATZ",
        MapGlyph.Relay => "RELAY",
        MapGlyph.Security => "SICHERHEIT",
        MapGlyph.PublicService => "ÖFFENTLICHER DIENST",
        _ => "SERVER",
    };
    /// <summary>
    /// Home and Workstation both use the Computer icon.
    /// </summary>
    public static VisualIcon Icon(MapGlyph glyph) => glyph switch
    {
        MapGlyph.Home or MapGlyph.Workstation => VisualIcon.Computer,
        MapGlyph.Relay => VisualIcon.Relay,
        MapGlyph.Security => VisualIcon.Security,
        MapGlyph.PublicService => VisualIcon.Browser,
        _ => VisualIcon.Server,
    };

    public static string LinkCaption(string kind) => kind switch { "Relay" => "Relay-Hop", "Uplink" => "Uplink", _ => "Netznachbar" };
    public static string ScopeCaption(string layer) => layer switch
    {
        "Public" => "Öffentliche Ebene · bleibt nach dem Einsatz bekannt",
        "Own" => "Dein Rechner · nur für dich",
        "Revier" => "Revierfenster · endet mit der bestätigten Teilnahme",
        _ => "Dieser Einsatz · interne Topologie endet mit der Instanz",
    };
    /// <summary>
    /// Exact matches are tried first. Then any source containing "share" in any case, such as
    /// "Crew-Share", maps to crew knowledge. An empty string becomes unknown, and anything else is
    /// shown as it stands.
    /// </summary>
    public static string SourceCaption(string source) => source switch
    {
        "directory" => "Öffentliches Verzeichnis",
        "own" => "Eigener Rechner",
        "briefing" => "Einsatzbriefing",
        "scan" => "Eigene Untersuchung",
        "share" => "Bewusst geteiltes Crew-Wissen",
        _ when source.Contains("share", StringComparison.OrdinalIgnoreCase) => "Bewusst geteiltes Crew-Wissen",
        _ when source.Length == 0 => "Unbekannte Quelle",
        _ => source,
    };
    public static string Freshness(MapNode node, long tick)
    {
        // A LearnedAt of zero or less means no timestamp. Public and Own nodes treat that as
        // current directory data.
        if (node.LearnedAt <= 0) return node.Layer is "Public" or "Own" ? "Aktuell · Verzeichnis" : "Ohne Zeitstempel";
        // The age is clamped at zero, so a LearnedAt later than the tick reads as just confirmed.
        // Example: learned at 100, tick 500 gives age 400, which is outdated; at tick 499 it shows
        // "Stand Tick 100".
        var age = Math.Max(0, tick - node.LearnedAt);
        if (age >= 400) return $"Veraltet · Stand Tick {node.LearnedAt}";
        return age == 0 ? $"Gerade bestätigt · Tick {node.LearnedAt}" : $"Stand Tick {node.LearnedAt}";
    }
    public static string LevelCaption(KnowledgeLevel level) => level switch
    {
        KnowledgeLevel.Hint => "HINWEIS",
        KnowledgeLevel.Located => "LOKALISIERT",
        KnowledgeLevel.Examined => "UNTERSUCHT",
        _ => "ZUGRIFF",
    };
    /// <summary>
    /// The checks run in a fixed order: the Home role comes before the null objective check. Only a
    /// direct link to the objective counts as an observed path; there is no multi-hop search. An
    /// examined side node without that link is reported as checked and unreachable.
    /// </summary>
    public static string ReachFrom(MapNode node, MapNode objective, IReadOnlyList<MapLink> links)
    {
        if (node.Role == MapRole.Home) return "Dein Rechner — Ausgangspunkt, kein geprüfter Hop";
        if (objective is null) return node.Layer == "Public" ? "Kein Intranet-Weg auf der öffentlichen Ebene" : "KEIN BEKANNTER WEG";
        if (node.Id == objective.Id) return "Ziel";
        if (node.Layer != "Operation") return "Außerhalb des Einsatznetzes";
        if (Linked(node.Id, objective.Id, links)) return "Beobachteter Zugangsweg";
        if (node.Level >= KnowledgeLevel.Examined && node.Role == MapRole.Side) return "GEPRÜFT NICHT ERREICHBAR";
        return "KEIN BEKANNTER WEG";
    }
    /// <summary>
    /// Enabled cues come first, in Actions' order. After them come disabled exploit, scan and job
    /// cues, in that order, so the reasons blocking the main actions stay visible. DistinctBy keeps
    /// the first cue per id, and at most five are returned. With no node, only the first
    /// placeholder, scan, is returned.
    /// </summary>
    public static IReadOnlyList<MapCue> VisibleActions(GameStateDto state, PlayerViewDto me,
        MapNode node, IReadOnlyList<PortDto> ports)
    {
        var all = Actions(state, me, node, ports);
        if (node is null) return all.Take(1).ToArray();
        return all
            .Where(c => c.Enabled)
            .Concat(all.Where(c => !c.Enabled && c.Id is "exploit" or "scan" or "job")
                .OrderBy(c => c.Id == "exploit" ? 0 : c.Id == "scan" ? 1 : 2))
            .DistinctBy(c => c.Id)
            .Take(5)
            .ToArray();
    }
    /// <summary>
    /// The test ignores direction: a link counts whichever end is listed first.
    /// </summary>
    public static bool Linked(string from, string to, IReadOnlyList<MapLink> links) => links.Any(l =>
        l.From == from && l.To == to || l.From == to && l.To == from);
    /// <summary>
    /// Nodes are grouped by RegionId and each group's box is padded 70 on the left and right, 48
    /// above and 52 below. Example: one node at (200,300) gives x 130, y 252, width 140, height
    /// 100. Sorting by layer, then id, makes the order stable across calls.
    /// </summary>
    public static IReadOnlyList<MapRegion> Regions(IReadOnlyList<MapNode> nodes) =>
        nodes.GroupBy(RegionId, StringComparer.Ordinal)
            .Select(group =>
            {
                var id = group.Key;
                var points = group.Select(n => (n.WorldX, n.WorldY)).ToArray();
                var minX = points.Min(p => p.WorldX) - 70; var minY = points.Min(p => p.WorldY) - 48;
                var maxX = points.Max(p => p.WorldX) + 70; var maxY = points.Max(p => p.WorldY) + 52;
                // A group's layer is taken from its first node.
                var layer = group.First().Layer;
                return new MapRegion(id, RegionTitle(id), layer, group.Count(), minX, minY, maxX - minX, maxY - minY, RegionIdentity(id));
            })
            .OrderBy(r => r.Layer, StringComparer.Ordinal)
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToArray();
    /// <summary>
    /// Both conditions must hold: a zoom below ClusterZoom and at least four visible nodes.
    /// </summary>
    public static bool ShouldCluster(float zoom, int visibleCount) => zoom < ClusterZoom && visibleCount >= 4;
    /// <summary>
    /// Regions holding a single node are dropped. When clustering does not apply, an empty array is
    /// returned.
    /// </summary>
    public static IReadOnlyList<MapRegion> Aggregates(IReadOnlyList<MapNode> visible, float zoom) =>
        ShouldCluster(zoom, visible.Count) ? Regions(visible).Where(r => r.KnownCount >= 2).ToArray() : Array.Empty<MapRegion>();

    /// <summary>
    /// Own nodes share one fixed point. Operation and any unknown layer fall through to the last
    /// grid.
    /// </summary>
    public static (float X, float Y) World(string layer, string nodeId, int column, int row)
    {
        if (layer == "Own") return (96f, 118f);
        if (layer == "Public")
        {
            const int left = 250, columnWidth = 300;
            // Each row shifts Public nodes right by 64 as well as down by 88. Example: column 1,
            // row 2 gives x 250+300+36+128 = 714 and y 78+176 = 254.
            return (left + column * columnWidth + 36 + row * 64, 78 + row * 88);
        }
        // Revier columns are only 18 apart, so rows separate these nodes far more than columns do.
        if (layer == "Revier") return (760 + column * 18, 268 + row * 92);
        return (190 + column * 148, 318 + row * 102);
    }

    public static IReadOnlyList<MapCue> Actions(GameStateDto state, PlayerViewDto me, MapNode node, IReadOnlyList<PortDto> ports)
    {
        // With no selection, five disabled placeholders are returned whose reasons ask for a
        // selection, in the order scan, exploit, job, route, connect.
        if (node is null) return new[]
        {
            Cue("scan", "Scannen", null, false, "Zuerst ein System wählen."),
            Cue("exploit", "Zugang öffnen", null, false, "Zuerst ein System wählen."),
            Cue("job", "Auftrag annehmen", null, false, "Zuerst einen öffentlichen Firmenkontakt wählen."),
            Cue("route", "+ Routen-Hop", null, false, "Zuerst ein lokalisiertes System wählen."),
            Cue("connect", "Verbinden", null, false, "Zuerst ein System mit Adresse wählen."),
        };
        var ip = node.Ip;
        var hasIp = ip.Length > 0;
        var isWeb = PublicDirectory.IsWebsite(node.Id);
        var isGate = PublicDirectory.IsGateway(node.Id);
        var firm = PublicDirectory.FirmOf(node.Id);
        var op = state?.Alpha?.Operation;
        // The node counts as connected only if the player's target is non-empty and equals this
        // node's IP. A node without an IP therefore never counts as connected.
        var connected = me?.ConnectedTo is { Length: > 0 } target && target == ip;
        // The exploit command uses the first vulnerable port in the list.
        var vulnerable = ports.FirstOrDefault(p => p.Vulnerable);
        // Services count as known once the node is examined or any ports were passed in.
        var hasServices = node.Level >= KnowledgeLevel.Examined || ports.Count > 0;

        var scanReason = !hasIp ? "Nur ein Hinweis — ohne Adresse gibt es nichts zu scannen." :
            "Dienste und direkte Nachbarn dieses Systems. Unbekannte Bereiche bleiben dunkel.";
        var scan = Cue("scan", "Scannen", hasIp ? $"scan {ip}" : null, hasIp, scanReason);
        string exploitReason; var exploitEnabled = false; string? exploitCommand = null;
        // The first failing check supplies the reason. For example, a gateway stays blocked while
        // no operation exists, even with a vulnerable port known.
        if (!hasIp) exploitReason = "Ohne Adresse kein Zugang.";
        else if (isWeb) exploitReason = "Die öffentliche Website gibt keine interne Topologie frei.";
        else if (isGate && op is null) exploitReason = "Kein autorisierter Tunnel ins Intranet. Zuerst den erlaubten Auftrag annehmen.";
        else if (node.Access) exploitReason = "Zugang steht bereits.";
        else if (!hasServices) exploitReason = "Dienste erst scannen.";
        else if (vulnerable is null) exploitReason = "Kein bekannter verwundbarer Port.";
        else { exploitEnabled = true; exploitCommand = $"exploit {ip} {vulnerable.Number}"; exploitReason = $"Nutzt den bekannten Port {vulnerable.Number}/{vulnerable.Service}."; }
        var exploit = Cue("exploit", "Zugang öffnen", exploitCommand, exploitEnabled, exploitReason);

        // The job is offered only if the firm has a job id and no operation is running. jobEnabled
        // therefore implies firm is non-null where the `!` is used.
        var jobEnabled = firm?.JobId is { Length: > 0 } && op is null;
        var jobReason = firm?.JobId is { Length: > 0 } ? (op is null ? $"Erlaubter Auftrag von {firm.Name}." : "Ein Einsatz läuft bereits.") :
            node.Layer == "Public" ? "Dieser öffentliche Kontakt hat in der Alpha keinen Auftrag." : "Kein Firmenauftrag an diesem System.";
        var jobCommand = jobEnabled ? $"op start {firm!.JobId}" : null;
        var job = Cue("job", "Auftrag annehmen", jobCommand, jobEnabled, jobReason);

        // A route hop also needs a player view, though the reason text does not mention it.
        var routeEnabled = hasIp && me is not null && !node.OnRoute;
        var routeReason = !hasIp ? "Ohne Adresse kein Routen-Hop." :
            node.OnRoute ? "Dieses System liegt bereits auf der Route." :
            "Als letzten bekannten Hop vor dem Ziel setzen.";
        var route = Cue("route", "+ Routen-Hop", routeEnabled ? $"route add {ip}" : null, routeEnabled, routeReason);
        var connectReason = !hasIp ? "Ohne Adresse keine Verbindung." :
            connected ? "Du bist bereits mit diesem System verbunden." :
            "Route muss stehen. Die Autorität prüft den Zugang.";
        // Once connected, the label reads "Verbunden" and no command is attached.
        var connect = Cue("connect", connected ? "Verbunden" : "Verbinden",
            hasIp && !connected ? $"connect {ip}" : null, hasIp && !connected, connectReason);
        // This cue carries no command. Instead it names the "Dateien" app to open.
        var files = Cue("files", "Dateien", null, connected,
            connected ? "Gesicherte Dateien am verbundenen System." : "Erst verbinden, dann Dateien öffnen.", "Dateien");
        var wipe = Cue("wipe", "Logs löschen", connected ? "wipe" : null, connected,
            connected ? "Spur am aktuellen System kalt machen." : "Nur am verbundenen System.");
        var disconnect = Cue("disconnect", "Trennen", connected ? "disconnect" : null, connected,
            connected ? "Verbindung beenden." : "Keine offene Verbindung zu diesem System.");
        // Help needs an operation whose phase is anything other than "Lobby".
        var helpEnabled = hasIp && op is not null && op.Phase != "Lobby";
        var help = Cue("help", "Hilfe rufen", helpEnabled ? $"ping Help {ip}" : null, helpEnabled,
            helpEnabled ? "Markiert dieses bekannte System für die Einsatz-Crew. Keine fremde private Topologie." :
            "Hilferuf nur im laufenden Einsatz an einem bekannten System.");
        // This order decides which enabled cues VisibleActions keeps when more than five are
        // enabled.
        return new[] { job, help, scan, exploit, route, connect, files, wipe, disconnect };
    }

    /// <summary>
    /// Note the argument order: MapCue takes openApp before enabled, unlike this helper.
    /// </summary>
    private static MapCue Cue(string id, string label, string? command, bool enabled, string reason,
        string? openApp = null) => new(id, label, command, openApp, enabled, reason);
}
