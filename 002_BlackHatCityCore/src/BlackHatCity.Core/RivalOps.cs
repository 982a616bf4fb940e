/*
 * Runs one rival match at a time inside the shared game state, moving it from a lobby through
 * confirmation, a preparation timer, an active window and a debrief until cleanup removes its
 * private network. Execute dispatches the rival subcommands. Validate screens generic connect,
 * exploit and download commands while a match runs, and Scanned, Accessed and Downloaded record
 * their results as per-player knowledge, access grants and the download flag. Tick compares the
 * world tick with the phase deadline and expires isolations and quarantine. View and ProjectNodes
 * build what one viewer may see from that knowledge, while Serialize and Restore round-trip the
 * live match and the per-player reports through JSON.
 */
using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>Roter Match: gleiche Lobby, serverseitige Zielwahrheit, einmalige Exfiltration.</summary>
public sealed class RivalOps
{
    /// <summary>
    /// Written into every save; Restore accepts versions 1 through this value and fills fields
    /// missing from older saves with defaults.
    /// </summary>
    public const int SaveVersion = 3;
    /// <summary>
    /// Shown in the confirmation and reinforcement replies and in every view, so both sides are
    /// told the same figure.
    /// </summary>
    public const int BudgetCredits = 0;
    /// <summary>
    /// Caps members per side: Join and AcceptOn compare it with the current count, CallHelp with
    /// the count plus the open help slots.
    /// </summary>
    public const int MaxPerSide = 4;
    /// <summary>
    /// Name of the file planted on the target node; only a file with this name and the match token
    /// counts for download and delivery, and Finish strips it from the members' inventories.
    /// </summary>
    public const string ObjectiveName = "payload.bin";
    /// <summary>
    /// Side keys used in Members, HelpSlots and the view; NormalizeSide also maps red and blue onto
    /// these two.
    /// </summary>
    public const string AlphaSide = "alpha";
    public const string BetaSide = "beta";
    /// <summary>
    /// Starters join through the lobby and must confirm themselves; support members enter through a
    /// help slot, and AddMember confirms them automatically.
    /// </summary>
    public const string RoleStarter = "starter";
    public const string RoleSupport = "support";

    /// <summary>
    /// Listed verbatim in the loadout confirmation reply and handed to every view, so all
    /// participants see one identical tool pool.
    /// </summary>
    public static readonly string[] RankedTools =
        ["scan", "exploit", "connect", "download", "wipe", "route", "isolate", "restore", "quarantine",
         "install", "probe", "veil", "watch", "fallback", "seize", "scrap"];

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for the save format.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly GameState _state;
    /// <summary>
    /// Called with each match node when it is placed; its counterpart _forget receives the node id
    /// during cleanup.
    /// </summary>
    private readonly Action<NetworkNode> _index;
    private readonly Action<string> _forget;
    /// <summary>
    /// Invoked by Note after each state change in this class.
    /// </summary>
    private readonly Action _dirty;
    /// <summary>
    /// Match nodes keyed by node id, while the world table keys them by IP; emptied by Cleanup and
    /// used to tell match nodes apart from knowledge entries that are edge keys.
    /// </summary>
    private readonly Dictionary<string, NetworkNode> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Last message per player id; it outlives the match, is saved with it, and is overwritten by
    /// newer reports such as owner warnings.
    /// </summary>
    private readonly Dictionary<string, string> _reports = new(StringComparer.Ordinal);
    /// <summary>
    /// The single match slot. Closed is set only inside Cleanup, right before the field returns to
    /// null.
    /// </summary>
    private RivalMatch? _match;
    /// <summary>
    /// Phase and effect durations in world ticks; Enter and the effect commands add them to the
    /// current tick to get an absolute deadline.
    /// </summary>
    public int PrepareTicks { get; set; } = 8;
    public int ActiveTicks { get; set; } = 600;
    public int IsolateTicks { get; set; } = 45;
    public int QuarantineTicks { get; set; } = 90;
    public int DebriefTicks { get; set; } = 8;

    public RivalOps(GameState state, Action<NetworkNode> index, Action<string> forget, Action dirty)
        => (_state, _index, _forget, _dirty) = (state, index, forget, dirty);

    /// <summary>
    /// True for members of any match that is not closed, including the lobby and the debrief phase.
    /// </summary>
    public bool Retains(string playerId) => _match is { Phase: not RivalPhase.Closed } m && m.IsMember(playerId);
    public IReadOnlyList<string> RetainedPlayers()
        => _match is { Phase: not RivalPhase.Closed } m ? m.Members.Keys.ToArray() : [];
    public bool IsLive => _match is { Phase: not RivalPhase.Closed };

    /// <summary>
    /// Returns the match only to its members; for non-members, or when no live match exists, the
    /// result is null, which most commands use as their first guard.
    /// </summary>
    public RivalMatch? Current(string playerId)
        => _match is not { Phase: not RivalPhase.Closed } m || !m.IsMember(playerId) ? null : m;

    /// <summary>
    /// Requires the Active phase and an access grant on the logistics host, looked up by its IP in
    /// the world node table.
    /// </summary>
    public bool HasUpdateAccess(string playerId)
        => Current(playerId) is { Phase: RivalPhase.Active } m
           && _state.World.Nodes.TryGetValue(m.Logistics, out var n) && n.HasAccess(playerId);

    /// <summary>
    /// Uses the match id as the channel name, but only during the Active phase.
    /// </summary>
    public string? UpdateChannelId(string playerId) => Current(playerId) is { Phase: RivalPhase.Active } m ? m.Id : null;

    public IReadOnlyList<string> LiveMembers(string playerId)
        => Current(playerId) is { } m ? m.Members.Keys.ToArray() : [];

    /// <summary>
    /// Turns a typed IP into a match node only for a member in Prepare or Active, only for nodes of
    /// this match, and only once the player knows the node at least as Located; an existing IP
    /// outside the match also yields null.
    /// </summary>
    public NetworkNode? Resolve(string playerId, string ip)
    {
        if (_match is not { Phase: RivalPhase.Prepare or RivalPhase.Active } m
            || !m.IsMember(playerId)) return null;
        if (!_state.World.Nodes.TryGetValue(ip, out var n) || !m.NodeIds.Contains(n.Id)) return null;
        return m.Knowledge.Knows(playerId, n.Id, KnowledgeLevel.Located) ? n : null;
    }

    /// <summary>
    /// Refreshes the stored alias and clears the absent mark when a member comes back; non-members
    /// are ignored.
    /// </summary>
    public void Attach(Player player)
    {
        if (_match is not { } m || !m.IsMember(player.Id)) return;
        var member = m.Members[player.Id];
        member.Alias = player.Alias;
        member.Absent = false;
    }

    /// <summary>
    /// Returns a refusal text, or null to let the command proceed, and requires at least one token.
    /// The trace, sabotage and block subcommands are refused even without a match; all later checks
    /// apply only in Prepare or Active.
    /// </summary>
    public string? Validate(Player player, string[] tokens)
    {
        var verb = tokens[0].ToLowerInvariant();
        var sub = (tokens.ElementAtOrDefault(1) ?? "").ToLowerInvariant();
        if (verb is "pvp" or "rival" && sub is "trace" or "sabotage" or "block")
            return "Gegneraktionen brauchen einen erarbeiteten Zugang und ein sichtbares Gegenmittel. Nutze rival isolate [IP], rival restore [IP] oder rival quarantine [IP].";
        var match = Current(player.Id);
        if (match is not { Phase: RivalPhase.Prepare or RivalPhase.Active })
            return null;
        // Inside a match, a two-token download may fetch only the objective, and not while the
        // target is quarantined; this applies during Prepare as well.
        if (tokens[0].Equals("download", StringComparison.OrdinalIgnoreCase) && tokens.Length == 2)
        {
            if (!tokens[1].Equals(ObjectiveName, StringComparison.OrdinalIgnoreCase))
                return "Im Match sicherst du nur das einmalige Datenziel.";
            if (match.IsQuarantined(_state.World.Tick))
                return "Datenziel unter Quarantäne. Hebe sie mit rival restore [Weg] auf oder halte die Sperre.";
        }
        // Only connect or exploit aimed exactly at the target IP is gated; any other IP passes.
        if (tokens[0] is not ("connect" or "exploit")) return null;
        var ip = tokens.ElementAtOrDefault(1);
        if (ip != match.Target) return null;
        // The last IP of the current route is the hop that would reach the target. Example: a
        // route ending at the service PC, with the player's own grant and no isolation, passes; an
        // empty route, a hop without access, or an isolated hop is refused.
        var lastIp = player.Connection.Route.LastOrDefault();
        if (lastIp is null || !_state.World.Nodes.TryGetValue(lastIp, out var lastNode)
            || !CanHopToTarget(match, player.Id, lastNode) || match.IsIsolated(lastNode.Id, _state.World.Tick))
            return "Segment gesperrt: Service-PC, Wartungsrelay oder ein eigenes Relay-Implantat als letzten Hop setzen. Isolierte Wege zuerst wiederherstellen.";
        return null;
    }

