/*
 * Turns a player snapshot, the game state and the selected target into the strings and records
 * that make up the operation stage. Build is the entry point: it combines the target class from
 * KindOf, the transfer from TransferOf, an interrupt, the hops from Hops, the trace from TraceOf
 * and the action from ActionOf into one StageView. With a StageMemory, Build runs Observe before
 * ShouldAnimate, because ShouldAnimate reads the live ids that Observe has just refreshed. The
 * caption helpers further down format parts of a StageView or TransferView as single display
 * lines.
 */
namespace BlackHatCity.Core;

/// <summary>Vier Zielgattungen im Betriebsraum (EFX-03, D-03).</summary>
public static class OperationFx
{
    /// <summary>
    /// Checks run in a fixed order and the first match wins. A null node gives Unknown, and a
    /// "Proxy" that holds files is still a Gateway.
    /// </summary>
    public static StageKind KindOf(NodeDto? node)
    {
        if (node is null) return StageKind.Unknown;
        if (node.Kind is "Workstation" or "Console") return StageKind.Workstation;
        if (node.Kind is "Proxy" or "Router" || node.OpenRelay) return StageKind.Gateway;
        // Joining name, role and id lets "archiv" match in any of them.
        var seen = $"{node.Name} {node.Role} {node.Id}";
        // The archive check comes before the file-server check, so a node of kind "Server" named
        // "Archiv-01" counts as Archive.
        if (node.Id.EndsWith(":archive", StringComparison.OrdinalIgnoreCase) ||
            seen.Contains("archiv", StringComparison.OrdinalIgnoreCase)) return StageKind.Archive;
        // Any remaining node that holds at least one file is a file server, whatever its kind.
        if (node.Kind is "Server" or "Database" or "Vault" || node.Files.Count > 0) return StageKind.FileServer;
        return StageKind.Unknown;
    }

    /// <summary>
    /// Unknown and any unlisted value both show "KEIN ZIEL".
    /// </summary>
    public static string KindLabel(StageKind kind) => kind switch
    {
        StageKind.Workstation => "ARBEITSPLATZ",
        StageKind.Gateway => "GATEWAY",
        StageKind.Archive => "ARCHIVSERVER",
        StageKind.FileServer => "DATEISERVER",
        _ => "KEIN ZIEL"
    };

    /// <summary>
    /// Interrupts win over everything else, then a live transfer (decryption before any other
    /// kind), then the state of the target. With no target and nothing running, the result is
    /// "VERBINDUNG / BEREIT".
    /// </summary>
    public static string SimState(PlayerViewDto me, NodeDto? target, TransferView? transfer, StageInterrupt interrupt)
    {
        if (interrupt == StageInterrupt.Isolated) return "ZIEL ISOLIERT";
        if (interrupt == StageInterrupt.LinkLost) return "VERBINDUNG VERLOREN";
        if (interrupt == StageInterrupt.RouteBroken) return "ROUTE UNTERBROCHEN";
        if (interrupt == StageInterrupt.ProcessStopped) return "PROZESS GESTOPPT";
        if (transfer is { Live: true, Kind: "Decrypt" }) return "ENTSCHLÜSSELUNG";
        if (transfer is { Live: true }) return "TRANSFER AKTIV";
        // A connection counts only when it goes to the target's own IP; a connection to some other
        // node falls through to the target checks.
        if (!string.IsNullOrEmpty(me.ConnectedTo) && target is not null &&
            me.ConnectedTo == target.Ip) return "VERBINDUNG / STEHT";
        if (target is not null && (target.Access || target.Compromised)) return "ZUGANG";
        if (target is not null && target.Discovered) return "AUFKLÄRUNG";
        // A target that has not been discovered but has an IP still shows reconnaissance.
        if (!string.IsNullOrEmpty(target?.Ip)) return "AUFKLÄRUNG";
        return "VERBINDUNG / BEREIT";
    }

