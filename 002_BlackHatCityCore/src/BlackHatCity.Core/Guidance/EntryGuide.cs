/*
 * Builds one entry-tutorial guide card from the shared game state and the player's view. Build
 * first checks whether the entry is finished, then reads the alpha operation and its result and
 * turns them into progress flags. It picks a single GuideStep through a fixed priority chain. That
 * step drives Review (the stages already confirmed), Face (place text) and Copy (title, body,
 * anchor), and the card is keyed by step and operation id. EntrySession calls Build for each
 * presentation, hides a card whose key was held, and latches closed once FinishedEntry holds.
 */
using System.Linq;

namespace BlackHatCity.Core;

/// <summary>Der nächste bindende Schritt, eine Zeile, ein Handgriff. Steht erst im
/// Tab und setzt sich auf die Fingerspitze; das Abkoppeln bleibt ein Griff daneben.</summary>
public static class EntryGuide
{
    public const int StripHeight = 132;

    /// <summary>Ein echtes Rig-Teil neben dem Startmainboard gilt als erster Ein-
    /// bau. Egal ob eingebaut, im Lager oder noch auf der Ablage; belegte Kauf-Nach-
    /// richten nie, sonst muesste der Griff vor jedem Kauf weichen.</summary>
    public static bool HasBoughtPart(PlayerViewDto me)
    {
        // The installed parts, then stock, then pickup are checked in order, and the first hit
        // returns true; a null Rig skips only the two rig checks.
        var from_rig = me.Rig is not null &&
                       me.Rig.Installed.Any(p => IsRealPart(p.Model));
        if (from_rig) return true;
        var from_stock = me.Rig is not null &&
                         me.Rig.Stock.Any(p => IsRealPart(p.Model));
        if (from_stock) return true;
        return me.Pickup is not null &&
               me.Pickup.Any(p => IsRealPart(p.Model));
    }

    /// <summary>Öffentliche Schlusslinie: erster abgeschlossener Auftrag UND ein
    /// bezahltes Teil. Laufender Fehlversuch oder ausgeblendete Notausgabe schliessen
    /// den Tab nie.</summary>
    public static bool FinishedEntry(PlayerViewDto me) =>
        me.JobsDone > 0 && HasBoughtPart(me);

    /// <summary>Karte aus dem gemeinsamen Zustand. Ohne Alpha, ohne eigene Person
    /// oder ohne das Welt-Kapitel gibt es keinen Rat; Aufträge starten erst mit ihm.</summary>
    public static GuideCard Build(GameStateDto state, PlayerViewDto me)
    {
        // A null state, a null Alpha or a null player yields no card, so everything below may
        // dereference state.Alpha and me.
        if (state?.Alpha is null || me is null) return null;
        // A finished entry returns null before any operation is read, which lets EntrySession tell
        // completion apart from a missing chapter.
        if (FinishedEntry(me)) return null;
        var op = state.Alpha.Operation;
        var result = state.Alpha.Result;
        // member stays null both when there is no operation and when the player is not among
        // op.Members.
        var member = op is null
            ? null
            : op.Members.FirstOrDefault(m => m.Id == me.Id);
        var investigated = op is not null && EntryInvestigated(state, op);
        var access = op is not null && HasAccess(state, op, me);
        var downloaded = member?.Downloaded == true;
        // member cannot be null here, because downloaded is only true when member?.Downloaded ==
        // true.
        var retreated = downloaded && member.Clean &&
                        string.IsNullOrEmpty(me.ConnectedTo) && !Busy(me);
        var danger = DangerNow(me);

        // Both outcomes are read even without an operation; outcomes other than these four strings
        // leave won and failed false.
        var won = result?.Outcome is "success" or "already_paid";
        var failed = result?.Outcome is "fail" or "abort";

        GuideStep step;
        // The first matching branch wins. Without an operation: won and a bought part gives Done,
        // won without a part gives FirstPart, and otherwise PickJob. With an operation that is
        // neither Lobby nor Ready, investigated, with access and in danger, the result is Danger
        // even before the download.
        if (op is null)
            step = won ? (HasBoughtPart(me)
                ? GuideStep.Done
                : GuideStep.FirstPart)
                : GuideStep.PickJob;
        else if (op.Phase == "Lobby")
            step = GuideStep.PickJob;
        else if (op.Phase == "Ready" || retreated)
            step = GuideStep.HandIn;
        else if (!investigated) step = GuideStep.Investigate;
        else if (!access) step = GuideStep.Access;
        else if (danger && !retreated) step = GuideStep.Danger;
        else if (!downloaded) step = GuideStep.Transfer;
        else step = GuideStep.Retreat;

        // Done produces no card at all, so no copy or face is built for it.
        if (step == GuideStep.Done) return null;

        // downloaded is passed as the "secured" flag and won as the "handed" flag.
        var review = Review(step, investigated, access, downloaded, retreated, won, failed);
        var face = Face(state, step);
        var (title, body, anchor) = Copy(step, state, me, op, result);
        // For example, step Access with operation id "a1" gives "Access|a1"; with no operation the
        // result's OperationId is used, and otherwise "-". Any new step or operation yields a new
        // key.
        var key = $"{step}|{op?.Id ?? result?.OperationId ?? "-"}";
        return new GuideCard(step, anchor, title, body, review, face, key);
    }

