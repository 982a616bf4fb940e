/*
 * Works out a fixed height budget for a compact layout and groups the app labels for the launcher
 * and the menu. It also decides which apps a player has unlocked so far, and builds the list of
 * stage nodes along with the single next-step cue. StageTargets builds the candidate node list
 * from the game state, and DefaultStageIp picks a preselected IP from that list. PrimaryAction
 * then turns the state, player and selected node into a PlayCue through the Cue helper. RivalMatch
 * is shared by all three to detect an active PvP match, and every member is static with no mutable
 * state beyond the readonly arrays.
 */
using System.Linq;

namespace BlackHatCity.Core;

public static class PlaySpace
{
    public const int CompactHeader = 56;
    public const int CompactActions = 48;
    public const int CompactMeters = 110;
    public const int CompactStatus = 24;
    public const int CompactSceneMin720 = 240;

    /// <summary>
    /// With the current constants this is 56 + 48 + 110 + 24 = 238.
    /// </summary>
    public static int LiveChromeHeight => CompactHeader + CompactActions + CompactMeters + CompactStatus;

    public static int ContentHeight720 => 624;

    /// <summary>
    /// 238 + 240 = 478, which is at most 624, so this returns true. Raising the constants so that
    /// the sum passes 624 makes it false.
    /// </summary>
    public static bool FitsCompact720() => LiveChromeHeight + CompactSceneMin720 <= ContentHeight720;

    /// <summary>
    /// The order of the groups matters: the first group becomes PrimaryApps, and the flattened
    /// order here is the start of LauncherApps.
    /// </summary>
    public static readonly (string Group, string[] Apps)[] LauncherGroups =
    {
        ("Spiel", new[] { "Einsatz", "Netzkarte", "Rig" }),
        ("Rechner", new[] { "Mail", "Dateien", "Terminal", "Browser" }),
        ("Crew", new[] { "Crew", "Bank" })
    };

    public static readonly (string Group, string[] Apps)[] MenuGroups =
    {
        ("Besitz", new[] { "Rack", "Markt", "Lizenzen", "Sammlung" }),
        ("Konflikt", new[] { "PvP", "Revier", "Risiko" }),
        ("Welt", new[] { "Kontakte", "Notepad", "Jobs", "Stadt", "Gebäude", "Netzwerk", "Fraktionen", "Mods" })
    };

    /// <summary>
    /// This holds the same array instance as the first launcher group's Apps, not a copy.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> PrimaryApps = LauncherGroups[0].Apps;

    /// <summary>
    /// Flattens the menu groups in declaration order, giving 4 + 3 + 8 = 15 labels.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> MenuApps =
        MenuGroups.SelectMany(group => group.Apps).ToArray();

    /// <summary>
    /// Static readonly fields initialise in textual order, so MenuApps must stay declared above
    /// this line or the Concat would receive null. The result has the 9 launcher labels followed by
    /// the 15 menu labels.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> LauncherApps =
        LauncherGroups.SelectMany(group => group.Apps).Concat(MenuApps).ToArray();

    /// <summary>
    /// Builds the list in a fixed order and always starts with Einsatz; a null player gets only
    /// that. Example: JobsDone = 1 with no operation and no mail yields Einsatz, Netzkarte,
    /// Dateien, Terminal, Rig. JobsDone = 0 with a running operation yields Einsatz, Mail,
    /// Netzkarte, Dateien, Terminal.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> RevealedApps(PlayerViewDto me, GameStateDto? state)
    {
        var revealed = new System.Collections.Generic.List<string> { "Einsatz" };
        if (me is null)
            return revealed;
        var op = state?.Alpha?.Operation;
        // Counts as mail only when the message list exists and holds at least one entry; null or
        // empty both give false.
        var hasMail = state?.Alpha?.Messages is { Count: > 0 };
        // Either a running operation or at least one finished job opens the network tools.
        var offNet = op is not null || me.JobsDone >= 1;
        if (hasMail || op is not null)
            TryAdd("Mail");
        if (offNet)
        {
            TryAdd("Netzkarte");
            TryAdd("Dateien");
            TryAdd("Terminal");
        }
        if (me.JobsDone >= 1)
            TryAdd("Rig");
        if (me.JobsDone >= 2)
        {
            TryAdd("Browser");
            TryAdd("Crew");
            TryAdd("Bank");
        }
        return revealed;

        // Skips labels absent from LauncherApps and labels already present, so repeated calls
        // never create duplicates.
        void TryAdd(string label)
        {
            if (LauncherApps.Contains(label) && !revealed.Contains(label))
                revealed.Add(label);
        }
    }