    /// <summary>Sichtbare Hops von LOCAL über die Route bis zum Ziel — keine Geister-Hops (D-01).</summary>
    public static IReadOnlyList<StageHop> Hops(GameStateDto? state, PlayerViewDto me, NodeDto? target)
    {
        // A null state acts as an empty node list, so route hops then fall back to the raw IP and
        // kind "Proxy".
        var nodes = state?.Nodes ?? Array.Empty<NodeDto>();
        NodeDto? Find(string ip) => nodes.FirstOrDefault(n => n.Ip == ip);
        // LOCAL is the active hop only when the player has neither a connection nor a route.
        var list = new List<StageHop>
        {
            new("LOCAL", "EIGENES RIG", "Home", me.ConnectedTo is null && me.Route.Count == 0, TracerAt(me, "LOCAL"))
        };
        // Each route IP becomes one hop in route order. A hop is active when it is the current
        // connection.
        foreach (var ip in me.Route)
        {
            var node = Find(ip);
            list.Add(new StageHop(ip, node?.Name is { Length: > 0 } ? node.Name : ip, node?.Kind ?? "Proxy",
                me.ConnectedTo == ip, TracerAt(me, ip)));
        }
        // The end point prefers the live connection over the target. It is added only when no
        // earlier hop has that IP, so a connection to the last route IP adds no extra hop.
        var endIp = me.ConnectedTo ?? target?.Ip;
        if (!string.IsNullOrEmpty(endIp) && list.All(h => h.Ip != endIp))
        {
            // A node missing from the state falls back to the target object itself, and the kind
            // defaults to "Server".
            var last = Find(endIp) ?? target;
            list.Add(new StageHop(endIp, last?.Name is { Length: > 0 } ? last.Name : endIp, last?.Kind ?? "Server",
                me.ConnectedTo == endIp, TracerAt(me, endIp)));
        }
        return list;
    }

    public static TransferView? TransferOf(PlayerViewDto me, NodeDto? target, GameStateDto? state)
    {
        // Only the first download, upload or decrypt process is shown, and other process kinds are
        // ignored.
        var process = me.Processes.FirstOrDefault(p => p.Kind is "Download" or "Upload" or "Decrypt");
        if (process is null) return null;
        // The remote IP falls back from the process's own node, to the connection, to the target.
        // An empty result shows "KEIN ZIEL" as the name.
        var remoteIp = process.NodeIp ?? me.ConnectedTo ?? target?.Ip ?? "";
        var remote = (state?.Nodes ?? Array.Empty<NodeDto>()).FirstOrDefault(n => n.Ip == remoteIp);
        var remoteName = remote?.Name is { Length: > 0 } ? remote.Name : (remoteIp.Length > 0 ? remoteIp : "KEIN ZIEL");
        // Download and decrypt count as outgoing. Only upload reverses the direction.
        var outgoing = process.Kind != "Upload";
        var loaded = process.Kind is "Download" or "Upload" or "Decrypt"
                     && string.Equals(me.ConnectedTo, remoteIp, StringComparison.Ordinal);
        // A transfer is live only below 100 % and only while connected to exactly that remote IP.
        // A download at 40 % after disconnecting is not live.
        var live = process.Progress < 100 && loaded;
        // For download and decrypt, the remote name is passed first and the own rig second; an
        // upload swaps them.
        var localName = outgoing ? remoteName : "EIGENES RIG";
        var remoteLabel = outgoing ? "EIGENES RIG" : remoteName;
        return new TransferView(process.Id, process.Kind, localName, remoteLabel,
            process.FileName ?? process.Label, process.DoneMb, process.TotalMb, process.Progress,
            process.EtaTicks, process.RateMb, Bottleneck(process, me), outgoing ? "SICHERUNG" : "ABGABE", live);
    }

    /// <summary>EFX-07: Engpass direkt am Transfer — Leitung, CPU oder RAM.</summary>
    public static string Bottleneck(ProcessDto process, PlayerViewDto me)
    {
        // A hosted process reports the rack before any line or load check.
        if (!string.IsNullOrEmpty(process.HostedOn)) return "ENGPASS / RACK";
        if (process.Kind is "Download" or "Upload")
        {
            var line = process.Kind == "Upload" ? me.UploadSpeed : me.DownloadSpeed;
            // When the transfer runs more than 0.01 below the player's own line, the other end is
            // the limit. With DownloadSpeed 10, a rate of 6 gives ZIEL-LEITUNG and a rate of 9.995
            // gives EIGENE LEITUNG. A line of 0 always blames the own line.
            if (line > 0 && process.RateMb + 0.01 < line) return "ENGPASS / ZIEL-LEITUNG";
            return "ENGPASS / EIGENE LEITUNG";
        }
        // For a decrypt, CPU wins if its load reaches the player's Cpu (at least 1), then RAM, and
        // CPU is the default. With Cpu 4 and CpuLoad 2, Ram 8 and RamLoad 8, the result is RAM.
        return process.CpuLoad >= Math.Max(1, me.Cpu) ? "ENGPASS / CPU"
            : process.RamLoad >= Math.Max(1, me.Ram) ? "ENGPASS / RAM" : "ENGPASS / CPU";
    }