    /// <summary>
    /// Routes the second token to a handler; a bare rival command behaves like status, and an
    /// unknown subcommand returns the usage line as a successful reply.
    /// </summary>
    public CommandResult Execute(Player player, string[] tokens)
    {
        var sub = (tokens.ElementAtOrDefault(1) ?? "status").ToLowerInvariant();
        return sub switch
        {
            "create" => Create(player),
            "join" => Join(player, tokens.ElementAtOrDefault(2)),
            "accept" => Accept(player, tokens.ElementAtOrDefault(2)),
            "help" or "call" => CallHelp(player),
            "confirm" => Confirm(player, tokens.ElementAtOrDefault(2)),
            "start" or "prepare" => Start(player),
            "isolate" => Isolate(player, tokens.ElementAtOrDefault(2)),
            "restore" => Restore(player, tokens.ElementAtOrDefault(2)),
            "quarantine" => Quarantine(player, tokens.ElementAtOrDefault(2)),
            "install" or "plant" => Install(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "probe" or "inspect" => Probe(player, tokens.ElementAtOrDefault(2)),
            "veil" or "tarn" or "cloak" => ToggleDefense(player, tokens.ElementAtOrDefault(2), "veil"),
            "watch" or "sensor" => ToggleDefense(player, tokens.ElementAtOrDefault(2), "sensor"),
            "fallback" => ToggleDefense(player, tokens.ElementAtOrDefault(2), "fallback"),
            "use" => UseImplant(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "seize" or "take" => Seize(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "scrap" or "remove" => Scrap(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "deliver" or "secure" => Deliver(player),
            "abort" => Abort(player),
            "status" => Status(player),
            "crew" => Join(player, tokens.ElementAtOrDefault(2)),
            "resolve" => Reply(false, "Das Match wertet der Server selbst: gültige Exfiltration, gehaltene Quarantäne oder Timeout."),
            _ => Reply(true, $"RIVAL OPS / rival create · join alpha|beta · help · accept · confirm · isolate · restore · quarantine · install [IP] relay|compute · probe [IP] · veil · watch · fallback · seize · scrap · deliver · abort")
        };
    }

    /// <summary>
    /// Records a scan of a match node: the scanner learns the node as Examined, its linked match
    /// neighbours as Located and each adjacent match edge as Examined, and ShareSide copies each
    /// fact to teammates. Scanning an NPC host may also expose hidden implants.
    /// </summary>
    public void Scanned(Player player, NetworkNode node)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Prepare or RivalPhase.Active } match || !match.NodeIds.Contains(node.Id)) return;
        match.Knowledge.Learn(player.Id, node.Id, KnowledgeLevel.Examined, "scan", _state.World.Tick);
        ShareSide(match, player.Id, node.Id, KnowledgeLevel.Examined, "scan");
        // Neighbors yields any node in _nodes linked to this one, so the NodeIds filter keeps only
        // this match's nodes.
        foreach (var n in Neighbors(node).Where(n => match.NodeIds.Contains(n.Id)))
        {
            match.Knowledge.Learn(player.Id, n.Id, KnowledgeLevel.Located, $"scan {node.Ip}", _state.World.Tick);
            ShareSide(match, player.Id, n.Id, KnowledgeLevel.Located, $"scan {node.Ip}");
        }
        foreach (var edge in _state.World.Edges.Where(e => e.Scope == match.Id && (e.From == node.Id || e.To == node.Id)))
        {
            match.Knowledge.Learn(player.Id, EdgeKey(edge), KnowledgeLevel.Examined, $"scan {node.Ip}", _state.World.Tick);
            ShareSide(match, player.Id, EdgeKey(edge), KnowledgeLevel.Examined, $"scan {node.Ip}");
        }
        if (RivalNpc.IsHost(node.Id)) RevealByScan(match, player, node);
        Note();
    }

    /// <summary>
    /// Records a successful exploit: the player gets a real access grant and Accessible knowledge,
    /// while teammates only learn the node as Examined, so access itself is not shared.
    /// </summary>
    public void Accessed(Player player, NetworkNode node)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Prepare or RivalPhase.Active } match || !match.NodeIds.Contains(node.Id)) return;
        node.Grant(player.Id, "exploit", _state.World.Tick);
        match.Knowledge.Learn(player.Id, node.Id, KnowledgeLevel.Accessible, "exploit", _state.World.Tick);
        ShareSide(match, player.Id, node.Id, KnowledgeLevel.Examined, "exploit");
        // Exploiting through an NPC host raises the load of the player's own relay implant there,
        // if one exists; RaiseLoad returns null otherwise, and that result is ignored.
        var via = player.Connection.Route.LastOrDefault();
        if (via is not null && _state.World.Nodes.TryGetValue(via, out var gate) && RivalNpc.IsHost(gate.Id))
            RaiseLoad(match, player, gate, "relay");
        Note();
    }

    /// <summary>
    /// Sets the download flag only in Active, outside quarantine, for the objective name on the
    /// target IP, and only when the content equals this match's token; a same-named file from
    /// another match carries a different token and is ignored.
    /// </summary>
    public void Downloaded(Player player, string ip, SimFile file)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return;
        if (match.IsQuarantined(_state.World.Tick)) return;
        if (ip != match.Target || !file.Name.Equals(ObjectiveName, StringComparison.OrdinalIgnoreCase)) return;
        if (!string.Equals(file.Content, match.Token, StringComparison.Ordinal)) return;
        match.Members[player.Id].Downloaded = true;
        Note();
    }

    /// <summary>
    /// Handles a player leaving and returns whether they belonged to a live match. Before launch
    /// the member is removed, or the whole lobby closes when the owner leaves; after launch the
    /// member stays and is only marked absent.
    /// </summary>
    public bool Drop(string playerId)
    {
        if (_match is not { Phase: not RivalPhase.Closed } m || !m.IsMember(playerId)) return false;
        if (m.Phase is RivalPhase.Lobby or RivalPhase.Confirm)
        {
            if (m.Owner == playerId)
            {
                foreach (var id in m.Members.Keys) _reports[id] = "RIVAL OPS / Lobby aufgelöst.";
                Cleanup(); return true;
            }
            m.Members.Remove(playerId);
            // Losing the last member of a side sends a Confirm lobby back to Lobby, mirroring the
            // transition in Join.
            if (!m.HasBothSides && m.Phase == RivalPhase.Confirm) m.Phase = RivalPhase.Lobby;
            _reports[playerId] = "RIVAL OPS / Lobby verlassen.";
            Note(); return true;
        }
        m.Members[playerId].Absent = true;
        // When every member is absent during Prepare or Active, the match ends as a draw with a
        // custom report; in Resolve only the mark changes.
        if (m.Phase is RivalPhase.Prepare or RivalPhase.Active
            && m.Members.Values.All(member => member.Absent))
            Finish(null, "timeout", "RIVAL OPS / Alle Teilnehmer getrennt. Unentschieden — keine gültige Abgabe.");
        else Note();
        return true;
    }

    /// <summary>
    /// Advances at most one phase per call, because the branches are chained with else: Prepare
    /// becomes Active, Active resolves, and Resolve leads to Cleanup once the world tick reaches
    /// PhaseEnds.
    /// </summary>
    public void Tick()
    {
        if (_match is null) return;
        var now = _state.World.Tick;
        if (_match.Phase == RivalPhase.Prepare && now >= _match.PhaseEnds) Enter(RivalPhase.Active, ActiveTicks);
        else if (_match.Phase is RivalPhase.Active && now >= _match.PhaseEnds)
        {
            // At the Active deadline, a quarantine that is still running and has a recorded side
            // decides the match for that side as held; otherwise it is a draw. Example: with
            // QuarantineUntil 690 and PhaseEnds 690, IsQuarantined(690) is false, so the match
            // times out.
            if (_match.IsQuarantined(now) && _match.QuarantineSide is { Length: > 0 } defender)
                Finish(defender, "held");
            else Finish(null, "timeout");
        }
        else if (_match.Phase == RivalPhase.Resolve && now >= _match.PhaseEnds) Cleanup();
        // Expiry runs after the phase step, so an effect ending on the deadline tick still takes
        // part in the outcome check above; after Finish or Cleanup the match is no longer Prepare
        // or Active, and nothing is expired.
        if (_match is { Phase: RivalPhase.Prepare or RivalPhase.Active } live)
        {
            // Keys are copied to an array first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (var id in live.IsolatedUntil.Keys.Where(id => live.IsolatedUntil[id] <= now).ToArray())
                live.IsolatedUntil.Remove(id);
            // A lapsed quarantine clears all three fields together, leaving the target free for a
            // new quarantine.
            if (live.QuarantineUntil > 0 && live.QuarantineUntil <= now)
            {
                live.QuarantineUntil = 0; live.QuarantineSide = null; live.QuarantinePath = null;
            }
        }
    }

    /// <summary>
    /// Builds the per-viewer snapshot of a live match; non-members get it as spectators, without
    /// entry IP, alerts or implant rows.
    /// </summary>
    public RivalMatchDto? View(string viewer)
    {
        if (_match is not { Phase: not RivalPhase.Closed } m) return null;
        var member = m.TryGet(viewer);
        var spectator = member is null;
        var sides = new[] { PackSide(m, AlphaSide), PackSide(m, BetaSide) };
        var now = _state.World.Tick;
        // Only isolations that have not yet expired are listed, each with its remaining ticks.
        var effects = m.IsolatedUntil.Where(pair => pair.Value > now)
            .Select(pair => new RivalEffectDto(PathName(pair.Key), "isoliert", (int)Math.Max(0, pair.Value - now)))
            .ToList();
        if (m.IsQuarantined(now)) effects.Add(new RivalEffectDto("Datentresor", "quarantäne", (int)Math.Max(0, m.QuarantineUntil - now)));
        // Isolated implants carry no expiry of their own, so the phase's remaining time is shown
        // for them.
        foreach (var i in m.Implants.Where(i => i.Isolated && i.VisibleTo(viewer, member?.Side)))
            effects.Add(new RivalEffectDto(RivalNpc.HostLabel(i.HostId), "dienst-isoliert", SecondsLeft(m, now)));
        // Ordinal sorting by path and then kind keeps the row order stable between snapshots.
        var effectRows = effects.OrderBy(e => e.Path, StringComparer.Ordinal).ThenBy(e => e.Kind, StringComparer.Ordinal).ToArray();
        var left = SecondsLeft(m, now);
        // The entry IP is revealed only to a member who knows the entry as Located during Prepare
        // or Active.
        var entry = !spectator && m.Phase is RivalPhase.Prepare or RivalPhase.Active && m.Knowledge.Knows(viewer, m.Id + ":entry", KnowledgeLevel.Located)
            ? m.Entry : null;
        // Alerts are filtered to the viewer and trimmed to the newest four while keeping their
        // original order: reverse, take four, reverse again.
        return new RivalMatchDto(m.Id, m.Phase.ToString(), left, m.Outcome, m.Winner, sides, effectRows, RankedTools,
            BudgetCredits, entry, member?.Side, member?.Budget == true, member?.Loadout == true,
            member?.Ready == true, spectator,
            _reports.GetValueOrDefault(viewer), member?.Role, PackHosts(m, viewer, member, spectator),
            spectator ? [] : m.Alerts.Where(a => a.PlayerId == viewer).Select(a => a.Text).Reverse().Take(4).Reverse().ToArray());
    }

    /// <summary>
    /// Returns the ticks left until PhaseEnds for the timed phases, clamped at zero, and zero for
    /// Lobby, Confirm and Closed.
    /// </summary>
    private static int SecondsLeft(RivalMatch match, long now)
        => match.Phase is RivalPhase.Prepare or RivalPhase.Active or RivalPhase.Resolve ? (int)Math.Max(0, match.PhaseEnds - now) : 0;

    /// <summary>
    /// Appends the match nodes and edges the viewer knows to the caller's lists, masking each field
    /// by knowledge level; nothing is added outside Prepare or Active or for non-members.
    /// </summary>
    public void ProjectNodes(string viewer, List<NodeDto> nodes, List<EdgeDto> edges)
    {
        var match = Current(viewer);
        if (match is not { Phase: RivalPhase.Prepare or RivalPhase.Active }) return;
        // Files are shown only for the node the viewer is currently connected to.
        var ownIp = _state.Players.GetValueOrDefault(viewer)?.Connection.TargetIp;
        // Knowledge also holds edge keys, so entries are kept only when their id names a node in
        // _nodes.
        var known = match.Knowledge.For(viewer)
            .Where(k => _nodes.ContainsKey(k.Item1.NodeId))
            .ToDictionary(k => k.Item1.NodeId, k => k, StringComparer.Ordinal);
        // A node counts as visible from Located upward; links and edges require both ends to be
        // visible.
        bool Visible(string id) => known.TryGetValue(id, out var k) && k.Item1.Level >= KnowledgeLevel.Located;
        foreach (var (id, (entry, scope)) in known)
        {
            var node = _nodes[id];
            // Located reveals the IP and the directory entry, Examined reveals ports and the
            // discovered flag, and access comes from the node's own grants rather than from
            // knowledge.
            bool located = entry.Level >= KnowledgeLevel.Located,
                 detailed = entry.Level >= KnowledgeLevel.Examined,
                 granted = node.HasAccess(viewer);
            // The generic DTO is copied and selected fields are overridden; fields not listed
            // below pass through unchanged.
            var dto = StateReplication.ToNodeDto(node);
            nodes.Add(dto with
            {
                Ip = located ? node.Ip : "",
                Compromised = granted,
                Discovered = detailed,
                InDirectory = located,
                Ports = detailed ? dto.Ports : [],
                Files = node.Ip == ownIp ? dto.Files : [],
                Links = _state.World.Edges.Where(e => e.Scope == match.Id && KnowsEdge(match, viewer, e) && (e.From == node.Id || e.To == node.Id))
                    .Select(e => e.From == node.Id ? e.To : e.From).Where(Visible).Select(l => _nodes[l].Ip).ToArray(),
                Admins = [],
                Id = node.Id,
                Knowledge = entry.Level.ToString(),
                Access = granted,
                Source = entry.Source,
                Shared = scope == KnowledgeScope.Operation,
                Layer = "Operation",
                LearnedAt = entry.Tick,
                Role = RoleOf(node.Id)
            });
        }
        // An edge is emitted only when its key is known as Examined and both endpoints are
        // visible, matching the links filter above.
        edges.AddRange(_state.World.Edges.Where(e => e.Scope == match.Id && KnowsEdge(match, viewer, e)
                                                      && Visible(e.From) && Visible(e.To))
                                         .Select(e => new EdgeDto(e.From, e.To, e.Kind.ToString())));
    }

    /// <summary>
    /// Saves the live match, if any, as an array of zero or one entries, together with all reports.
    /// </summary>
    public string Serialize()
    {
        var matches = _match is { Phase: not RivalPhase.Closed } match ? new[] { SaveMatch(match) } : [];
        return JsonSerializer.Serialize(new RivalSave(SaveVersion, matches, _reports), Json);
    }

    /// <summary>
    /// Loads a save, throwing for null input or a version outside 1 to SaveVersion. Reports are
    /// merged over existing ones; matches that are closed, have an unknown phase, or arrive while a
    /// match is already loaded are skipped, so at most one is restored.
    /// </summary>
    public void Restore(string json)
    {
        var save = JsonSerializer.Deserialize<RivalSave>(json, Json);
        if (save is null || save.Version is < 1 or > SaveVersion)
            throw new InvalidOperationException("Nicht unterstützte Rival-Ops-Spielstandversion.");
        foreach (var (player, report) in save.Reports) _reports[player] = report;
        foreach (var saved in save.Matches)
        {
            if (!Enum.TryParse<RivalPhase>(saved.Phase, out var phase) || phase == RivalPhase.Closed) continue;
            if (_match is not null) continue;
            // Saves without host addresses get them recomputed from the network number, with the
            // same octets Create uses.
            var match = new RivalMatch
            {
                Id = saved.Id, Owner = saved.Owner, Network = saved.Network, Phase = phase, PhaseEnds = saved.PhaseEnds,
                Outcome = saved.Outcome, Winner = saved.Winner, Token = saved.Token, Entry = saved.Entry,
                Service = saved.Service, Maintenance = saved.Maintenance, Target = saved.Target,
                Logistics = string.IsNullOrWhiteSpace(saved.Logistics) ? Addr(234, saved.Network) : saved.Logistics,
                Grid = string.IsNullOrWhiteSpace(saved.Grid) ? Addr(235, saved.Network) : saved.Grid,
                QuarantineUntil = saved.QuarantineUntil, QuarantineSide = saved.QuarantineSide,
                QuarantinePath = saved.QuarantinePath
            };
            // Member entries with no role default to starter.
            foreach (var member in saved.Members)
                match.Members[member.Id] = new RivalMember(member.Id, member.Alias, member.Side)
                {
                    Budget = member.Budget, Loadout = member.Loadout, Ready = member.Ready,
                    Downloaded = member.Downloaded, Role = string.IsNullOrEmpty(member.Role) ? RoleStarter : member.Role,
                    Absent = member.Absent
                };
            // Current saves store absolute expiry ticks; the plain list handled next is the
            // version 2 form.
            foreach (var (nodeId, until) in saved.IsolatedUntil) match.IsolatedUntil[nodeId] = until;
            // v2-Stände kennen nur die Liste isolierter Endpunkte; in diesem Format nachtragen.
            foreach (var nodeId in saved.Isolated) if (!match.IsolatedUntil.ContainsKey(nodeId))
                match.IsolatedUntil[nodeId] = _state.World.Tick + IsolateTicks;
            // v3-Menschenfelder tragen sich NUR aus v3-Ständen nach; v2 startet immer ohne Hilfeplatz.
            foreach (var id in saved.Claimed ?? []) match.Claimed.Add(id);
            // Negative slot and loss counts from the save are clamped to zero.
            foreach (var (side, slot) in saved.HelpSlots ?? new Dictionary<string, int>()) match.HelpSlots[side] = Math.Max(0, slot);
            match.LostRights = Math.Max(0, saved.LostRights);
            foreach (var id in saved.FallbackArmed ?? []) match.FallbackArmed.Add(id);
            foreach (var a in saved.Alerts ?? []) match.Alerts.Add(a);
            // Implants are rebuilt field by field, lost ones included, so ids and FoundBy sets
            // survive the round trip.
            foreach (var i in saved.Implants ?? [])
            {
                var imp = new RivalImplant
                {
                    Id = i.Id, HostId = i.HostId, ActorId = i.ActorId, Side = i.Side, Kind = i.Kind,
                    Veil = i.Veil, Sensor = i.Sensor, Fallback = i.Fallback, Load = i.Load,
                    Isolated = i.Isolated, Lost = i.Lost
                };
                foreach (var f in i.FoundBy ?? []) imp.FoundBy.Add(f);
                match.Implants.Add(imp);
            }
            // The match must be assigned before SpawnMap, because Connect reads the match id from
            // the field. Lobby and Confirm have no map yet, so only later phases rebuild nodes,
            // knowledge and grants.
            _match = match;
            if (phase is RivalPhase.Prepare or RivalPhase.Active or RivalPhase.Resolve) SpawnMap(match, saved.Knowledge, saved.Access);
        }
    }

    /// <summary>
    /// Opens a lobby with the creator as alpha starter; only one live match may exist, and a
    /// network number must be free.
    /// </summary>
    private CommandResult Create(Player player)
    {
        if (Current(player.Id) is not null) return Reply(false, "Du bist bereits in einem Rival-Ops-Match.");
        if (_match is not null && _match.Phase != RivalPhase.Closed) return Reply(false, "Ein Rival-Ops-Match läuft bereits.");
        var network = Allocate();
        if (network < 0) return Reply(false, "Instanzlimit erreicht.");
        // The token joins the match id with a second random GUID, so the objective file of one
        // match never matches another's.
        var id = Guid.NewGuid().ToString("N");
        // All six addresses share the network number and differ only in the second octet, 230 to
        // 235.
        _match = new RivalMatch
        {
            Id = id, Owner = player.Id, Network = network, Phase = RivalPhase.Lobby,
            Token = $"rival:{id}:{Guid.NewGuid():N}", Entry = Addr(230, network), Service = Addr(231, network),
            Maintenance = Addr(232, network), Target = Addr(233, network),
            Logistics = Addr(234, network), Grid = Addr(235, network)
        };
        AddMember(_match, player, AlphaSide, RoleStarter);
        _reports.Remove(player.Id);
        Note();
        return Reply(true, $"Lobby offen. Gleiches Budget, gleicher Tool-Pool. Zweite Seite: rival join beta. Danach confirm budget, loadout und ready.");
    }

    /// <summary>
    /// Before launch a player picks a side, up to MaxPerSide; during Prepare or Active, joining
    /// goes through AcceptOn and needs an open help slot; in Resolve it is refused.
    /// </summary>
    private CommandResult Join(Player player, string? side)
    {
        if (_match is not { Phase: not RivalPhase.Closed } match) return Reply(false, "Keine offene Rival-Ops-Lobby.");
        if (match.IsMember(player.Id)) return Reply(false, "Kein Seitenwechsel während des Vorfalls.");
        side = NormalizeSide(side);
        if (side is null) return Reply(false, "rival join alpha | beta");
        if (match.Phase is RivalPhase.Prepare or RivalPhase.Active) return AcceptOn(match, player, side);
        if (match.Phase is not (RivalPhase.Lobby or RivalPhase.Confirm)) return Reply(false, "Keine offene Rival-Ops-Lobby.");
        if (match.SideCount(side) >= MaxPerSide) return Reply(false, "Diese Seite ist voll.");
        AddMember(match, player, side, RoleStarter);
        // As soon as both sides have a member, the lobby turns into the Confirm phase.
        if (match.HasBothSides && match.Phase == RivalPhase.Lobby) match.Phase = RivalPhase.Confirm;
        _reports.Remove(player.Id);
        Note();
        return Reply(true, $"Seite {side}. Bestätige Budget, Loadout und Teilnahme (rival confirm budget|loadout|ready).");
    }

    /// <summary>
    /// Works like a late join but is also usable in Confirm; the phase and slot checks live in
    /// AcceptOn.
    /// </summary>
    private CommandResult Accept(Player player, string? side)
    {
        if (_match is not { Phase: not RivalPhase.Closed } match) return Reply(false, "Kein offener Hilferuf.");
        if (match.IsMember(player.Id)) return Reply(false, "Kein Seitenwechsel während des Vorfalls.");
        side = NormalizeSide(side);
        if (side is null) return Reply(false, "rival accept alpha | beta");
        return AcceptOn(match, player, side);
    }

    /// <summary>
    /// Consumes one help slot and adds the player as support. Example: alpha with two members and
    /// one open slot becomes three members and zero slots. A helper arriving mid-match inherits the
    /// side's knowledge at once.
    /// </summary>
    private CommandResult AcceptOn(RivalMatch match, Player player, string side)
    {
        if (match.Phase is not (RivalPhase.Confirm or RivalPhase.Prepare or RivalPhase.Active)) return Reply(false, "Hilferuf erst, wenn beide Seiten stehen.");
        if (match.OpenSlots(side) <= 0) return Reply(false, "Kein offener Hilferuf.");
        if (match.SideCount(side) >= MaxPerSide) return Reply(false, "Diese Seite ist voll.");
        match.HelpSlots[side] = match.OpenSlots(side) - 1;
        AddMember(match, player, side, RoleSupport);
        if (match.Phase is RivalPhase.Prepare or RivalPhase.Active)
            GrantSideKnowledge(match, player.Id, side);
        _reports.Remove(player.Id);
        Note();
        return Reply(true, $"Verstärkung {side}. Nur Seitenwissen, gültige Wege zum Ziel. Budget {BudgetCredits} CR und Pflichtziel bleiben.");
    }

    /// <summary>
    /// Opens one more help slot for the caller's side. Example: three members and no slot give 3 +
    /// 0 &lt; 4, so a slot opens; a second call sees 3 + 1 = 4 and is refused.
    /// </summary>
    private CommandResult CallHelp(Player player)
    {
        if (_match is not { Phase: not RivalPhase.Closed } match || !match.IsMember(player.Id))
            return Reply(false, "Nur eine gemeldete Seite ruft Hilfe.");
        if (match.Phase is not (RivalPhase.Confirm or RivalPhase.Prepare or RivalPhase.Active)) return Reply(false, "Hilferuf erst, wenn beide Seiten stehen.");
        var side = match.Members[player.Id].Side;
        if (match.SideCount(side) + match.OpenSlots(side) >= MaxPerSide) return Reply(false, "Diese Seite ist voll.");
        match.HelpSlots[side] = match.OpenSlots(side) + 1;
        Note();
        return Reply(true, $"Hilferuf {side} offen. Freier Verstärkungsplatz: {match.OpenSlots(side)}. Höchstens {MaxPerSide} je Seite.");
    }

    /// <summary>
    /// Records one of the three confirmations for the caller; once every member on both sides has
    /// all three, the match launches from here without a separate start.
    /// </summary>
    private CommandResult Confirm(Player player, string? what)
    {
        if (_match is not { Phase: RivalPhase.Lobby or RivalPhase.Confirm } match || !match.IsMember(player.Id))
            return Reply(false, "Nur gemeldete Teilnehmer bestätigen Budget, Loadout und Teilnahme.");
        what = (what ?? "").Trim().ToLowerInvariant();
        var member = match.Members[player.Id];
        switch (what)
        {
            case "budget": member.Budget = true; break;
            case "loadout": member.Loadout = true; break;
            case "ready" or "teilnahme": member.Ready = true; break;
            default: return Reply(false, "rival confirm budget | loadout | ready");
        }
        // Re-checks the phase after each confirmation, so a lobby with both sides present is in
        // Confirm even if it was never moved there by Join.
        if (match.HasBothSides) match.Phase = RivalPhase.Confirm;
        if (BothConfirmed(match)) Launch(match);
        Note();
        // BothConfirmed is evaluated again after Launch; the flags are unchanged, so the reply
        // still reports that the map is being built.
        return Reply(true, what == "budget" ? $"Budget bestätigt: {BudgetCredits} CR, gleicher Pool."
            : what == "loadout" ? "Loadout bestätigt: " + string.Join(", ", RankedTools) + "."
            : BothConfirmed(match) ? "Teilnahme bestätigt. Karte wird aufgebaut." : "Teilnahme bestätigt. Warte auf die Gegenseite.");
    }

    /// <summary>
    /// Manual launch with the same gate as the automatic one; a running match gets a success reply
    /// without changes.
    /// </summary>
    private CommandResult Start(Player player)
    {
        if (_match is not { } match || !match.IsMember(player.Id)) return Reply(false, "Kein Rival-Ops-Match.");
        if (match.Phase is RivalPhase.Prepare or RivalPhase.Active) return Reply(true, "Das Match läuft bereits.");
        if (!BothConfirmed(match)) return Reply(false, "Beide Seiten müssen Budget, Loadout und Teilnahme bestätigen.");
        Launch(match);
        Note();
        return Reply(true, "Vorbereitung. Zwei Wege, ein Datenziel. Nach dem Timer beginnt das Aktivfenster.");
    }

    /// <summary>
    /// Active only. NPC hosts go to IsolateImplants; otherwise only the service or maintenance hop
    /// can be isolated, by a player with access there, for IsolateTicks. Example: at tick 1000 the
    /// hop stays closed until tick 1045. The block is not tied to a side: Validate refuses that hop
    /// as the last hop for everyone.
    /// </summary>
    private CommandResult Isolate(Player player, string? ip)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Isolieren nur im aktiven Match.");
        var node = Resolve(player.Id, ip ?? "");
        if (node is null) return Reply(false, "Unbekannte IP.");
        // Ein sichtbarer Host nimmt immer das Gegenmittel für seine fremden Dienste; ein erarbeiteter
        // Zugangsweg isoliert nur sich.
        if (RivalNpc.IsHost(node.Id)) return IsolateImplants(match, player, node);
        if (node.Id != match.Id + ":service" && node.Id != match.Id + ":maintenance")
            return Reply(false, "Nur ein erarbeiteter Zugangsweg oder ein untersuchter NPC-Dienst lässt sich isolieren.");
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang kein Isolieren.");
        if (match.IsIsolated(node.Id, _state.World.Tick)) return Reply(false, "Dieser Weg ist bereits isoliert.");
        match.IsolatedUntil[node.Id] = _state.World.Tick + IsolateTicks;
        Note();
        return Reply(true, $"{PathName(node.Id)} isoliert. Die Gegenseite sieht die Sperre und kann sie nach Zugang wiederherstellen.");
    }

    /// <summary>
    /// Active only. On a route hop it can lift the hop's isolation and the quarantine in one call;
    /// each part has its own access rule, and the reply lists what was reopened.
    /// </summary>
    private CommandResult Restore(Player player, string? ip)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Wiederherstellen nur im aktiven Match.");
        var node = Resolve(player.Id, ip ?? "");
        if (node is null) return Reply(false, "Unbekannte IP.");
        if (RivalNpc.IsHost(node.Id)) return RestoreImplants(match, player, node);
        var did = false;
        List<string> reopened = [];
        if (match.IsIsolated(node.Id, _state.World.Tick))
        {
            // Lifting an isolation needs access to that exact hop, whichever side placed it.
            if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang kein Wiederherstellen.");
            match.IsolatedUntil.Remove(node.Id);
            did = true;
            reopened.Add($"{PathName(node.Id)} wieder offen");
        }
        // Lifting the quarantine needs access to either route hop and a command aimed at the
        // target or at a route hop.
        if (match.IsQuarantined(_state.World.Tick) && HasPathAccess(match, player.Id)
            && (node.Id == match.Id + ":target" || node.Id == match.QuarantinePath || IsPathHop(match, node.Id)))
        {
            match.QuarantineUntil = 0;
            match.QuarantineSide = null;
            match.QuarantinePath = null;
            did = true;
            reopened.Add("Quarantäne aufgehoben");
        }
        // When nothing changed, the refusal text depends on whether a quarantine is still running.
        if (!did) return Reply(false, match.IsQuarantined(_state.World.Tick) ? "Ohne Zugangsweg keine Aufhebung der Quarantäne." : "Dieser Weg ist nicht isoliert.");
        Note();
        return Reply(true, string.Join(". ", reopened) + ". Die Änderung ist für beide Seiten sichtbar.");
    }

    /// <summary>
    /// Active only. Blocks downloads and delivery for QuarantineTicks; if it is still running at
    /// the Active deadline, Tick awards the match to the quarantining side.
    /// </summary>
    private CommandResult Quarantine(Player player, string? ip)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Quarantäne nur im aktiven Match.");
        var node = Resolve(player.Id, ip ?? "");
        if (node is null) return Reply(false, "Unbekannte IP.");
        // Quarantäne setzt einen eigenen Zugangsweg voraus. Das bekannte Ziel allein genügt nicht.
        if (!IsPathHop(match, node.Id) && node.Id != match.Id + ":target")
            return Reply(false, "Quarantäne braucht einen erarbeiteten Zugangsweg oder das bekannte Datenziel.");
        if (!HasPathAccess(match, player.Id))
            return Reply(false, "Ohne Zugangsweg keine Quarantäne. Das Ziel selbst zu kopieren ist nicht nötig.");
        if (match.IsQuarantined(_state.World.Tick)) return Reply(false, "Das Datenziel ist bereits unter Quarantäne.");
        // The recorded path is the named hop, or, for the target, the first hop the player holds,
        // service before maintenance; the HasPathAccess check above ensures one exists.
        var ownedPath = IsPathHop(match, node.Id) ? node.Id : FirstOwnedHop(match, player.Id);
        match.QuarantineUntil = _state.World.Tick + QuarantineTicks;
        match.QuarantineSide = match.Members[player.Id].Side;
        match.QuarantinePath = ownedPath;
        Note();
        return Reply(true, "Datentresor unter Quarantäne. Downloads sind gesperrt. Die Gegenseite sieht die Sperre und kann sie nach Zugangsweg aufheben.");
    }

    /// <summary>
    /// Awards the match to the first member who delivers a valid copy: the download flag must be
    /// set, the inventory copy must carry the match token, and the player must be disconnected and
    /// outside quarantine.
    /// </summary>
    private CommandResult Deliver(Player player)
    {
        // After resolution, every caller, member or not, gets the recorded outcome instead.
        if (_match is { Phase: RivalPhase.Resolve or RivalPhase.Closed } claimed)
            return Reply(false, claimed.Outcome == "win" ? $"Bereits gewertet: {claimed.Winner}." : claimed.Outcome == "held" ? $"Bereits gewertet: {claimed.Winner} hält." : "Bereits gewertet: Unentschieden.");
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Keine aktive Exfiltration.");
        if (match.IsQuarantined(_state.World.Tick)) return Reply(false, "Datenziel unter Quarantäne. Keine Exfiltration.");
        if (player.Connection.IsConnected) return Reply(false, "Erst trennen, dann deliver.");
        var member = match.Members[player.Id];
        if (!member.Downloaded)
            return Reply(false, "Kein gültiger Transfer aus diesem Match. Eine alte gleichnamige Datei zählt nicht.");
        if (!player.Inventory.TryGetValue(ObjectiveName, out var file) || !string.Equals(file.Content, match.Token, StringComparison.Ordinal))
            return Reply(false, "Kein gültiger Transfer aus diesem Match. Eine alte gleichnamige Datei zählt nicht.");
        // Claimed makes the win one-time; it is checked after all other conditions, so a refused
        // attempt claims nothing.
        if (match.Claimed.Count > 0) return Reply(false, "Bereits gewertet.");
        match.Claimed.Add(player.Id);
        // The claim marker is recorded before Finish, which then removes the objective files from
        // all members and writes their reports; the next line overwrites the deliverer's report.
        player.Jobs.Completed.Add(ClaimMarker(match.Id));
        Finish(member.Side, "win");
        _reports[player.Id] = $"RIVAL OPS / {member.Side} exfiltriert. Einmalige Wertung.";
        return Reply(true, _reports[player.Id]);
    }

    /// <summary>
    /// Refused while Prepare or Active runs. Otherwise the owner closes the match for everyone and
    /// anyone else leaves it, with the same Confirm-to-Lobby fallback as Drop.
    /// </summary>
    private CommandResult Abort(Player player)
    {
        if (_match is not { } match || !match.IsMember(player.Id)) return Reply(false, "Kein Rival-Ops-Match.");
        if (match.Phase is RivalPhase.Prepare or RivalPhase.Active) return Reply(false, "Laufendes Match nicht per Abbruch beenden. Timeout wertet unentschieden.");
        if (match.Owner == player.Id)
        {
            foreach (var id in match.Members.Keys) _reports[id] = "RIVAL OPS / Lobby aufgelöst.";
            Cleanup(); return Reply(true, "Lobby aufgelöst.");
        }
        match.Members.Remove(player.Id);
        if (!match.HasBothSides && match.Phase == RivalPhase.Confirm) match.Phase = RivalPhase.Lobby;
        _reports[player.Id] = "RIVAL OPS / Lobby verlassen.";
        Note();
        return Reply(true, "Lobby verlassen.");
    }

    /// <summary>
    /// Renders the view as one text line. Example side segment: alpha 2+1 (bereit), meaning two
    /// members and one open help slot.
    /// </summary>
    private CommandResult Status(Player player)
    {
        if (View(player.Id) is not { } dto) return Reply(true, "Kein Rival-Ops-Match. rival create öffnet die Lobby.");
        var sides = string.Join(" · ", dto.Sides.Select(s => $"{s.Name} {s.Members}+{s.OpenSlots} ({(s.Ready ? "bereit" : "offen")})"));
        var own = dto.Spectator ? "Zuschauer: keine internen Endpunkte."
            : $"Seite {dto.Side ?? "—"}{(dto.OwnRole == RoleSupport ? " / Verstärkung" : "")}; Einstieg {dto.EntryIp ?? "nach Start"}.";
        // PackHosts returns rows only for hosts present in _nodes, so the host hint appears only
        // once a map has been spawned.
        var hosts = dto.Hosts is { Count: > 0 } ? " Zwei NPC-Hosts mit reservierter Grundlast." : "";
        return Reply(true, $"Rival Ops [{dto.Phase}] {sides}. {own}{hosts}");
    }

    /// <summary>
    /// A match already in Prepare, Active or Resolve is left alone, so the map is spawned once per
    /// launch. The map is built before the Prepare deadline is set.
    /// </summary>
    private void Launch(RivalMatch match)
    {
        if (match.Phase is RivalPhase.Prepare or RivalPhase.Active or RivalPhase.Resolve) return;
        SpawnMap(match, null, null);
        Enter(RivalPhase.Prepare, PrepareTicks);
    }

    /// <summary>
    /// Builds six nodes whose ids are match id plus role, links the entry to service, maintenance
    /// and both NPC hosts, and links both route hops to the target, which holds the token file.
    /// Example path: entry, service, target.
    /// </summary>
    private void SpawnMap(RivalMatch match, IReadOnlyDictionary<string, IReadOnlyList<KnowledgeEntry>>? knowledge,
        IReadOnlyList<RivalAccessSave>? access)
    {
        var entry = Place(match, "entry", match.Entry, "Match-Relay / Einstieg", NodeKind.Proxy, 1, true);
        var service = Place(match, "service", match.Service, "Service-PC / direkter Weg", NodeKind.Workstation, 2, false);
        var maintenance = Place(match, "maintenance", match.Maintenance, "Wartungsrelay / zweiter Weg", NodeKind.Proxy, 1, false);
        var target = Place(match, "target", match.Target, "Datentresor / Ziel", NodeKind.Server, 2, false);
        var logistics = Place(match, "logistics", match.Logistics, "Logistik-Host / NPC", NodeKind.Server, 2, false);
        var grid = Place(match, "grid", match.Grid, "Rechen-Host / NPC", NodeKind.Server, 2, false);
        target.Files.Add(new SimFile(ObjectiveName, 8, FileKind.Evidence, false, 0, match.Token));
        Connect(entry, service);
        Connect(entry, maintenance);
        Connect(service, target);
        Connect(maintenance, target);
        Connect(entry, logistics);
        Connect(entry, grid);

        // A new map briefs the "*" key and every current member with the entry as Examined; a
        // restored map imports the saved knowledge instead.
        if (knowledge is null)
        {
            match.Knowledge.Learn("*", entry.Id, KnowledgeLevel.Examined, "briefing", _state.World.Tick);
            foreach (var id in match.Members.Keys)
                match.Knowledge.Learn(id, entry.Id, KnowledgeLevel.Examined, "briefing", _state.World.Tick);
        }
        else match.Knowledge.Import(knowledge);
        // Saved grants are reapplied by node id; grants for ids not on the map are dropped.
        foreach (var grant in access ?? [])
            if (_nodes.TryGetValue(grant.NodeId, out var node)) node.Grant(grant.ActorId, grant.Source, grant.Tick);
    }

    /// <summary>
    /// Deadlines are absolute: PhaseEnds becomes the current tick plus the duration.
    /// </summary>
    private void Enter(RivalPhase phase, int ticks)
    {
        if (_match is null) return;
        _match.Phase = phase;
        _match.PhaseEnds = _state.World.Tick + ticks;
        Note();
    }

    /// <summary>
    /// Ends the match once; later calls in Resolve or Closed do nothing, so the first outcome
    /// stands. Each member still known to the game loses connection, processes and the objective
    /// file, and every member gets a report.
    /// </summary>
    private void Finish(string? winner, string outcome, string? report = null)
    {
        if (_match is not { Phase: not RivalPhase.Resolve and not RivalPhase.Closed } match) return;
        match.Winner = winner;
        match.Outcome = outcome;
        foreach (var member in match.Members.Values)
        {
            if (_state.Players.TryGetValue(member.Id, out var player))
            {
                player.Connection.Drop();
                player.Processes.Clear();
                if (player.Inventory.ContainsKey(ObjectiveName))
                {
                    var removed = player.Inventory[ObjectiveName];
                    player.Inventory.Remove(ObjectiveName);
                    // The freed storage equals the removed file's size and never drops below zero.
                    player.Laptop.UsedStorageMb = Math.Max(0, player.Laptop.UsedStorageMb - removed.SizeMb);
                }
            }
            // The loss note is added when any implant was lost or any rights were taken during the
            // match.
            var losses = match.LostRights > 0 || match.Implants.Any(i => i.Lost)
                ? " Verluste begrenzt: Implantat-Rechte enden, Inventar und andere Dienste bleiben." : "";
            _reports[member.Id] = report ?? (outcome == "win" ? $"RIVAL OPS / {winner} gewinnt durch gültige Exfiltration." + losses
                : outcome == "held" ? $"RIVAL OPS / {winner} hält das Datenziel (Quarantäne)." + losses
                : "RIVAL OPS / Timeout. Unentschieden — keine gültige Abgabe." + losses);
        }
        // Resolve lasts DebriefTicks, after which Tick calls Cleanup.
        Enter(RivalPhase.Resolve, DebriefTicks);
    }

    /// <summary>
    /// Removes every match node from the world and the local table, tells the host to forget it,
    /// drops all edges scoped to the match and empties the slot. Reports stay, and the network
    /// number becomes free for Allocate because no node holds its addresses anymore.
    /// </summary>
    private void Cleanup()
    {
        if (_match is null) return;
        foreach (var id in _match.NodeIds.ToArray())
        {
            if (!_nodes.Remove(id, out var node)) continue;
            _state.World.Nodes.Remove(node.Ip);
            _forget(id);
        }
        _state.World.Edges.RemoveAll(edge => edge.Scope == _match.Id);
        _match.Phase = RivalPhase.Closed;
        _match = null;
        Note();
    }

    /// <summary>
    /// Creates a match node with id match id plus role. Only the open relay, the entry, is listed
    /// in the directory and skips the login; every other node is login protected.
    /// </summary>
    private NetworkNode Place(RivalMatch match, string role, string ip, string name, NodeKind kind, int security, bool openRelay)
    {
        var node = new NetworkNode(ip, name, kind, security, security >= 2, match.Id + ":" + role) { LoginProtected = !openRelay };
        node.Description = role switch
        {
            "target" => "Einmaliges Datenziel dieses Matches. Alte gleichnamige Dateien zählen nicht.",
            "entry" => "Öffentlicher Einstieg der Match-Karte. Scan zeigt nur direkte Nachbarn.",
            "logistics" or "grid" => "Neutraler NPC-Host mit reservierter Grundlast. Implantate nur mit eigenem Zugang; fremde Installationen bleiben verdeckt.",
            _ => "Zugang öffnen und als letzten Routen-Hop zum Datenziel setzen."
        };
        // The entry exposes port 1080 as relay; all other nodes expose port 22 as archive-ssh.
        node.Ports.Add(new Port(openRelay ? 1080 : 22, openRelay ? "relay" : "archive-ssh", true, !openRelay));
        if (openRelay) { node.IsOpenRelay = true; node.InDirectory = true; }
        Place(match, node);
        return node;
    }

    /// <summary>
    /// Registers a node under its IP in the world, under its id locally and in the match; an
    /// existing world node with the same IP would be replaced, which Allocate avoids by choosing an
    /// unused network number.
    /// </summary>
    private void Place(RivalMatch match, NetworkNode node)
    {
        _state.World.Nodes[node.Ip] = node;
        _nodes[node.Id] = node;
        _index(node);
        match.NodeIds.Add(node.Id);
    }

    /// <summary>
    /// Reads the match id from the field, so _match must already hold the match being built.
    /// </summary>
    private void Connect(NetworkNode a, NetworkNode b) => _state.World.Edges.Add(new NetworkEdge(a.Id, b.Id, EdgeKind.Link, _match!.Id));

    /// <summary>
    /// Walks every Link edge in the world and yields the other end when it is a node in _nodes; a
    /// node reached by two edges is yielded twice.
    /// </summary>
    private IEnumerable<NetworkNode> Neighbors(NetworkNode node)
    {
        foreach (var edge in _state.World.Edges)
        {
            if (edge.Kind != EdgeKind.Link) continue;
            var otherId = edge.From == node.Id ? edge.To : edge.To == node.Id ? edge.From : null;
            if (otherId is not null && _nodes.TryGetValue(otherId, out var other)) yield return other;
        }
    }

    /// <summary>
    /// Gives a helper the entry briefing and a copy of each teammate's knowledge, with Accessible
    /// or higher lowered to Examined; access grants themselves are not copied.
    /// </summary>
    private void GrantSideKnowledge(RivalMatch match, string helperId, string side)
    {
        match.Knowledge.Learn(helperId, match.Id + ":entry", KnowledgeLevel.Examined, "briefing", _state.World.Tick);
        foreach (var member in match.Members.Values.Where(m => m.Side == side && m.Id != helperId))
            foreach (var sharedEntry in match.Knowledge.For(member.Id))
            {
                var knowledgeEntry = sharedEntry.Item1;
                var level = knowledgeEntry.Level >= KnowledgeLevel.Accessible ? KnowledgeLevel.Examined : knowledgeEntry.Level;
                match.Knowledge.Learn(helperId, knowledgeEntry.NodeId, level, "seite", _state.World.Tick);
            }
    }

    /// <summary>
    /// Copies one fact to the actor's teammates with the same cap at Examined; a non-member actor
    /// shares nothing.
    /// </summary>
    private void ShareSide(RivalMatch match, string actorId, string nodeId, KnowledgeLevel level, string source)
    {
        if (!match.Members.TryGetValue(actorId, out var actor)) return;
        var sharedLevel = level >= KnowledgeLevel.Accessible ? KnowledgeLevel.Examined : level;
        foreach (var member in match.Members.Values.Where(m => m.Side == actor.Side && m.Id != actorId))
            match.Knowledge.Learn(member.Id, nodeId, sharedLevel, source, _state.World.Tick);
    }

    /// <summary>
    /// Support members arrive with all three confirmations already set, so they never hold up
    /// BothConfirmed.
    /// </summary>
    private static void AddMember(RivalMatch match, Player player, string side, string role)
    {
        var member = new RivalMember(player.Id, player.Alias, side) { Role = role };
        if (role == RoleSupport)
        {
            member.Loadout = member.Ready = true;
            member.Budget = true;
        }
        match.Members[player.Id] = member;
    }

    /// <summary>
    /// Needs a member on each side and every member, supports included, to have all three flags.
    /// </summary>
    private static bool BothConfirmed(RivalMatch match)
        => match.HasBothSides && match.Members.Values.All(m => m.Budget && m.Loadout && m.Ready);

    /// <summary>
    /// Returns alpha or beta after trimming and lowercasing, with red and blue as aliases; anything
    /// else, including null, gives null.
    /// </summary>
    private static string? NormalizeSide(string? side)
    {
        side = (side ?? "").Trim().ToLowerInvariant();
        if (side == "red") side = AlphaSide;
        if (side == "blue") side = BetaSide;
        return side is AlphaSide or BetaSide ? side : null;
    }

    private static bool IsPathHop(RivalMatch match, string nodeId)
        => nodeId == match.Id + ":service" || nodeId == match.Id + ":maintenance";

    /// <summary>
    /// True when the player holds a grant on either route hop.
    /// </summary>
    private bool HasPathAccess(RivalMatch match, string playerId)
        => _nodes.TryGetValue(match.Id + ":service", out var service) && service.HasAccess(playerId)
           || _nodes.TryGetValue(match.Id + ":maintenance", out var maintenance) && maintenance.HasAccess(playerId);

    private string? FirstOwnedHop(RivalMatch match, string playerId)
    {
        foreach (var role in new[] { "service", "maintenance" })
        {
            var id = match.Id + ":" + role;
            if (_nodes.TryGetValue(id, out var node) && node.HasAccess(playerId)) return id;
        }
        return null;
    }

    /// <summary>
    /// The budget, loadout and ready flags are true only for a side with at least one member where
    /// all members have the flag, so an empty side never shows as ready.
    /// </summary>
    private RivalSideDto PackSide(RivalMatch match, string side)
    {
        var members = match.Members.Values.Where(m => m.Side == side).OrderBy(m => m.Alias, StringComparer.Ordinal).ToArray();
        return new RivalSideDto(side, side == AlphaSide ? "Alpha" : "Beta", members.Length,
            members.Select(m => m.Alias).ToArray(), members.Length > 0 && members.All(m => m.Budget),
            members.Length > 0 && members.All(m => m.Loadout), members.Length > 0 && members.All(m => m.Ready),
            match.OpenSlots(side), members.Count(m => m.Role == RoleSupport));
    }

    /// <summary>
    /// Edges are known through their directed key; Scanned learns the same key, so the direction
    /// stays consistent.
    /// </summary>
    private static bool KnowsEdge(RivalMatch match, string viewer, NetworkEdge e)
        => match.Knowledge.Knows(viewer, EdgeKey(e), KnowledgeLevel.Examined);

    private static string EdgeKey(NetworkEdge e) => $"edge:{e.From}>{e.To}";
    private static string PathName(string nodeId) => nodeId.EndsWith(":service", StringComparison.Ordinal) ? "Serviceweg"
        : nodeId.EndsWith(":maintenance", StringComparison.Ordinal) ? "Wartungsweg"
        : RivalNpc.IsHost(nodeId) ? RivalNpc.HostLabel(nodeId) : "Zugangsweg";
    /// <summary>
    /// Returns the part after the last colon, such as target for an id ending in :target.
    /// </summary>
    private static string RoleOf(string nodeId) => nodeId.Split(':').LastOrDefault() ?? "";
    private static string ClaimMarker(string matchId) => "rival-win:" + matchId;
    private static string Addr(int second, int network) => $"10.{second}.{network / 250}.{network % 250 + 1}";

    /// <summary>
    /// Collects the numbers held by the current match and by any world IP in 10.230 to 10.235, then
    /// returns the smallest free number from 1 to 199, or -1 when all are taken.
    /// </summary>
    private int Allocate()
    {
        var used = new HashSet<int>();
        if (_match is not null) used.Add(_match.Network);
        foreach (var ip in _state.World.Nodes.Keys)
        {
            var parts = ip.Split('.');
            if (parts.Length == 4 && parts[0] == "10" && int.TryParse(parts[1], out var second) && second is >= 230 and <= 235
                && int.TryParse(parts[2], out var third) && int.TryParse(parts[3], out var last)) used.Add(third * 250 + last - 1);
        }
        for (var n = 1; n < 200; n++) if (!used.Contains(n)) return n;
        return -1;
    }

    /// <summary>Eigener NPC-Host im Match; Mehrfachinstallation je Dienst ist gerecht nicht stapelbar.</summary>
    private CommandResult Install(Player player, string? ip, string? kindText)
    {
        // Active only, on a known NPC host where the player has access. One live implant per
        // player, host and kind is allowed, and the capacity check includes every live implant on
        // the host.
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Installieren nur im aktiven Match.");
        var node = Resolve(player.Id, ip ?? "");
        if (node is null || !RivalNpc.IsHost(node.Id)) return Reply(false, "Nur ein bekannter NPC-Host nimmt Implantate.");
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne eigenen Zugang keine Installation. Ein fremder Zugang bleibt bestehen.");
        var kind = RivalNpc.ParseKind(kindText);
        if (kind is null) return Reply(false, "rival install [IP] relay | compute");
        if (match.Implants.Any(i => i.HostId == node.Id && i.ActorId == player.Id && i.Kind == kind && !i.Lost))
            return Reply(false, "Du hast diesen Dienst hier bereits eingerichtet.");
        var implant = NewImplant(match, player, node.Id, kind);
        if (!RivalNpc.Fits(OnHost(match, node.Id), implant))
            return Reply(false, "Kapazität voll: NPC-Grundlast plus reservierte Dienste dürfen den Host nicht überschreiten.");
        // The installer's side sees the implant at once through FoundBy; others must probe or scan
        // to find it.
        implant.FoundBy.Add(player.Id);
        match.Implants.Add(implant);
        ShareSideFound(match, player.Id, implant);
        Note();
        return Reply(true, $"{RivalNpc.KindLabel(kind)} verdeckt auf {RivalNpc.HostLabel(node.Id)} eingerichtet. Fremde sehen es erst nach Untersuchung.");
    }

    /// <summary>Kostenloser Lesezugriff: Spur, nicht Eigentümer oder Inhalt.</summary>
    private CommandResult Probe(Player player, string? ip)
    {
        // Active only, with access to the host. Implants the player already sees are skipped, and
        // foreign ones among them are listed as known; the rest are revealed only when
        // RivalNpc.ProbeReveals allows it, then shared with the side and reported to owners with a
        // sensor.
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Untersuchen nur im aktiven Match.");
        var node = Resolve(player.Id, ip ?? "");
        if (node is null || !RivalNpc.IsHost(node.Id)) return Reply(false, "Nur ein bekannter NPC-Host lässt sich untersuchen.");
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang keine konkrete Spur.");
        List<string> found = [];
        foreach (var implant in OnHost(match, node.Id))
        {
            if (implant.ActorId == player.Id || implant.VisibleTo(player.Id, match.Members[player.Id].Side))
            {
                if (implant.ActorId != player.Id && implant.Side != match.Members[player.Id].Side)
                    found.Add(RivalNpc.KindLabel(implant.Kind) + " (bereits bekannt)");
                continue;
            }
            if (!RivalNpc.ProbeReveals(implant)) continue;
            implant.FoundBy.Add(player.Id);
            ShareSideFound(match, player.Id, implant);
            found.Add(RivalNpc.KindLabel(implant.Kind) + " — fremde Installation");
            WarnSensors(match, implant, player, RivalNpc.HostLabel(node.Id) + ": Untersuchung hat eine Spur gefunden.");
        }
        Note();
        return found.Count == 0 ? Reply(true, "Untersuchung: keine konkrete fremde Spur. Tarnung oder fehlende Last verdeckt den Dienst.")
            : Reply(true, "Untersuchung: " + string.Join("; ", found) + ".");
    }

    /// <summary>
    /// Sets the veil, sensor or fallback flag on one of the player's live implants on the host,
    /// preferring one that lacks it, and undoes the change when the host would exceed capacity.
    /// </summary>
    private CommandResult ToggleDefense(Player player, string? ip, string mode)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Abwehr nur im aktiven Match.");
        var node = Resolve(player.Id, ip ?? "");
        if (node is null || !RivalNpc.IsHost(node.Id)) return Reply(false, "Nur auf einem eigenen NPC-Dienst.");
        var own = OnHost(match, node.Id).Where(i => i.ActorId == player.Id && !i.Lost).ToArray();
        if (own.Length == 0) return Reply(false, "Kein eigenes Implantat auf diesem Host.");
        // When every own implant already has the flag, the first one is used, so the command
        // succeeds without change if capacity still holds.
        var implant = own.FirstOrDefault(i => mode == "veil" ? !i.Veil : mode == "sensor" ? !i.Sensor : !i.Fallback) ?? own[0];
        var wasFlags = CloneFlags(implant);
        if (mode == "veil") implant.Veil = true;
        else if (mode == "sensor") implant.Sensor = true;
        else implant.Fallback = true;
        if (!RivalNpc.Fits(OnHost(match, node.Id), implant))
        {
            RestoreFlags(implant, wasFlags);
            return Reply(false, "Kapazität voll: NPC-Grundlast plus reservierte Dienste dürfen den Host nicht überschreiten.");
        }
        Note();
        return Reply(true, mode == "veil" ? "Tarnmodus aktiv. Lastspuren sind gedämpft, die Leistung bleibt begrenzt."
            : mode == "sensor" ? "Sensor aktiv. Untersuchung oder Übernahme löst eine Warnung aus."
            : "Fallback-Weg vorbereitet. Bei Isolation oder Verlust bleibt ein Ausweichhop nutzbar.");
    }

    /// <summary>
    /// Raises the load of the player's own active implant of that kind by one step; the refusal
    /// covers a missing, isolated or over-capacity implant.
    /// </summary>
    private CommandResult UseImplant(Player player, string? ip, string? kindText)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Nutzen nur im aktiven Match.");
        var node = Resolve(player.Id, ip ?? "");
        if (node is null || !RivalNpc.IsHost(node.Id)) return Reply(false, "Nur ein bekannter NPC-Host.");
        var kind = RivalNpc.ParseKind(kindText);
        if (kind is null) return Reply(false, "rival use [IP] relay | compute");
        var implant = RaiseLoad(match, player, node, kind);
        if (implant is null) return Reply(false, "Kein eigener, freier Dienst dieses Typs — oder die Last würde die Kapazität sprengen.");
        Note();
        return Reply(true, $"{RivalNpc.KindLabel(kind)} unter Last. Höhere Last erzeugt prüfbare Spuren.");
    }

    /// <summary>
    /// Transfers a visible foreign implant of the given kind to the player, who may not already
    /// hold one of that kind here. The former owner is warned regardless of sensors, counted in
    /// LostRights, and gets the fallback if the implant had that flag.
    /// </summary>
    private CommandResult Seize(Player player, string? ip, string? kindText)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Übernehmen nur im aktiven Match.");
        var node = Resolve(player.Id, ip ?? "");
        if (node is null || !RivalNpc.IsHost(node.Id)) return Reply(false, "Nur ein untersuchter NPC-Dienst.");
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne ausreichenden Zugang keine Übernahme.");
        var kind = RivalNpc.ParseKind(kindText);
        if (kind is null) return Reply(false, "rival seize [IP] relay | compute");
        // Eine bereits eingerichtete gleichartige Rolle bleibt keine Doppelreservierung.
        if (OnHost(match, node.Id).Any(i => i.ActorId == player.Id && i.Kind == kind && !i.Lost))
            return Reply(false, "Du reservierst diesen Dienst hier bereits. Keine doppelte Kapazität.");
        var existing = OnHost(match, node.Id).FirstOrDefault(i => i.Kind == kind && !i.Lost && i.VisibleTo(player.Id, match.Members[player.Id].Side)
            && i.ActorId != player.Id);
        if (existing is null) return Reply(false, "Keine entdeckte fremde Dienstkapazität dieses Typs.");
        var priorOwner = existing.ActorId;
        match.LostRights++;
        WarnOwner(match, priorOwner, $"{RivalNpc.HostLabel(node.Id)}: {RivalNpc.KindLabel(kind)} übernommen. Hilfe rufen oder Fallback-Weg nutzen.");
        // Fallback is armed for the former owner before ownership changes; the implant keeps its
        // flags and load, and its FoundBy set only grows.
        ArmFallback(match, priorOwner, existing);
        existing.ActorId = player.Id;
        existing.Side = match.Members[player.Id].Side;
        existing.Isolated = false;
        existing.FoundBy.Add(player.Id);
        ShareSideFound(match, player.Id, existing);
        Note();
        return Reply(true, $"{RivalNpc.KindLabel(kind)} übernommen. Der andere Zugang bleibt; nur dieser Dienst wechselt.");
    }

    /// <summary>
    /// Marks one live implant of the kind as lost, either the player's own or a visible one; a
    /// foreign implant also needs a FoundBy entry or the player's side. Lost implants stay in the
    /// list, but OnHost ignores them.
    /// </summary>
    private CommandResult Scrap(Player player, string? ip, string? kindText)
    {
        if (Current(player.Id) is not { Phase: RivalPhase.Active } match) return Reply(false, "Entfernen nur im aktiven Match.");
        var node = Resolve(player.Id, ip ?? "");
        if (node is null || !RivalNpc.IsHost(node.Id)) return Reply(false, "Nur ein NPC-Host.");
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang kein Entfernen.");
        var kind = RivalNpc.ParseKind(kindText);
        if (kind is null) return Reply(false, "rival scrap [IP] relay | compute");
        var imp = OnHost(match, node.Id).FirstOrDefault(i => i.Kind == kind && !i.Lost && (i.ActorId == player.Id
            || i.VisibleTo(player.Id, match.Members[player.Id].Side)));
        if (imp is null) return Reply(false, "Kein solches Implantat, das du entfernen darfst.");
        if (imp.ActorId != player.Id && !imp.FoundBy.Contains(player.Id)
            && imp.Side != match.Members[player.Id].Side) return Reply(false, "Verdeckte fremde Zugänge musst du erst untersuchen.");
        var previousOwner = imp.ActorId;
        imp.Lost = true;
        // Removing someone else's implant counts as a loss and warns its owner; scrapping one's
        // own does neither but still arms its fallback.
        if (previousOwner != player.Id)
        {
            match.LostRights++;
            WarnOwner(match, previousOwner, $"{RivalNpc.HostLabel(node.Id)}: {RivalNpc.KindLabel(kind)} entfernt. Andere Dienste und Inventar bleiben.");
        }
        ArmFallback(match, previousOwner, imp);
        Note();
        return Reply(true, $"{RivalNpc.KindLabel(kind)} entfernt. Nur dessen Rechte und Prozesse enden — andere Zugänge, Dienste und Inventare bleiben.");
    }

    /// <summary>
    /// Isolates every visible foreign live implant on the host at once. Isolation has no expiry; it
    /// holds until RestoreImplants or a seize clears it, and meanwhile RaiseLoad and relay hops
    /// skip that implant.
    /// </summary>
    private CommandResult IsolateImplants(RivalMatch match, Player player, NetworkNode node)
    {
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang kein Isolieren.");
        var targets = OnHost(match, node.Id).Where(i => !i.Lost && i.ActorId != player.Id
            && i.VisibleTo(player.Id, match.Members[player.Id].Side)).ToArray();
        if (targets.Length == 0) return Reply(false, "Keine entdeckte fremde Dienstkapazität zum Isolieren.");
        foreach (var i in targets)
        {
            i.Isolated = true;
            WarnSensors(match, i, player, $"{RivalNpc.HostLabel(node.Id)}: Dienst isoliert. Hilfe rufen oder Fallback-Weg nutzen.");
            ArmFallback(match, i.ActorId, i);
        }
        Note();
        return Reply(true, $"{RivalNpc.HostLabel(node.Id)}: fremder Dienst isoliert. Wiederherstellen braucht Zugang.");
    }

    /// <summary>
    /// Clears isolation on every visible isolated implant on the host, regardless of who owns it or
    /// who isolated it.
    /// </summary>
    private CommandResult RestoreImplants(RivalMatch match, Player player, NetworkNode node)
    {
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang kein Wiederherstellen.");
        var targets = OnHost(match, node.Id).Where(i => i.Isolated && i.VisibleTo(player.Id, match.Members[player.Id].Side)).ToArray();
        if (targets.Length == 0) return Reply(false, "Kein isolierter Dienst auf diesem Host.");
        foreach (var i in targets) i.Isolated = false;
        Note();
        return Reply(true, $"{RivalNpc.HostLabel(node.Id)} wieder offen. Die Änderung ist für Beteiligte sichtbar.");
    }

    /// <summary>
    /// Exposes implants the scanner cannot yet see when RivalNpc.ScanReveals allows it, shares them
    /// with the side and warns owners with a sensor.
    /// </summary>
    private void RevealByScan(RivalMatch match, Player player, NetworkNode node)
    {
        foreach (var implant in OnHost(match, node.Id))
        {
            if (implant.VisibleTo(player.Id, match.Members.GetValueOrDefault(player.Id)?.Side)) continue;
            if (!RivalNpc.ScanReveals(implant)) continue;
            implant.FoundBy.Add(player.Id);
            ShareSideFound(match, player.Id, implant);
            WarnSensors(match, implant, player, RivalNpc.HostLabel(node.Id) + ": Lastspur sichtbar.");
        }
    }

    /// <summary>
    /// Finds the player's live, non-isolated implant of the kind and raises its load one step,
    /// capped at 2. Example: load 1 becomes 2 if the host still fits, otherwise it returns to 1 and
    /// null is returned; an implant already at 2 is returned unchanged.
    /// </summary>
    private RivalImplant? RaiseLoad(RivalMatch match, Player player, NetworkNode node, string kind)
    {
        var implant = OnHost(match, node.Id).FirstOrDefault(i => i.ActorId == player.Id && i.Kind == kind && !i.Lost
            && !i.Isolated);
        if (implant is null) return null;
        if (implant.Load >= 2) return implant;
        var previous = implant.Load;
        implant.Load = Math.Min(2, implant.Load + 1);
        if (!RivalNpc.Fits(OnHost(match, node.Id), implant)) { implant.Load = previous; return null; }
        return implant;
    }

    /// <summary>
    /// Decides which last hop may reach the target: a route hop with the player's grant, or an NPC
    /// host with the player's grant plus either an own active relay implant or an armed fallback.
    /// </summary>
    private bool CanHopToTarget(RivalMatch match, string playerId, NetworkNode via)
    {
        if ((via.Id == match.Id + ":service" || via.Id == match.Id + ":maintenance") && via.HasAccess(playerId)) return true;
        if (!RivalNpc.IsHost(via.Id) || !via.HasAccess(playerId)) return false;
        // Ein eigenes, nicht isoliertes Relay-Implantat schafft absichtlich Kapazität als Weg unter erhöhter Spur.
        if (OnHost(match, via.Id).Any(i => i.ActorId == playerId && i.Kind == "relay" && !i.Lost && !i.Isolated)) return true;
        return match.FallbackArmed.Contains(playerId);
    }

    /// <summary>
    /// Builds rows for the logistics and grid hosts that exist. The IP is shown only to members who
    /// know the host as Located, totals come from implants visible to the viewer, and spectators
    /// get totals without rows.
    /// </summary>
    private IReadOnlyList<RivalHostDto> PackHosts(RivalMatch match, string viewer, RivalMember? member, bool spectator)
    {
        var hosts = new List<RivalHostDto>();
        foreach (var role in new[] { "logistics", "grid" })
        {
            var id = match.Id + ":" + role;
            if (!_nodes.TryGetValue(id, out var node)) continue;
            var known = !spectator && match.Knowledge.Knows(viewer, id, KnowledgeLevel.Located);
            var implants = OnHost(match, id).Where(i => !i.Lost && i.VisibleTo(viewer, member?.Side)).ToArray();
            var (dump, service) = RivalNpc.Used(implants);
            var rows = implants.Select(i =>
            {
                var (idump, iservice) = RivalNpc.Cost(i);
                return new RivalImplantDto(role, i.Kind, i.ActorId == viewer, i.Veil, i.Sensor, i.Fallback, i.Load, idump, iservice, i.Isolated);
            }).ToArray();
            hosts.Add(new RivalHostDto(role, known ? node.Ip : null, dump, 10, 4,
                service, 10, 4, spectator ? [] : rows));
        }
        return hosts;
    }

    /// <summary>
    /// Callers see only implants that are not lost, so scrapped ones drop out of checks, capacity
    /// and views.
    /// </summary>
    private static IEnumerable<RivalImplant> OnHost(RivalMatch match, string hostId)
        => match.Implants.Where(i => i.HostId == hostId && !i.Lost);

    /// <summary>
    /// The id joins match id, host role, kind and player id with colons, for example
    /// m1:grid:compute:p7 for host m1:grid.
    /// </summary>
    private RivalImplant NewImplant(RivalMatch match, Player player, string hostId, string kind)
        => new()
        {
            Id = match.Id + ":" + hostId[(hostId.IndexOf(':') + 1)..] + ":" + kind + ":" + player.Id,
            HostId = hostId, ActorId = player.Id, Side = match.Members[player.Id].Side, Kind = kind
        };

    /// <summary>
    /// Adds every member of the actor's side, the actor included, to the implant's FoundBy.
    /// </summary>
    private void ShareSideFound(RivalMatch match, string actorId, RivalImplant implant)
    {
        if (!match.Members.TryGetValue(actorId, out var actor)) return;
        foreach (var member in match.Members.Values.Where(m => m.Side == actor.Side))
            implant.FoundBy.Add(member.Id);
    }

    /// <summary>
    /// Used by probe, scan and implant isolation; seize and scrap call WarnOwner directly, so those
    /// reach the owner even without a sensor.
    /// </summary>
    private void WarnSensors(RivalMatch match, RivalImplant implant, Player actor, string text)
    {
        if (implant.ActorId == actor.Id) return;
        // Eigentümerbenachrichtigung nur mit aktivem Eigentümer-Sensor.
        if (implant.Sensor) WarnOwner(match, implant.ActorId, text);
    }

    /// <summary>
    /// Appends a timed alert for the owner and overwrites their report; alerts accumulate, and View
    /// shows the newest four.
    /// </summary>
    private void WarnOwner(RivalMatch match, string ownerId, string text)
    {
        match.Alerts.Add(new RivalAlertSave(ownerId, text, _state.World.Tick));
        _reports[ownerId] = "RIVAL OPS / " + text;
    }

    private void ArmFallback(RivalMatch match, string ownerId, RivalImplant implant)
    {
        // Ein vorbereiteter Fallback ist kein Freifahrtschein: er bleibt nur für diesen Eigentümer im
        // Match offen und bedeutet nicht, dass der Gegner nicht erneut blockieren kann.
        if (!implant.Fallback) return;
        // FallbackArmed is not cleared during the match; CanHopToTarget then accepts any NPC host
        // the owner has access to as the last hop.
        match.FallbackArmed.Add(ownerId);
        // The sister is the other NPC host; learning it as Located lets the owner and their side
        // Resolve its IP.
        var sister = implant.HostId.EndsWith(":logistics", StringComparison.Ordinal)
            ? match.Id + ":grid" : match.Id + ":logistics";
        match.Knowledge.Learn(ownerId, sister, KnowledgeLevel.Located, "fallback", _state.World.Tick);
        ShareSide(match, ownerId, sister, KnowledgeLevel.Located, "fallback");
    }

    /// <summary>
    /// Snapshot of the three flags, so ToggleDefense can revert a change that fails the capacity
    /// check.
    /// </summary>
    private static (bool Veil, bool Sensor, bool Fallback) CloneFlags(RivalImplant implant)
        => (implant.Veil, implant.Sensor, implant.Fallback);

    private static void RestoreFlags(RivalImplant implant, (bool Veil, bool Sensor, bool Fallback) flags)
    {
        implant.Veil = flags.Veil; implant.Sensor = flags.Sensor; implant.Fallback = flags.Fallback;
    }

    /// <summary>
    /// Arguments are positional and must follow the RivalMatchSave order. Isolations are written
    /// both as a plain key list and as a dictionary with expiry ticks, and grants are flattened
    /// from every node still in _nodes.
    /// </summary>
    private RivalMatchSave SaveMatch(RivalMatch match)
        => new(match.Id, match.Owner, match.Network, match.Phase.ToString(), match.PhaseEnds, match.Outcome,
            match.Winner, match.Token, match.Entry, match.Service, match.Maintenance, match.Target,
            match.Members.Values.Select(m => new RivalMemberSave(m.Id, m.Alias, m.Side, m.Budget, m.Loadout,
                m.Ready, m.Downloaded, m.Role, m.Absent)).ToArray(), match.IsolatedUntil.Keys.ToArray(),
            new Dictionary<string, long>(match.IsolatedUntil), match.Knowledge.Export(),
            match.NodeIds.Where(_nodes.ContainsKey).SelectMany(id => _nodes[id].Access.Values.Select(g => new RivalAccessSave(id, g.ActorId, g.Source, g.Tick))).ToArray(),
            match.Claimed.ToArray(), new Dictionary<string, int>(match.HelpSlots), match.QuarantineUntil,
            match.QuarantineSide, match.QuarantinePath, match.Logistics, match.Grid,
            match.Implants.Select(i => i.Save()).ToArray(), match.Alerts.ToArray(), match.FallbackArmed.ToArray(),
            match.LostRights);

    /// <summary>
    /// Every reply, refusals included, increments the shared revision and carries the new value.
    /// </summary>
    private CommandResult Reply(bool ok, string text) => new(ok, [text], ++_state.Revision);
    private void Note() => _dirty();

    /// <summary>
    /// Mutable state of one match, held by the enclosing class and written to saves by SaveMatch.
    /// </summary>
    public sealed class RivalMatch
    {
        public RivalPhase Phase { get; set; } = RivalPhase.Lobby;
        public required string Id { get; init; }
        public required string Owner { get; init; }
        public int Network { get; init; }
        /// <summary>
        /// Absolute world tick at which the current timed phase ends.
        /// </summary>
        public long PhaseEnds { get; set; }
        public string? Outcome { get; set; }
        public string? Winner { get; set; }
        /// <summary>
        /// Random per match; compared ordinally with file contents on download and on delivery.
        /// </summary>
        public required string Token { get; init; }
        /// <summary>
        /// The six address fields hold IPs, while node ids are match id plus role.
        /// </summary>
        public required string Entry { get; init; }
        public required string Service { get; init; }
        public required string Maintenance { get; init; }
        public required string Target { get; init; }
        public required string Logistics { get; init; }
        public required string Grid { get; init; }
        /// <summary>Kumulativ verlorene Reserven/Endpunkte eines entdeckten Gegners. Keine Vernichtung fremder Daten.</summary>
        public int LostRights { get; set; }
        /// <summary>
        /// Zero means no quarantine; IsQuarantined compares with a strict greater-than.
        /// </summary>
        public long QuarantineUntil { get; set; }
        public string? QuarantineSide { get; set; }
        public string? QuarantinePath { get; set; }
        public Dictionary<string, RivalMember> Members { get; } = new(StringComparer.Ordinal);
        public List<RivalImplant> Implants { get; } = [];
        public List<RivalAlertSave> Alerts { get; } = [];
        /// <summary>
        /// Players whose fallback was armed; CanHopToTarget checks this set.
        /// </summary>
        public HashSet<string> FallbackArmed { get; } = new(StringComparer.Ordinal);
        public HashSet<string> NodeIds { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Route hop id mapped to its absolute expiry tick; Tick drops entries whose expiry has
        /// been reached.
        /// </summary>
        public Dictionary<string, long> IsolatedUntil { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Players who delivered; Deliver accepts a claim only while this set is empty.
        /// </summary>
        public HashSet<string> Claimed { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Open reinforcement slots per side; a side missing from the dictionary has zero.
        /// </summary>
        public Dictionary<string, int> HelpSlots { get; } = new(StringComparer.Ordinal);
        public KnowledgeBook Knowledge { get; } = new();
        public bool IsMember(string id) => Members.ContainsKey(id);

        public RivalMember? TryGet(string id) => Members.TryGetValue(id, out var m) ? m : null;
        /// <summary>
        /// True once each side has at least one member, supports included.
        /// </summary>
        public bool HasBothSides => Members.Values.Any(m => m.Side == AlphaSide) && Members.Values.Any(m => m.Side == BetaSide);
        /// <summary>
        /// An isolation is active while its expiry is still greater than the tick, so at the expiry
        /// tick itself it is already off.
        /// </summary>
        public bool IsIsolated(string nodeId, long tick) => IsolatedUntil.TryGetValue(nodeId, out var until) && until > tick;
        public bool IsQuarantined(long tick) => QuarantineUntil > tick;
        public int SideCount(string side) => Members.Values.Count(m => m.Side == side);
        public int OpenSlots(string side) => HelpSlots.GetValueOrDefault(side);
    }

    /// <summary>
    /// One participant; Side is set once at construction and cannot change afterwards.
    /// </summary>
    public sealed class RivalMember(string id, string alias, string side)
    {
        public string Id { get; } = id;
        public string Alias { get; set; } = alias;
        public string Side { get; } = side;
        public bool Budget { get; set; }
        public bool Loadout { get; set; }
        public bool Ready { get; set; }
        public bool Downloaded { get; set; }
        public string Role { get; set; } = RoleStarter;
        /// <summary>
        /// Set by Drop after launch and cleared by Attach; when all members are absent during
        /// Prepare or Active, the match ends in a draw.
        /// </summary>
        public bool Absent { get; set; }
    }
}
