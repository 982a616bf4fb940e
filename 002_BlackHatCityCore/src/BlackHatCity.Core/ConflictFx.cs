/*
 * Turns a possibly null game-state snapshot into display values for the conflict screens: arena
 * banner, participation card, outcome, risk face, host cards, map strip and map marks. Every
 * method is static and only reads the state, so callers can evaluate them in any order on the same
 * snapshot. Participation, Outcome and Strip check the rival match before the Revier, so a
 * qualifying rival match hides a parallel territory card, result or strip line. Rival host records
 * are copied into Revier host records so that one formatter renders both kinds of host.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Pure semantics of the conflict surfaces (Rival Ops, Reviere, Risiko): arena, participation,
/// result, risk stages, NPC hosts and map marks. Exposure ends only when the server ends it.
/// </summary>
public static class ConflictFx
{
    /// <summary>
    /// Branches are tested in priority order, so the most contested view wins: a rival in Lobby
    /// while a Risiko desk is "active" still yields ParticipationOpen, not PrivatePve. A spectator
    /// never reaches ConfirmedPvp, and a spectator in Prepare or Active falls through to the later
    /// checks. Phase strings are compared exactly, and Risiko uses lowercase values where rival and
    /// Revier phases are capitalised.
    /// </summary>
    public static ArenaBanner Arena(GameStateDto? state)
    {
        var rival = state?.Rival;
        var revier = state?.Revier;
        if (rival is { Spectator: false, Phase: "Prepare" or "Active" } || revier is { Role: not null, Incident.Phase: "Active" })
            return new(ArenaKind.ConfirmedPvp, StatusCopy.ArenaPvp, "e4455f", "Beide Seiten haben bestätigt. Angreifbar sind nur Match-Karte und exponierte Assets.");
        if (rival is { Phase: "Lobby" or "Confirm" } || revier?.Territories.Any(t => t.Phase == "Open") == true)
            return new(ArenaKind.ParticipationOpen, StatusCopy.ArenaJoin, "e6a23c", "Teilnahme nur ausdrücklich. Ohne Bestätigung bleibt alles öffentlich und sicher.");
        if (state?.Alpha?.Operation != null || state?.Risiko?.Phase is "active" or "help")
            return new(ArenaKind.PrivatePve, StatusCopy.ArenaPve, "3ddc7a", "Privater Einsatz gegen NPC-Systeme. Kein anderer Spieler greift ein.");
        return new(ArenaKind.SafePublic, StatusCopy.ArenaPublic, "a3e9c4", "Keine fremden Spielerrechner. Reviere nur im bestätigten Fenster.");
    }

    /// <summary>Exposed assets stay exposed until the server ends it; disconnecting changes nothing.</summary>
    public static bool ExposureLive(GameStateDto? state) => state?.Revier?.Exposed is { Count: > 0 };

    /// <summary>
    /// A non-spectating rival match wins over the Revier. The next-step hint names the first
    /// unconfirmed item in budget, loadout, ready order; only once all three are set does the phase
    /// choose between the Active instruction and waiting.
    /// </summary>
    public static ParticipationCard? Participation(GameStateDto? state)
    {
        if (state?.Rival is { Spectator: false } rival)
            return new ParticipationCard($"FENSTER / Rival Ops {PhaseWord(rival.Phase)} · {rival.SecondsLeft}s", rival.SecondsLeft,
                "EXPONIERT / Nur die Match-Karte. Dein Rechner und deine Racks bleiben privat.",
                $"BUDGET / {rival.Budget} CR · gleicher Tool-Pool ({rival.Tools.Count} Tools)",
                $"{StatusCopy.LossCap} / Implantat-Rechte im Match. Inventar und andere Dienste bleiben.",
                rival.Phase is "Lobby" or "Confirm", rival.Phase is "Prepare" or "Active",
                !rival.OwnBudget ? "Budget bestätigen." : !rival.OwnLoadout ? "Loadout bestätigen." : !rival.OwnReady ? "Teilnahme bestätigen."
                : rival.Phase == "Active" ? "Zugangsweg erarbeiten, Datentresor abgeben." : "Warten auf die Gegenseite.");
        var revier = state?.Revier;
        // Returns null when the player has no Revier role or when no territory carries the focus
        // id; if ids repeat, the first match is used.
        if (revier?.Role == null || revier.Territories.FirstOrDefault(t => t.Id == revier.Focus) is not { } card) return null;
        // The first flag is true only while there is no incident, and the second only while the
        // incident is Active.
        return new ParticipationCard($"FENSTER / {card.Name} {PhaseWord(card.Phase)} · {card.SecondsLeft}s", card.SecondsLeft,
            revier.Exposed.Count == 0 ? "EXPONIERT / Nichts exponiert." : "EXPONIERT / " + string.Join(", ", revier.Exposed),
            $"BUDGET / Band {card.Band} · Alarm {card.Alarm}",
            $"{StatusCopy.LossCap} / Installationen im Revier. Kauf-Assets bleiben.",
            revier.Incident == null, revier.Incident?.Phase == "Active",
            revier.Role == "holder" ? "Rack exponieren oder Fenster schließen." : "Zugang zu einem NPC-Host erarbeiten oder Rückzug.");
    }

    /// <summary>
    /// Both branches build a result whose first flag is always true, and null means there is no
    /// finished conflict to show. A rival match in Resolve takes precedence over a resolving Revier
    /// incident, and any rival outcome other than "win" or "held" reads as a timeout draw.
    /// </summary>
    public static ConflictOutcome? Outcome(GameStateDto? state)
    {
        if (state?.Rival is { Phase: "Resolve" } rival)
            return new ConflictOutcome(true,
                rival.Outcome == "win" ? $"{rival.Winner} gewinnt durch gültige Exfiltration"
                : rival.Outcome == "held" ? $"{rival.Winner} hält das Datenziel (Quarantäne)" : "Timeout — Unentschieden",
                "Implantat-Rechte des Matches enden.", "Inventar, Kauf-Assets und andere Dienste bleiben.", ExposureLive(state));
        // Cooldown counts as finished alongside Resolve, and any incident outcome other than
        // "retreat" reads as a draw.
        if (state?.Revier?.Incident is not { Phase: "Resolve" or "Cooldown" } incident) return null;
        return new ConflictOutcome(true, incident.Outcome == "retreat" ? "Rückzug" : "Vorfallfenster zu — Unentschieden",
            "Installationen im Revier können enden.", "Exponierte Assets und Kaufbesitz bleiben beim Eigentümer.", ExposureLive(state));
    }

    /// <summary>
    /// Only the first parcel is considered. clean needs that parcel inspected, its audit equal to
    /// "sauber" ignoring case, and no desk effects; desk! cannot fail because a non-null parcel
    /// implies a non-null desk. A null desk or an empty parcel list gives "Kein Paket", open or
    /// unknown states and clean false. The lock reads "gesperrt" if the parcel or any effect is
    /// quarantined.
    /// </summary>
    public static RiskFace Risk(RisikoDeskDto? desk)
    {
        var p = desk?.Parcels.FirstOrDefault();
        bool clean = p is { Inspected: true } && string.Equals(p.Audit, "sauber", StringComparison.OrdinalIgnoreCase) && desk!.Effects.Count == 0;
        return new RiskFace(p?.Name ?? "Kein Paket",
            p?.Inspected == true ? "erledigt" : "offen",
            p?.Inspected == true ? p.Audit : "unbekannt",
            p?.Quarantined == true || desk?.Effects.Any(e => e.Quarantined) == true ? "gesperrt" : "offen",
            desk?.BackupReady == true ? "Sicherung bereit" : "keine Sicherung",
            p?.Installed == true ? "eingesetzt" : "nicht eingesetzt",
            clean, clean ? "GEPRÜFT · OHNE BEFUND" : StatusCopy.NotClean);
    }

    public static IReadOnlyList<NpcHostFace> RevierHosts(GameStateDto? state) =>
        (state?.Revier?.Hosts ?? []).Select(Host).ToArray();

    /// <summary>
    /// Each rival host and implant is copied into Revier DTOs so that Host formats both kinds. The
    /// two false flags and the trailing empty string and zero are fixed values in this mapping.
    /// </summary>
    public static IReadOnlyList<NpcHostFace> RivalHosts(GameStateDto? state) =>
        (state?.Rival?.Hosts ?? []).Select(h => Host(new RevierHostDto(h.Role, h.Ip, h.CpuUsed, h.CpuTotal, h.NpcCpu, h.BwUsed, h.BwTotal, h.NpcBw,
            h.Implants.Select(i => new RevierImplantDto(i.Host, i.Kind, i.Mine, i.Veiled, i.Sensor, i.Fallback, false, false,
                i.Load, i.Cpu, i.Bandwidth, i.Isolated, "", 0)).ToArray()))).ToArray();

    /// <summary>
    /// Only the player's own implants feed the tag flags, the kind list and the operating window;
    /// foreign implants only raise the trace count. Any role other than grid or exposed, null
    /// included, reads as a logistics host, and a null or empty IP shows as hidden.
    /// </summary>
    static NpcHostFace Host(RevierHostDto h)
    {
        var mine = h.Implants.Where(i => i.Mine).ToArray();
        // DefaultIfEmpty makes Max return 0 instead of throwing when no implant is the player's
        // own, which selects "Kein Betriebsfenster". Own implants with 30 and 90 seconds left show
        // 90s.
        int seconds = mine.Select(i => i.SecondsLeft).DefaultIfEmpty().Max();
        return new NpcHostFace(
            h.Role switch { "grid" => "Rechen-Host", "exposed" => "Exponiertes Asset", _ => "Logistik-Host" },
            string.IsNullOrEmpty(h.Ip) ? "Adresse verdeckt" : h.Ip,
            $"Grundlast NPC {h.NpcCpu} CPU · {h.NpcBw} BW",
            $"Belegt {h.CpuUsed}/{h.CpuTotal} CPU · {h.BwUsed}/{h.BwTotal} BW",
            mine.Length == 0 ? "Kein eigenes Implantat" : $"Eigene Implantate: {mine.Length}",
            $"Fremde Spuren: {h.Implants.Count(i => !i.Mine)}",
            seconds > 0 ? $"Betriebsfenster {seconds}s" : "Kein Betriebsfenster",
            mine.Any(i => i.Veiled), mine.Any(i => i.Sensor), mine.Any(i => i.Harden),
            mine.Length == 0 ? "Nichts Eigenes sichtbar." : string.Join(", ", mine.Select(i => i.Isolated ? i.Kind + " isoliert" : i.Kind)),
            "Verdeckte fremde Implantate fehlen in dieser Sicht, bis sie untersucht sind.");
    }

    /// <summary>
    /// Unknown phases pass through unchanged and null becomes an empty string, so lowercase Risiko
    /// phases such as "active" appear as written.
    /// </summary>
    public static string PhaseWord(string? phase) => phase switch
    {
        "Lobby" => "Lobby",
        "Confirm" => "Bestätigung",
        "Prepare" => "Vorbereitung",
        "Active" => "Aktiv",
        "Resolve" => "Ergebnis",
        "Closed" => "Geschlossen",
        "Quiet" => "Ruhe",
        "Open" => "Angriffsfenster",
        "Protected" => "Schutzzeit",
        _ => phase ?? ""
    };

    /// <summary>
    /// The countermeasure suffix is appended only when at least one effect is visible.
    /// </summary>
    public static string PhaseCaption(RivalMatchDto rival) =>
        $"RIVAL OPS {PhaseWord(rival.Phase).ToUpperInvariant()} · {rival.SecondsLeft}s"
        + (rival.Effects.Count > 0 ? $" · {rival.Effects.Count} sichtbare Gegenmittel" : "");

    /// <summary>One line for the map strip while the player is inside a conflict; empty otherwise.</summary>
    public static string Strip(GameStateDto? state)
    {
        if (state?.Rival is { Spectator: false } rival) return PhaseCaption(rival);
        var revier = state?.Revier;
        // Unlike Participation, this does not require a Revier role: any territory matching the
        // focus id yields a line, and no match returns the empty string.
        var focus = revier?.Territories.FirstOrDefault(t => t.Id == revier.Focus);
        return focus == null ? "" : $"REVIER {PhaseWord(focus.Phase).ToUpperInvariant()} / {focus.Name} · {focus.SecondsLeft}s";
    }

    /// <summary>Conflict events the player can still perceive, on the node they concern.</summary>
    public static IReadOnlyList<ConflictMark> Marks(GameStateDto? state)
    {
        // Rival marks are listed before Revier marks, and a missing node list yields no marks.
        var nodes = state?.Nodes ?? [];
        var list = new List<ConflictMark>();
        foreach (var e in state?.Rival?.Effects ?? [])
        {
            var role = e.Path switch { "Serviceweg" => "service", "Wartungsweg" => "maintenance", "Datentresor" => "target", "Rechen-Host" => "grid", "Logistik-Host" => "logistics", _ => "" };
            // An effect whose path maps to no node on the Operation layer is skipped, and the
            // first matching node receives the mark.
            if (nodes.FirstOrDefault(n => n.Layer == "Operation" && n.Role == role) is not { } node) continue;
            // Only the kind "quarantäne" becomes a stack quarantine; any other kind is shown as
            // the path being isolated.
            list.Add(e.Kind == "quarantäne"
                ? new(ConflictMarkKind.StackQuarantined, node.Id, node.Ip, StatusCopy.Quarantine, "Transfer vom Datenziel gesperrt.", $"Mit Zugangsweg wiederherstellen · {e.SecondsLeft}s")
                : new(ConflictMarkKind.RoleQuarantined, node.Id, node.Ip, StatusCopy.Isolate, $"{e.Path} {e.Kind}.", $"Mit Zugang wiederherstellen · {e.SecondsLeft}s"));
        }
        // A host qualifies when any implant on it, own or foreign, is isolated and its non-empty
        // IP equals a node's IP, so hosts without an IP never produce a mark.
        foreach (var h in state?.Revier?.Hosts ?? [])
            if (h.Implants.Any(i => i.Isolated) && nodes.FirstOrDefault(n => !string.IsNullOrEmpty(h.Ip) && n.Ip == h.Ip) is { } node)
                list.Add(new(ConflictMarkKind.SecurityBreak, node.Id, node.Ip, StatusCopy.Isolate,
                    h.Role == "exposed" ? "Exponiertes Asset im Vorfall isoliert." : "NPC-Admin hat ein lautes Implantat isoliert.",
                    "Kauf-Assets bleiben. Tarnen, härten oder zurückziehen."));
        return list;
    }
}