    public static TraceView TraceOf(PlayerViewDto me)
    {
        // Clamping before the cast keeps any trace value inside 0..5; the default arm covers
        // values the switch does not list.
        var level = (TraceLevel)Math.Clamp(me.Trace, 0, 5);
        // TRC-07 — die Stufen heißen wie in SPEC/ARTEFAKT-5 (Fahndung, nicht Spur).
        var suspicion = level switch
        {
            TraceLevel.Invisible => "TRACE / KEINE RÜCKVERFOLGUNG",
            TraceLevel.Suspicion => "VERDACHT",
            TraceLevel.ActivePursuit => "ORTUNG",
            TraceLevel.Alarm => "TRACE / AKTIV",
            TraceLevel.Manhunt => "FAHNDUNG",
            _ => "TRACE / AKTIV"
        };
        // Every level from Suspicion upward counts as traced.
        var traced = level >= TraceLevel.Suspicion;
        // Ohne Detektorgebäude ist die Lage unbekannt — der Hunt-Snapshot wird dann nicht gezeigt.
        if (me.TraceDetector == 0) return new TraceView(traced, suspicion, false, false, null, false, false, 0,
            null, "TRACE / LAGE UNBEKANNT");
        var hunt = me.Hunt;
        if (hunt is null) return new TraceView(traced, suspicion, false, false, null, false, false, 0, null,
            traced ? "VERDACHT · keine Ortung" : "TRACE / KEINE RÜCKVERFOLGUNG");
        if (!hunt.ShowNode) return new TraceView(true, suspicion, true, false, null, false, false, 0, null,
            "ORTUNG · Position unbekannt");
        double? eta = hunt.ShowTimers ? hunt.EtaTotalTicks : null;
        var current = hunt.CurrentNode;
        // Cleared 5 with HopsTotal 4 clamps to 1, and HopsTotal 0 divides by 1 instead of by zero.
        var fraction = Math.Clamp((hunt.Cleared + hunt.NodeProgress) / Math.Max(1, hunt.HopsTotal), 0d, 1d);
        // Fahndung ohne ETA-Wert sagt kein „~ Ticks" — die Zeitschätzung bleibt Hinweis.
        var caption = $"TRACE / FORTSCHREITEND · {hunt.Cleared}/{hunt.HopsTotal} · {current ?? "LOCAL"}" +
                      (hunt.ShowTimers ? $" · ~{hunt.EtaTotalTicks:0} Ticks" : "");
        return new TraceView(true, suspicion, true, true, current, true, hunt.ShowTimers, fraction, eta, caption);
    }

    public static StageAction ActionOf(PlayerViewDto me, NodeDto? target, string? confirmedVerb = null)
    {
        // A confirmed verb overrides the derived action only if it maps to a known action. An
        // unknown verb falls through to the snapshot.
        if (confirmedVerb is { Length: > 0 } verb)
        {
            var fromCommand = ActionFromVerb(verb);
            if (fromCommand != StageAction.Idle) return fromCommand;
        }
        // Priority is decrypt, transfer, link, access, scan, then idle. Logs and Disconnect can
        // only come from a verb.
        if (me.Processes.Any(p => p.Kind == "Decrypt")) return StageAction.Decrypt;
        if (me.Processes.Any(p => p.Kind is "Download" or "Upload")) return StageAction.Transfer;
        if (!string.IsNullOrEmpty(me.ConnectedTo)) return StageAction.Link;
        if (target is not null && (target.Access || target.Compromised)) return StageAction.Access;
        if (target is not null && target.Discovered) return StageAction.Scan;
        return StageAction.Idle;
    }