    /// <summary>Adresse und Ort für Seite 1. Vor einem Auftrag spricht Nightschool
    /// und ControlLink verweist dorthin; danach steht die gesperrte Station vor Ort.
    /// Netz, Bild und Zeichen gehören der Welt-Karte; hier steht nur die Schrift.</summary>
    public static PlaceFace Face(GameStateDto state, GuideStep step)
    {
        // First throws if either slug is missing, so the directory must contain both "nightschool"
        // and "datalink".
        var contacts = PublicDirectory.Firms;
        var nightschool = contacts.First(f => f.Slug == "nightschool");
        var controllink = contacts.First(f => f.Slug == "datalink");
        if (step == GuideStep.PickJob)
            return new PlaceFace(nightschool.Slug, nightschool.Name,
                nightschool.Sector, nightschool.Brief, controllink.Slug,
                controllink.Name, MapExploration.RegionIdentity("datalink"));

        var op = state.Alpha?.Operation;
        // Empty IPs are excluded, so an operation with an empty TargetIp or RelayIp cannot match
        // an unaddressed node.
        var target = op is null ? null : state.Nodes.FirstOrDefault(n =>
            n.Ip.Length > 0 && (n.Ip == op.TargetIp || n.Ip == op.RelayIp) &&
            n.Name.Length > 0);
        // Name and brief fall back to Nightschool separately, so a named target with an empty
        // description shows Nightschool's brief.
        var name = target?.Name.Length > 0 ? target.Name : nightschool.Name;
        var brief = target?.Description.Length > 0 ? target.Description : nightschool.Brief;
        return new PlaceFace(nightschool.Slug, name, nightschool.Sector, brief,
            null, null, null);
    }