    /// <summary>
    /// Uses the same threshold of two jobs that reveals Browser, Crew and Bank; a null player
    /// counts as zero jobs and gets false.
    /// </summary>
    public static bool MenuRevealed(PlayerViewDto? me) => (me?.JobsDone ?? 0) >= 2;

    /// <summary>
    /// All five labels come from the Welt menu group; LegacyOnlineHint has a dedicated text for
    /// each and a generic fallback for anything else.
    /// </summary>
    public static bool IsLegacyOnlinePath(string app) =>
        app is "Jobs" or "Stadt" or "Gebäude" or "Netzwerk" or "Fraktionen";

    public static string LegacyOnlineHint(string app) => app switch
    {
        "Jobs" => "Aufträge kommen als Angebot ins Postfach (Mail) und liegen auf dem Einsatzboard und der Netzkarte. Ausschreibungen sind in dieser Alpha gesperrt.",
        "Stadt" => "Die Stadtkarte ist ein älterer Weltpfad. Orientierung und Firmenkontakte liegen in der Netzkarte.",
        "Gebäude" => "Gebäudeeinbrüche sind in dieser Alpha gesperrt. Einsätze laufen über Nightschool-Aufträge.",
        "Netzwerk" => "Uplink-Verzeichnis der Legacy-Welt. Die spielbare Netzkarte öffnet du über Netzkarte.",
        "Fraktionen" => "Fraktionsrufe der Kampagne. In der Alpha zählt persönlicher Fortschritt im Fenster Rig.",
        _ => "Dieser Pfad ist in der Online-Alpha nachrangig."
    };