    public static StageAction ActionFromVerb(string command)
    {
        // Only the first word counts, after trimming and lower-casing: "  Download a.db" gives
        // "download", and an empty command gives Idle.
        var verb = (command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")
            .ToLowerInvariant();
        return verb switch
        {
            "scan" => StageAction.Scan,
            "exploit" => StageAction.Access,
            "connect" => StageAction.Link,
            "crack" => StageAction.Decrypt,
            "download" or "upload" => StageAction.Transfer,
            "wipe" => StageAction.Logs,
            "disconnect" => StageAction.Disconnect,
            _ => StageAction.Idle
        };
    }

    /// <summary>
    /// A null state or rival has no effects, so the target is never isolated.
    /// </summary>
    public static bool IsIsolated(GameStateDto? state, NodeDto? node) =>
        IsIsolated(state?.Rival?.Effects, node);

    /// <summary>Zeitbegrenzter „isoliert"-Effekt mit dem Namen des gewählten Ziels (EFX-04).</summary>
    public static bool IsIsolated(IReadOnlyList<RivalEffectDto>? effects, NodeDto? node)
    {
        if (effects is null || node is null) return false;
        // An effect matches on kind "isoliert" and a path containing the node name or, only when
        // it is non-empty, its IP, ignoring case.
        return effects.Any(e => e.Kind.Contains("isoliert", StringComparison.OrdinalIgnoreCase)
                                && (e.Path.Contains(node.Name, StringComparison.OrdinalIgnoreCase)
                                    || (node.Ip.Length > 0 && e.Path.Contains(node.Ip, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>Der komplette Bühnenblock (PRES-03). <c>confirmedVerb</c> bestimmt die Aktion,
    /// sofern er eine bekannte Aktion benennt.</summary>
    public static StageView Build(GameStateDto? state, PlayerViewDto me, NodeDto? target,
        StageMemory? memory = null, string? confirmedVerb = null)
    {
        var kind = KindOf(target);
        var transfer = TransferOf(me, target, state);
        // With a memory, Observe picks the interrupt and also updates its state. Without one, only
        // isolation can be detected.
        var interrupt = memory?.Observe(me, target, state)
                        ?? (IsIsolated(state, target) ? StageInterrupt.Isolated : StageInterrupt.None);
        var hops = Hops(state, me, target);
        // Particles need a live transfer whose process is live and not yet completed in memory. A
        // lost link, a stopped process or a broken route turns them off, but isolation does not.
        var particles = transfer is { Live: true }
                        && (memory is null || memory.ShouldAnimate(transfer.ProcessId))
                        && interrupt is not (StageInterrupt.LinkLost or StageInterrupt.ProcessStopped or StageInterrupt.RouteBroken);
        return new StageView(kind, KindLabel(kind), SimState(me, target, transfer, interrupt), hops, transfer,
            TraceOf(me), ActionOf(me, target, confirmedVerb), interrupt, particles);
    }

    /// <summary>EFX-06: der Hop-Name ohne getragenen Netzpräfix.</summary>
    public static string HopCaption(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return "KEIN ZIEL";
        // Splitting once on " / " drops a prefix of up to three characters or one of the two
        // listed network names. "NS / Campus Gate" becomes "Campus Gate", and "Downtown / Relay"
        // keeps "Downtown".
        var parts = label.Split(" / ", 2);
        var tail = parts.Length == 2 && (parts[0].Length <= 3
                                         || parts[0] == "Nightschool" || parts[0] == "Datalink")
            ? parts[1] : parts[0];
        // A caption of 22 characters stays whole, and a longer one is cut to 20 characters plus an
        // ellipsis.
        return tail.Length <= 22 ? tail : tail[..20] + "…";
    }

    /// <summary>EFX-02 / EFX-05: der <c>LinkState</c>-Grund aus SimState — kein zweiter,
    /// unsichtbarer Core-Zustand, kein „LINK TOT".</summary>
    public static string LinkCaption(StageView? view, PlayerViewDto me)
    {
        // Isolation and link loss reuse the SimState text. Every other case depends only on
        // whether a connection exists.
        if (view is { Interrupt: StageInterrupt.Isolated or StageInterrupt.LinkLost }) return view.SimState;
        return !string.IsNullOrEmpty(me?.ConnectedTo) ? "VERBINDUNG / LIVE" : "VERBINDUNG / BEREIT";
    }

    /// <summary>Headless-Primitive der Mediumschicht (EFX-02): Richtung, Datei, Quelle →
    /// Ziel und Engpass. Ohne Transfer nur „Kein Transfer.".</summary>
    public static string TransferLine(TransferView? transfer)
    {
        if (transfer is null) return "Kein Transfer.";
        // MB are shown when a total is known, otherwise the percentage.
        var amount = transfer.TotalMb > 0 ? $"{transfer.DoneMb}/{transfer.TotalMb} MB" : $"{transfer.Progress} %";
        return $"{transfer.Direction}  ·  {transfer.FileName}  ·  {transfer.Source} → {transfer.Destination}  ·  {amount}  ·  {transfer.Bottleneck}";
    }

    /// <summary>
    /// The full caption appears only while the trace is progressing. Locating without progress
    /// shows "ORTUNG".
    /// </summary>
    public static string TraceMeter(TraceView trace) =>
        trace.SuspicionLabel + "  ·  " + (trace.Progressing
            ? trace.Caption
            : trace.Locating ? "ORTUNG" : "TRACE / KEINE RÜCKVERFOLGUNG");

    /// <summary>
    /// Also used for the LOCAL hop, which matches when the hunt's current node is the string
    /// "LOCAL".
    /// </summary>
    private static bool TracerAt(PlayerViewDto me, string ip) =>
        me.Hunt?.ShowNode == true && me.Hunt.CurrentNode is { } current && string.Equals(current, ip, StringComparison.Ordinal);
}