    /// <summary>Titel, Satz und Anker. Der Griff steht immer neben dem bindenden Handgriff,
    /// nicht bei der Erklärung: die Hand führt zur Schaltfläche, der Text erzählt daneben.
    /// Die Schaltfläche selbst behält ihre Rolle (Angebot, dann Einsatz) genau dort, wo sie steht.</summary>
    private static (string title, string body, GuideAnchor anchor) Copy(
        GuideStep step, GameStateDto state, PlayerViewDto me, AlphaOperationDto op, AlphaResultDto result)
    {
        // The cue is the primary action for the focused stage node; the extra sentence is only
        // added when that action has a label.
        var cue = PlaySpace.PrimaryAction(state, me, Focus(state, me, op));
        var also = string.IsNullOrEmpty(cue.Label) ? ""
                 : $" Die Schaltfläche „{cue.Label}“ bleibt daneben.";
        // PickJob has three bodies: the lobby text, then the accepted-offer text when any offer
        // message offers "start", then the default. Danger never appends the cue sentence. Any
        // step without its own arm gets empty texts and the Board anchor.
        return step switch
        {
            GuideStep.PickJob =>
                ("Auftrag wählen", op?.Phase == "Lobby"
                    ? "Die Crew ist noch in der Bereitschaft. Mindestens zwei Zusagen, dann startet der Leiter über die vorhandene Schaltfläche."
                    : (state.Alpha?.Messages?.Any(m => m.Kind == "offer" &&
                        m.Actions.Contains("start")) == true
                        ? "Der Auftrag ist angenommen. Starte den Einsatz auf dem Board oder im Postfach; erst dann laufen Ziel und Zeitfenster."
                        : "Im Postfach liegt ein Angebot von Nightschool. Lies es, nimm es an und starte dann den Einsatz. Die Karte bleibt auch ohne Einsatz erreichbar."),
                 GuideAnchor.Board),
            GuideStep.Investigate =>
                ("Einstieg untersuchen", "Untersuche den bekannten Einstieg auf der Bühne. Weiteres wird erst sichtbar, wenn der Server es bestätigt." + also,
                 GuideAnchor.Scene),
            GuideStep.Access =>
                ("Zugang", "Öffne den Zugang am untersuchten System. Der Server prüft den Schritt." + also,
                 GuideAnchor.Action),
            GuideStep.Transfer =>
                ("Transfer", "Sichere das Fragment über die gesetzte Route. Menge und Engpass stehen am Balken." + also,
                 GuideAnchor.Action),
            GuideStep.Danger =>
                ("Gefahr", "VERDACHT und ORTUNG stehen an der Leiste. Der Text gilt auch ohne Ton und ohne Bewegung.",
                 GuideAnchor.Trace),
            GuideStep.Retreat =>
                ("Rückzug", "Lösche die Logs am aktuellen System und trenne die Verbindung. Danach kann die Abgabe geprüft werden." + also,
                 GuideAnchor.Action),
            GuideStep.HandIn =>
                ("Abgabe", op?.Phase == "Ready"
                    ? "Schick den Beleg als Antwort an den Auftraggeber: hier über die Schaltfläche oder im Postfach mit Anhang. Der Server prüft die Datei, dann folgt die Zahlung." + also
                    : "Die Abgabe wartet, bis die Spur kalt und die Verbindung getrennt ist." + also,
                 GuideAnchor.Action),
            GuideStep.FirstPart =>
                ("Erstes Teil", result?.Next is { } next
                    ? $"{next.Title}. {next.Detail}"
                    : "Im Rig das nächste bezahlbare Teil kaufen und einbauen. Es kommt kein zusätzlicher Fund dazu.",
                 GuideAnchor.Rig),
            _ => ("", "", GuideAnchor.Board),
        };
    }

    /// <summary>
    /// A stage is listed only when its flag is set and it is not the current step. For example, at
    /// Transfer with investigated and access true, the result is "Schon bestätigt: Auftrag ·
    /// Einstieg · Zugang.".
    /// </summary>
    private static string Review(GuideStep step, bool investigated, bool access,
        bool secured, bool retreated, bool handed, bool failed)
    {
        var done = new System.Collections.Generic.List<string>();
        if (step != GuideStep.PickJob) done.Add("Auftrag");
        if (investigated && step != GuideStep.Investigate) done.Add("Einstieg");
        if (access && step != GuideStep.Access) done.Add("Zugang");
        if (secured && step != GuideStep.Transfer) done.Add("Transfer");
        if (retreated && step != GuideStep.Retreat) done.Add("Rückzug");
        if (handed && step != GuideStep.HandIn) done.Add("Abgabe");
        var review = done.Count == 0 ? ""
            : "Schon bestätigt: " + string.Join(" · ", done) + ".";
        // A failed or aborted run on PickJob replaces the whole list with the retry text.
        if (failed && step == GuideStep.PickJob)
            review = "Der letzte Lauf ist beendet. Das Angebot liegt wieder im Postfach.";
        return review;
    }

    /// <summary>
    /// Comparison ignores case, so "CPU-3" also counts as a starter model.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> StarterModels =
        new(System.StringComparer.OrdinalIgnoreCase) { "cpu-3", "ram-6", "disk-128", "net-6" };
    /// <summary>
    /// A null or empty model never counts as a bought part.
    /// </summary>
    internal static bool IsRealPart(string model) =>
        !string.IsNullOrEmpty(model) && !StarterModels.Contains(model);