    /// <summary>
    /// Returns an empty array when state or player is null. Otherwise it chooses one of three
    /// filters, checked in order: running operation, active rival match, or free play. Each result
    /// is deduplicated by IP, keeping the first node seen, and sorted so the order is
    /// deterministic.
    /// </summary>
    public static NodeDto[] StageTargets(GameStateDto? state, PlayerViewDto me)
    {
        if (state is null || me is null)
            return System.Array.Empty<NodeDto>();
        var nodes = state.Nodes ?? System.Array.Empty<NodeDto>();
        // Nodes with an empty IP are never staged in any mode.
        var known = nodes.Where(n => n.Ip.Length > 0);
        var op = state.Alpha?.Operation;
        var match = RivalMatch(state, me);
        if (op is not null)
        {
            var linked = known.Where(n => n.Layer == "Operation" || n.Ip == me.ConnectedTo);
            // While the operation has no target IP, only the relay and the current connection are
            // offered. The current connection sorts first, then the rest sort by ordinal name.
            if (string.IsNullOrEmpty(op.TargetIp))
                return linked.Where(n => n.Ip == op.RelayIp || n.Ip == me.ConnectedTo)
                    .DistinctBy(n => n.Ip).OrderBy(n => n.Ip == me.ConnectedTo ? 0 : 1)
                    .ThenBy(n => n.Name, System.StringComparer.Ordinal).ToArray();
            // Rank: connected 0, target 1, relay 2, any other operation node 3. The first matching
            // test wins, so a node that is both connected and relay ranks 0.
            return linked.DistinctBy(n => n.Ip)
                .OrderBy(n => n.Ip == me.ConnectedTo ? 0 : n.Ip == op.TargetIp ? 1 : n.Ip == op.RelayIp ? 2 : 3)
                .ThenBy(n => n.Name, System.StringComparer.Ordinal).ToArray();
        }
        // In a rival match, the match's TargetId is compared directly against node IPs, alongside
        // the current connection and operation-layer nodes.
        if (match is not null)
            return known.Where(n => n.Ip == match.TargetId || n.Ip == me.ConnectedTo || n.Layer == "Operation")
                .DistinctBy(n => n.Ip).OrderBy(n => n.Name, System.StringComparer.Ordinal).ToArray();
        // In free play a node qualifies if it is discovered, listed in the directory, currently
        // connected, or the target of any active job.
        return known.Where(n => n.Discovered || n.InDirectory || n.Ip == me.ConnectedTo
                || me.ActiveJobs.Any(j => j.TargetIp == n.Ip))
            .DistinctBy(n => n.Ip).OrderBy(n => n.Name, System.StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Only returns a candidate that is actually in targets, trying in order: relay (while no
    /// target IP), current connection, operation target, rival target, first active job's target,
    /// then the first entry. Example: with no target IP and the relay listed, the relay wins even
    /// while connected elsewhere. An empty targets array with nothing matching returns null.
    /// </summary>
    public static string? DefaultStageIp(GameStateDto? state, PlayerViewDto me, NodeDto[] targets)
    {
        if (state is null || me is null)
            return targets.FirstOrDefault()?.Ip;
        var op = state.Alpha?.Operation;
        var match = RivalMatch(state, me);
        if (op is not null && string.IsNullOrEmpty(op.TargetIp) && targets.Any(n => n.Ip == op.RelayIp))
            return op.RelayIp;
        var link = me.ConnectedTo;
        if (link is { Length: > 0 } && targets.Any(n => n.Ip == link))
            return link;
        if (op is not null && op.TargetIp is { Length: > 0 } && targets.Any(n => n.Ip == op.TargetIp))
            return op.TargetIp;
        if (match?.TargetId is { Length: > 0 } pvpLink && targets.Any(n => n.Ip == pvpLink))
            return pvpLink;
        var jobIp = me.ActiveJobs.FirstOrDefault()?.TargetIp;
        if (!string.IsNullOrEmpty(jobIp) && targets.Any(n => n.Ip == jobIp))
            return jobIp;
        return targets.FirstOrDefault()?.Ip;
    }

    public static PvpDto? RivalMatch(GameStateDto state, PlayerViewDto me)
    {
        var pvp = state.Pvp;
        // A crew whose MemberIds is null never matches, because the comparison is against true.
        return pvp is not null && pvp.Status == "Active"
            && pvp.Crews.Any(c => c.MemberIds?.Contains(me.Id) == true)
            ? pvp
            : null;
    }

    /// <summary>
    /// A cascade where the first matching rule returns, so the order of the checks is the priority
    /// order. Jail outranks everything, then missing uplink, then the operation phases, running
    /// downloads, rig purchase, mailbox offers, connection and the selected target, before the
    /// generic fallback.
    /// </summary>
    public static PlayCue PrimaryAction(GameStateDto state, PlayerViewDto me, NodeDto? target)
    {
        var op = state.Alpha?.Operation;
        if (me.Jailed)
            return Cue("Postfach öffnen", null, "Mail", false,
                "Der Mentor meldet sich im Postfach.", "RÜCKZUG");
        if (!me.Uplink)
            return Cue("Ins Netz gehen", "uplink", null, false, "Uplink herstellen, dann scannen.", "BEREIT");
        if (op is not null && op.Phase == "Lobby")
        {
            // Only the owner may launch, and only with at least two members; everyone else gets a
            // disabled standby cue.
            if (op.OwnerId == me.Id && op.Members.Count >= 2)
                return Cue("Crew-Einsatz starten", "op launch", null, false,
                    "Mindestens zwei Zusagen. Danach beginnt das Zeitfenster.", "EINSATZ");
            return Cue("Bereitschaft", null, null, true,
                "Die Crew tritt bei. Mindestens zwei Zusagen sind erforderlich.", "BEREIT");
        }
        if (op is not null && op.Phase == "Ready")
        {
            var file = op.Members.FirstOrDefault(m => m.Id == me.Id)?.File;
            // When this member's entry carries a file, the file name is appended to the deliver
            // command and mentioned in the hint.
            return Cue($"Beleg senden / +{op.Reward} CR",
                file is { Length: > 0 } ? "op deliver " + file : "op deliver",
                null, false,
                file is { Length: > 0 }
                    ? "Antwort an den Auftraggeber mit " + file + " als Anhang. Erst die geprüfte Abgabe zahlt aus."
                    : "Erst die Abgabe zahlt aus.", "EINSATZ");
        }
        if (op is not null)
        {
            // First throws InvalidOperationException when the player is not among the operation's
            // members, so callers must only pass members here.
            var own = op.Members.First(m => m.Id == me.Id);
            var tracked = me.Hunt?.CurrentNode;
            // After the download the retreat runs in three steps: cut the tracer at its node, wipe
            // logs, then disconnect. Each step's condition excludes the earlier ones once they are
            // done.
            if (own.Downloaded && tracked is { Length: > 0 } && tracked != me.ConnectedTo)
                return Cue("Tracer abschneiden / " + tracked, "connect " + tracked, null, false,
                    "Am Knoten der Rückverfolgung verbinden und Logs löschen.", "RÜCKZUG");
            if (own.Downloaded && me.ConnectedTo is not null && !own.Clean)
                return Cue("Logs löschen", "wipe", null, me.ConnectedTo is null,
                    "Spur am aktuellen System kalt machen, dann trennen.", "RÜCKZUG");
            if (own.Downloaded && own.Clean && me.ConnectedTo is not null)
                return Cue("Verbindung trennen", "disconnect", null, false,
                    "Rückzug. Danach auf die Crew warten oder abgeben.", "RÜCKZUG");
            // With no target IP, the entry is the selected node's IP or else the relay. The cue is
            // disabled only when both are empty, for example when no node is selected and the
            // relay IP is empty.
            if (string.IsNullOrEmpty(op.TargetIp))
            {
                var entry = target?.Ip is { Length: > 0 } selected ? selected : op.RelayIp;
                if (target is null || !target.Discovered)
                    return Cue("Einstieg scannen", "scan " + entry,
                        null, string.IsNullOrEmpty(entry),
                        "Nur der bekannte Einstieg ist sichtbar. Das Ziel bleibt verborgen, bis du es lokalisiert hast.",
                        "AUFKLÄRUNG");
                return Cue("Netzkarte erkunden", null, "Netzkarte", false,
                    "Nachbarn auf der Karte untersuchen. Die Bühne zeigt nur, was du schon kennst.", "AUFKLÄRUNG");
            }
            // Without a selected node, falls back to the operation's target as found in the staged
            // list; it stays null if that node is not staged.
            var ziel = target ?? StageTargets(state, me).FirstOrDefault(n => n.Ip == op.TargetIp);
            if (ziel is not null && me.ConnectedTo != ziel.Ip)
            {
                if (!ziel.Discovered)
                    return Cue("Ziel scannen", "scan " + ziel.Ip,
                        null, false, "Dienste und Nachbarn am ausgewählten System.", "AUFKLÄRUNG");
                // Only the first vulnerable port is used. Nodes that already grant access or are
                // compromised go straight to Connect.
                var port = ziel.Ports.FirstOrDefault(p => p.Vulnerable);
                if (port is not null && !ziel.Access && !ziel.Compromised)
                    return Cue("Zugang öffnen", $"exploit {ziel.Ip} {port.Number}",
                        null, false, "Nutzt den bekannten verwundbaren Port. Die Autorität prüft Zugang und Ressourcen.", "ZUGANG");
                return Cue("Verbinden", "connect " + ziel.Ip,
                    null, false, "Route muss stehen. Danach Dateien sichern.", "VERBUNDEN");
            }
            // These family-specific steps apply only while connected to the target, while
            // ShowOwnFragment allows it and before this member has downloaded.
            if (me.ConnectedTo == op.TargetIp && op.Family == "einschleusen"
                && AlphaSupportUi.ShowOwnFragment(own) && !own.Downloaded)
            {
                if (me.Processes.Any(p => p.Kind == "Upload"))
                    return Cue("Ablage läuft", null, null, true,
                        "Die bereitgestellte Datei wird abgelegt. Route und Rückverfolgung beobachten.", "TRANSFER AKTIV");
                return Cue("Datei ablegen", "upload " + own.File, null, false,
                    "Legt die bereitgestellte Datei am Zielsystem ab. Der Server prüft Zugang und Datei.", "TRANSFER AKTIV");
            }
            if (me.ConnectedTo == op.TargetIp && op.Family == "manipulieren"
                && AlphaSupportUi.ShowOwnFragment(own) && !own.Downloaded)
                return Cue("Datensatz ändern", "set mietkonto.dat saldo 0", null, false,
                    "Öffne den Datensatz (open mietkonto.dat) und setze nur das Feld saldo auf 0.", "ZUGANG");
            if (op.Family == "ermitteln" && !own.Downloaded && me.ConnectedTo is { Length: > 0 } where)
            {
                // At the target the proof file is freigaben.log; anywhere else while connected it
                // is protokoll.txt.
                var proof = where == op.TargetIp ? "freigaben.log" : "protokoll.txt";
                return Cue(proof + " lesen", "open " + proof, null, false,
                    "Lies beide Belege (open …), verbinde Freigabe und Name und reiche die Antwort im Terminal ein: op answer [Name].",
                    "AUFKLÄRUNG");
            }
            // Checked in order: a running transfer disables the cue, an encrypted fragment needs
            // cracking, and otherwise the download starts. Encryption is read from the selected
            // node's files, so a null target counts as unencrypted.
            if (me.ConnectedTo == op.TargetIp && AlphaSupportUi.ShowOwnFragment(own) && !own.Downloaded)
            {
                var encrypted = target?.Files.Any(f => f.Name == own.File && f.Encrypted) == true;
                var busy = me.Processes.Any(p => p.Kind is "Download" or "Decrypt");
                if (busy)
                    return Cue("Transfer läuft", null, null, true,
                        "Route und Rückverfolgung beobachten. Trennen bricht den Transfer ab.", "TRANSFER AKTIV");
                if (encrypted)
                    return Cue("Fragment entschlüsseln", "crack " + own.File,
                        null, false, "Erst entschlüsseln, dann sichern.", "ZUGANG");
                return Cue("Fragment sichern", "download " + own.File,
                    null, false, "Transfer startet über die gesetzte Route.", "TRANSFER AKTIV");
            }
        }
        // Reached only when no operation rule returned, so a running download still blocks the
        // later suggestions.
        if (me.Processes.Any(p => p.Kind == "Download"))
            return Cue("Transfer läuft", null, null, true,
                "Route und Rückverfolgung beobachten. Trennen bricht den Transfer ab.", "TRANSFER AKTIV");
        // Suggests the rig only between operations, while disconnected, after a result exists,
        // with at least one job done and no part bought yet.
        bool legacyRigDue = op is null && me.ConnectedTo is null && state.Alpha?.Result is not null
            && me.JobsDone >= 1 && !EntryGuide.HasBoughtPart(me);
        if (legacyRigDue)
            return Cue("Zum Rig", null, "Rig", false,
                "Kauf dein erstes Teil im Rig — der spürbare Ausbau nach dem ersten Honorar.", "ANGEBOT");
        // An accepted offer ready to start outranks an offer still waiting for acceptance.
        if (op is null && me.ConnectedTo is null && state.Alpha?.Messages is { } box)
        {
            var ready = box.FirstOrDefault(m => m.Kind == "offer" && m.Actions.Contains("start"));
            var contract = ready?.ContractId;
            if (contract is not null)
                return Cue("Einsatz starten", "op start " + contract, null, false,
                    ready!.ContractTitle + " ist angenommen. Der Start instanziert das Ziel und öffnet das Zeitfenster.",
                    "EINSATZ");
            var offer = box.FirstOrDefault(m => m.Kind == "offer" && m.Actions.Contains("accept"));
            if (offer is not null)
                return Cue("Angebot lesen", null, "Mail", false,
                    offer.From + " bietet " + offer.ContractTitle + " an. Lesen, annehmen, dann starten.", "ANGEBOT");
        }
        if (me.ConnectedTo is not null)
            return Cue("Dateien öffnen", null, "Dateien", false, "Ziel sichern und vor dem Rückzug die Logs prüfen.",
                "VERBUNDEN");
        if (target is not null)
        {
            if (!target.Discovered)
                return Cue("Scannen", "scan " + target.Ip,
                    null, false, "Das ausgewählte System untersuchen.", "AUFKLÄRUNG");
            var port = target.Ports.FirstOrDefault(p => p.Vulnerable);
            if (port is not null && !target.Access && !target.Compromised)
                return Cue("Zugang öffnen", $"exploit {target.Ip} {port.Number}",
                    null, false, "Nutzt den bekannten verwundbaren Port.", "ZUGANG");
            return Cue("Verbinden", "connect " + target.Ip, null, false, "Mit dem ausgewählten System verbinden.",
                "VERBUNDEN");
        }
        // Repeats the mailbox lookup for the case where an operation exists, since the earlier
        // pass requires the operation to be null; only reached with no connection and no selected
        // node.
        var boxM = state.Alpha?.Messages;
        if (boxM is not null)
        {
            var ready = boxM.FirstOrDefault(m => m.Kind == "offer" && m.Actions.Contains("start"));
            var contract = ready?.ContractId;
            if (contract is not null)
                return Cue("Einsatz starten", "op start " + contract, null, false,
                    ready!.ContractTitle + " ist angenommen. Der Start instanziert das Ziel und öffnet das Zeitfenster.",
                    "EINSATZ");
            var offer = boxM.FirstOrDefault(m => m.Kind == "offer" && m.Actions.Contains("accept"));
            if (offer is not null)
                return Cue("Angebot lesen", null, "Mail", false,
                    offer.From + " bietet " + offer.ContractTitle + " an. Lesen, annehmen, dann starten.", "ANGEBOT");
        }
        // Fallback when nothing else applies: points to the Einsatz board.
        return Cue("Auftrag wählen", null, "Einsatz", false, "Im Auftragsboard oder auf der öffentlichen Karte annehmen.",
            "BEREIT");
    }

    /// <summary>
    /// Takes the first locked feature in list order; it returns an empty string when Unlocks is
    /// null or everything is unlocked.
    /// </summary>
    public static string NextUnlockLine(PlayerViewDto me)
    {
        var lock_ = me.Unlocks?.Features.FirstOrDefault(f => !f.Unlocked);
        return lock_ is null ? "" : lock_.Title + " · " + lock_.NextAction;
    }

    public static string FeedbackLabel(CommandFeedbackKind kind) => kind switch
    {
        CommandFeedbackKind.Pending => "AUSSTEHEND",
        CommandFeedbackKind.Confirmed => "BESTÄTIGT",
        CommandFeedbackKind.Rejected => "ABGELEHNT",
        _ => ""
    };

    /// <summary>
    /// Returns six-digit hex colour strings without a leading '#'; unknown kinds get the default
    /// value.
    /// </summary>
    public static string FeedbackColor(CommandFeedbackKind kind) => kind switch
    {
        CommandFeedbackKind.Pending => "e6a23c",
        CommandFeedbackKind.Confirmed => "a3e9c4",
        CommandFeedbackKind.Rejected => "e4455f",
        _ => "8aa0b3"
    };

    /// <summary>
    /// Keeps the PlayCue constructor's argument order in one place: label, command, app to open,
    /// disabled flag, hint, status tag.
    /// </summary>
    static PlayCue Cue(string label, string? command, string? openApp, bool disabled, string hint, string status)
        => new(label, command, openApp, disabled, hint, status);
}