    /// <summary>
    /// Prefers the stage target whose IP equals the operation's TargetIp, then the first stage
    /// target, and returns null when there are none.
    /// </summary>
    static NodeDto Focus(GameStateDto state, PlayerViewDto me, AlphaOperationDto op)
    {
        var scans = PlaySpace.StageTargets(state, me);
        if (op?.TargetIp.Length > 0)
            return scans.FirstOrDefault(n => n.Ip == op.TargetIp) ?? scans.FirstOrDefault();
        return scans.FirstOrDefault();
    }

    static bool EntryInvestigated(GameStateDto state, AlphaOperationDto op)
    {
        // A null node list is treated as empty.
        var nodes = state.Nodes ?? System.Array.Empty<NodeDto>();
        var exact = nodes.FirstOrDefault(n => n.Ip.Length > 0 && n.Ip == op.TargetIp);
        // The ordering comparisons rely on KnowledgeLevel's numeric order. An exact target must
        // reach Examined; any Operation-layer scan node only needs Located.
        if (exact is not null && Level(exact) >= KnowledgeLevel.Examined) return true;
        return nodes.Any(n =>
            n.Layer == "Operation" && n.Source.Contains("scan", System.StringComparison.OrdinalIgnoreCase) &&
            Level(n) >= KnowledgeLevel.Located);
    }
    static bool HasAccess(GameStateDto state, AlphaOperationDto op, PlayerViewDto me)
    {
        // Access counts if the player's own member entry has it, or if any Operation-layer node is
        // marked Access, whoever opened it.
        if (op.Members.FirstOrDefault(m => m.Id == me.Id)?.HasAccess == true) return true;
        return (state.Nodes ?? System.Array.Empty<NodeDto>()).Any(n =>
            n.Layer == "Operation" && n.Access);
    }
    /// <summary>
    /// Any running Download, Decrypt or Upload process blocks the retreat from counting as done.
    /// </summary>
    static bool Busy(PlayerViewDto me) => me.Processes.Any(p =>
        p.Kind is "Download" or "Decrypt" or "Upload");
    static bool DangerNow(PlayerViewDto me)
    {
        var trace = OperationFx.TraceOf(me);
        // Any one of the trace flags, a Trace value of 1 or more, or being jailed is enough for
        // danger.
        return trace.Suspicion || trace.Locating || trace.Progressing || me.Trace >= 1 || me.Jailed;
    }
    static KnowledgeLevel Level(NodeDto node)
    {
        // TryParse also accepts numeric text, so IsDefined is what rejects an undefined value such
        // as "99".
        if (System.Enum.TryParse<KnowledgeLevel>(node.Knowledge, out var parsed) &&
            System.Enum.IsDefined(parsed)) return parsed;
        // Fallbacks in order: Access gives Accessible, Discovered gives Examined, any IP gives
        // Located, and otherwise Hint. For example, Knowledge "" with Discovered true gives
        // Examined.
        if (node.Access) return KnowledgeLevel.Accessible;
        if (node.Discovered) return KnowledgeLevel.Examined;
        return node.Ip.Length > 0 ? KnowledgeLevel.Located : KnowledgeLevel.Hint;
    }
}

/// <summary>Kleine Sitzung einer Modulplatte: geschlossener Tab und gehaltener Key.
/// Keine Persistenz; wer den Server neu startet, sieht den Tab erneut.</summary>
public sealed class EntrySession
{
    /// <summary>
    /// Once set, the flag is never cleared by anything in this class, so the session stays closed.
    /// </summary>
    bool _closed;
    public bool Closed => _closed;
    public void Close() => _closed = true;

    /// <summary>
    /// An empty held key means nothing is suppressed.
    /// </summary>
    string _held = "";
    public void Hold(string key) => _held = key;
    /// <summary>
    /// Clearing the held key lets the held card appear again.
    /// </summary>
    public void Repeat() => _held = "";
    public GuideCard Present(GameStateDto state, PlayerViewDto me)
    {
        if (_closed) return null;
        var card = EntryGuide.Build(state, me);
        if (card is null)
        {
            // Abschluss gilt erst, wenn Welt-Kapitel und Einbau stehen.
            if (me is not null && state?.Alpha is not null && EntryGuide.FinishedEntry(me))
                _closed = true;
            return null;
        }
        // Only the exact held card is hidden; the next step or operation changes the key and shows
        // again.
        if (_held.Length > 0 && _held == card.Key) return null;
        return card;
    }
}
