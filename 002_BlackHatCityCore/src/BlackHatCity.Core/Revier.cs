/*
 * Runs a fixed set of contested territories. EnsureWorld builds each one from RevierCatalog as a
 * public gate node and two internal NPC hosts, and places them in the world's node map. Player
 * commands come in through Execute, whose handlers change per-territory state: holders, exposed
 * racks, implants, recovery locks, alerts, knowledge and an optional incident. Tick moves time
 * forward by expiring implants, closing windows and protection, and ending or clearing incidents,
 * and every AdminPeriod ticks an NPC-admin pass raises alarm and isolates loud implants. Changes
 * are reported through the dirty callback, placed and removed nodes through the index and forget
 * callbacks, and Serialize and Restore round-trip everything as JSON after the constructor has
 * built the world.
 */
using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>
/// Bounded, contested territories around neutral provider-grade NPC hosts.
/// Narrow exposed surfaces, co-located installations and fixed recovery costs.
/// Holder and operator warnings stay separate from NPC-admin reaction.
/// </summary>
public sealed class Reviere
{
    /// <summary>
    /// Written by Serialize; Restore throws for any saved version below 1 or above this value, so
    /// raising it means Restore must still read older rows.
    /// </summary>
    public const int SaveVersion = 1;
    public const string MetaKey = "reviere";
    /// <summary>
    /// Open refuses a new holder at this count, but a player who is already a holder can reopen.
    /// </summary>
    public const int MaxHolders = 2;
    public const int MaxExposed = 2;
    /// <summary>
    /// Install rejects once the player has this many live (not lost) implants on one host, whatever
    /// their kinds.
    /// </summary>
    public const int MaxImplantsPerActorHost = 2;
    /// <summary>
    /// A new incident starts with one attacker; Raid lets further attackers join until this count
    /// is reached.
    /// </summary>
    public const int MaxRaiders = 4;
    /// <summary>
    /// Shown to players through Caps; the one-incident rule is enforced in Raid by refusing
    /// whenever the territory's Incident is not null.
    /// </summary>
    public const int MaxIncidentsPerRevier = 1;
    /// <summary>
    /// Raid compares this with WorldIncidents, which counts only Active incidents, so incidents in
    /// Resolve or Cooldown do not use up the world quota.
    /// </summary>
    public const int MaxWorldIncidents = 2;
    /// <summary>
    /// Listed in Caps; the territories actually created are whatever RevierCatalog.All yields in
    /// EnsureWorld.
    /// </summary>
    public const int MaxTerritories = 2;

    private readonly GameState _state;
    /// <summary>
    /// Receives every node that Place adds to the world, so an outside index can register gates,
    /// hosts and exposed endpoints.
    /// </summary>
    private readonly Action<NetworkNode> _index;
    /// <summary>
    /// Receives the node id of an exposed endpoint when DropExposed takes it out of the world.
    /// </summary>
    private readonly Action<string> _forget;
    /// <summary>
    /// Called through Note after any state change so the owner can persist or replicate it.
    /// </summary>
    private readonly Action _dirty;
    /// <summary>
    /// World tick of the last admin pass. It starts at 0, so the first pass runs once the world
    /// tick reaches AdminPeriod.
    /// </summary>
    private long _lastAdmin;

    /// <summary>
    /// Durations are in world ticks, while player messages print them with an "s" suffix. Open uses
    /// this value as the length of a fresh attack window.
    /// </summary>
    public int AttackWindowTicks { get; set; } = 600;
    /// <summary>
    /// Length of the Protected phase that FinishIncident starts; Open and Raid both refuse while it
    /// runs.
    /// </summary>
    public int ProtectTicks { get; set; } = 180;
    /// <summary>
    /// How long a lock set by LockRecover blocks reinstalling the same kind on the same host.
    /// Recover can lift it earlier for a fee.
    /// </summary>
    public int RecoverTicks { get; set; } = 120;
    /// <summary>
    /// Lifetime of a new implant; NewImplant sets ExpiresAt to now plus this value, and
    /// ExpireImplants then marks the implant lost.
    /// </summary>
    public int OperateTicks { get; set; } = 900;
    /// <summary>
    /// Length of an incident opened by Raid; Tick may shorten it when the attack window closes.
    /// </summary>
    public int IncidentTicks { get; set; } = 300;
    /// <summary>
    /// Serves two purposes: the Resolve phase lasts this long after FinishIncident, and an Active
    /// incident whose window closes is cut to at most now plus this value.
    /// </summary>
    public int RetreatTicks { get; set; } = 20;
    /// <summary>
    /// Interval between admin passes; a value of zero or below switches AdminTick off entirely.
    /// </summary>
    public int AdminPeriod { get; set; } = 30;

    /// <summary>
    /// Revier-owned nodes keyed by node id, kept alongside the world map, which keys the same nodes
    /// by IP.
    /// </summary>
    private readonly Dictionary<string, NetworkNode> _nodes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RevierTerritory> _territories = new(StringComparer.Ordinal);
    /// <summary>
    /// Last report line per player, shown by View and Status. WarnOwner and FinishIncident
    /// overwrite it, and Open and Raid remove it.
    /// </summary>
    private readonly Dictionary<string, string> _reports = new(StringComparer.Ordinal);

    /// <summary>
    /// EnsureWorld runs here so every catalog territory and node exists before Restore overlays
    /// saved state onto them.
    /// </summary>
    public Reviere(GameState state, Action<NetworkNode> index, Action<string> forget, Action dirty)
    {
        _state = state;
        _index = index;
        _forget = forget;
        _dirty = dirty;
        EnsureWorld();
    }

    /// <summary>
    /// True only for players in an incident that is Active or Resolve; Cooldown incidents do not
    /// hold a player.
    /// </summary>
    public bool Retains(string playerId) =>
        _territories.Values.Any(t => t.InIncident(playerId));

    /// <summary>
    /// Unlike Retains, this includes incidents in every phase, Cooldown included, and lists a
    /// player once even if that player appears in several incidents.
    /// </summary>
    public IReadOnlyList<string> RetainedPlayers() =>
        _territories.Values.SelectMany(t => t.Incident is { } incident
            ? incident.Attackers.Concat(incident.Defenders)
            : Array.Empty<string>()).Distinct().ToArray();

    /// <summary>
    /// True while any territory has an incident in Active or Resolve.
    /// </summary>
    public bool IsLive => _territories.Values.Any(t => t.Incident is { Phase: RevierIncidentPhase.Active or RevierIncidentPhase.Resolve });

    public RevierTerritory? Territory(string id) => _territories.GetValueOrDefault(id);
    public IReadOnlyCollection<RevierTerritory> All => _territories.Values;

    /// <summary>
    /// Requires both membership in an Active or Resolve incident and a live access grant on that
    /// territory's logistics host; holders outside an incident get false.
    /// </summary>
    public bool HasUpdateAccess(string playerId)
    {
        foreach (var territory in _territories.Values)
        {
            if (!territory.InIncident(playerId)) continue;
            var logistics = RevierCatalog.HostId(territory.Id, "logistics");
            if (_nodes.TryGetValue(logistics, out var node) && node.HasAccess(playerId)) return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the first territory whose incident holds the player, so a player listed in two
    /// incidents gets the id from whichever the dictionary enumerates first.
    /// </summary>
    public string? UpdateChannelId(string playerId) =>
        _territories.Values.FirstOrDefault(t => t.InIncident(playerId))?.Incident?.Id;

    /// <summary>
    /// Returns an empty array when the player is in no Active or Resolve incident; otherwise
    /// returns the attackers and defenders of that one incident, without duplicates.
    /// </summary>
    public IReadOnlyList<string> IncidentMembers(string playerId)
    {
        var territory = _territories.Values.FirstOrDefault(t => t.InIncident(playerId));
        var incident = territory?.Incident;
        return incident == null ? Array.Empty<string>()
            : incident.Attackers.Concat(incident.Defenders).Distinct().ToArray();
    }

    /// <summary>
    /// Idempotent: existing territory objects are kept, and PlaceGate and PlaceHost return early
    /// when their node is already present in both maps, so this can run again before Restore
    /// without losing state.
    /// </summary>
    public void EnsureWorld()
    {
        foreach (var def in RevierCatalog.All)
        {
            if (!_territories.ContainsKey(def.Id)) _territories[def.Id] = new RevierTerritory { Id = def.Id };
            PlaceGate(def);
            PlaceHost(def, "logistics", def.LogisticsIp, "Logistik-Host / NPC");
            PlaceHost(def, "grid", def.GridIp, "Rechen-Host / NPC");
        }
    }

    /// <summary>
    /// Gates resolve for anyone who knows the IP. Internal nodes resolve only for participants of
    /// their territory whose knowledge of that node is at least Located. Anything else, including
    /// non-revier nodes, returns null.
    /// </summary>
    public NetworkNode? Resolve(string playerId, string ip)
    {
        if (!_state.World.Nodes.TryGetValue(ip, out var node)) return null;
        if (RevierCatalog.IsGate(node.Id)) return node;
        if (!RevierCatalog.IsInternal(node.Id)) return null;
        var slug = RevierCatalog.SlugOf(node.Id);
        if (slug == null || !_territories.TryGetValue(slug, out var territory)) return null;
        if (!IsParticipant(territory, playerId)) return null;
        return territory.Knowledge.Knows(playerId, node.Id, KnowledgeLevel.Located) ? node : null;
    }

    /// <summary>
    /// Refreshes the stored alias in every territory where the player is a holder; territories
    /// where the player holds nothing are left alone.
    /// </summary>
    public void Attach(Player player)
    {
        foreach (var territory in _territories.Values)
        {
            if (territory.Holders.TryGetValue(player.Id, out var holder)) holder.Alias = player.Alias;
        }
    }

    /// <summary>
    /// Returning null means no objection, which covers every other command root and action. Only
    /// trace, sabotage and block under the revier root get a refusal text. tokens must hold at
    /// least one element.
    /// </summary>
    public string? Validate(Player player, string[] tokens)
    {
        var root = tokens[0].ToLowerInvariant();
        if (root is not ("revier" or MetaKey)) return null;
        var action = (tokens.ElementAtOrDefault(1) ?? "").ToLowerInvariant();
        return action is "trace" or "sabotage" or "block"
            ? "Gegneraktionen brauchen einen erarbeiteten Zugang und ein sichtbares Gegenmittel. Nutze revier isolate [IP] oder revier restore [IP]."
            : null;
    }

    /// <summary>
    /// Assumes the caller has already matched the root token; the action is the second token and
    /// defaults to "status". An unknown action returns the help line as a successful reply.
    /// </summary>
    public CommandResult Execute(Player player, string[] tokens)
    {
        var action = (tokens.ElementAtOrDefault(1) ?? "status").ToLowerInvariant();
        return action switch
        {
            "list" or "status" => Status(player, tokens.ElementAtOrDefault(2)),
            "open" => Open(player, tokens.ElementAtOrDefault(2)),
            "close" or "end" => Close(player, tokens.ElementAtOrDefault(2)),
            "expose" => Expose(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "conceal" => Conceal(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "raid" => Raid(player, tokens.ElementAtOrDefault(2)),
            "retreat" or "withdraw" => Retreat(player),
            "recover" => Recover(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "install" or "plant" => Install(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "probe" or "inspect" => Probe(player, tokens.ElementAtOrDefault(2)),
            "veil" or "tarn" => Toggle(player, tokens.ElementAtOrDefault(2), "veil"),
            "watch" or "sensor" => Toggle(player, tokens.ElementAtOrDefault(2), "sensor"),
            "fallback" => Toggle(player, tokens.ElementAtOrDefault(2), "fallback"),
            "harden" or "wehr" => Toggle(player, tokens.ElementAtOrDefault(2), "harden"),
            "quiet" or "langtarn" => Toggle(player, tokens.ElementAtOrDefault(2), "quiet"),
            "use" => UseImplant(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "seize" or "take" => Seize(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "scrap" or "remove" => Scrap(player, tokens.ElementAtOrDefault(2), tokens.ElementAtOrDefault(3)),
            "isolate" => Isolate(player, tokens.ElementAtOrDefault(2)),
            "restore" => Restore(player, tokens.ElementAtOrDefault(2)),
            _ => Reply(true, "REVIER / revier list · open [id] · expose [id] rack · conceal · raid [id] · retreat · recover · install [IP] relay|compute · probe · veil · watch · fallback · harden · quiet · seize · scrap · isolate · restore · close")
        };
    }

    /// <summary>
    /// A participant who scans a gate learns, at Located level, both hosts and every endpoint
    /// currently exposed in that territory. Scanning an internal node raises it to Examined, and
    /// for hosts the scan may also reveal hidden implants through RevealByScan.
    /// </summary>
    public void Scanned(Player player, NetworkNode node)
    {
        if (RevierCatalog.IsGate(node.Id))
        {
            var slug = RevierCatalog.SlugOf(node.Id);
            if (slug == null || !_territories.TryGetValue(slug, out var territoryG)) return;
            if (!IsParticipant(territoryG, player.Id)) return;
            foreach (var role in new[] { "logistics", "grid" })
                territoryG.Knowledge.Learn(player.Id, RevierCatalog.HostId(slug, role), KnowledgeLevel.Located, "scan " + node.Ip, _state.World.Tick);
            foreach (var ex in territoryG.Exposed)
                territoryG.Knowledge.Learn(player.Id, ex.NodeId, KnowledgeLevel.Located, "scan " + node.Ip, _state.World.Tick);
            Note();
            return;
        }
        // Non-revier nodes, unknown slugs and non-participants are ignored without a reply.
        if (!RevierCatalog.IsInternal(node.Id) || RevierCatalog.SlugOf(node.Id) is not { } slug2 || !_territories.TryGetValue(slug2, out var territory)) return;
        if (!IsParticipant(territory, player.Id)) return;
        territory.Knowledge.Learn(player.Id, node.Id, KnowledgeLevel.Examined, "scan", _state.World.Tick);
        if (RevierCatalog.IsHost(node.Id)) RevealByScan(territory, player, node);
        Note();
    }

    /// <summary>
    /// Exploiting an internal node as a participant adds an "exploit" access grant and Accessible
    /// knowledge. On hosts it also tries to raise the load of the player's relay implant, and
    /// RaiseLoad's null result for a missing relay is ignored here.
    /// </summary>
    public void Accessed(Player player, NetworkNode node)
    {
        if (!RevierCatalog.IsInternal(node.Id) || RevierCatalog.SlugOf(node.Id) is not { } slug || !_territories.TryGetValue(slug, out var territory)) return;
        if (!IsParticipant(territory, player.Id)) return;
        node.Grant(player.Id, "exploit", _state.World.Tick);
        territory.Knowledge.Learn(player.Id, node.Id, KnowledgeLevel.Accessible, "exploit", _state.World.Tick);
        if (RevierCatalog.IsHost(node.Id)) RaiseLoad(territory, player, node, "relay");
        Note();
    }

    /// <summary>
    /// Marks the player absent in every incident that lists them, without removing them. An Active
    /// incident whose attackers are all absent ends at once as a timeout with no winner.
    /// </summary>
    public bool Drop(string playerId)
    {
        var any = false;
        foreach (var territory in _territories.Values)
        {
            var incident = territory.Incident;
            if (incident == null || !incident.Contains(playerId)) continue;
            incident.Absent.Add(playerId);
            any = true;
            if (incident.Phase == RevierIncidentPhase.Active && incident.Attackers.All(incident.Absent.Contains))
                FinishIncident(territory, null, "timeout", "REVIER / Alle Angreifer getrennt. Vorfall endet — kein dauerhafter Besitzwechsel.");
        }
        if (any) Note();
        return any;
    }

    /// <summary>
    /// Order matters: expired implants are marked lost first, then the attack window and protection
    /// phases are checked, then incident ends. Example with window end 600, incident EndsAt 700,
    /// RetreatTicks 20 and ProtectTicks 180: at tick 600 EndsAt drops to 620; at 620 FinishIncident
    /// moves to Resolve until 640 and Protected until 800; at 640 ClearIncident removes the
    /// incident while Protected remains.
    /// </summary>
    public void Tick()
    {
        var now = _state.World.Tick;
        foreach (var territory in _territories.Values)
        {
            ExpireImplants(territory, now);
            if (territory.Phase == RevierPhase.Open && now >= territory.WindowEnds)
            {
                var incident = territory.Incident;
                // During an Active incident the territory stays Open after its window end, and
                // only the incident end is pulled in. Math.Min keeps the earlier value on the
                // following ticks.
                if (incident is { Phase: RevierIncidentPhase.Active }) territory.Incident!.EndsAt = Math.Min(territory.Incident!.EndsAt, now + RetreatTicks);
                else EnterPhase(territory, RevierPhase.Quiet, 0);
            }
            if (territory.Phase == RevierPhase.Protected && now >= territory.ProtectUntil) EnterPhase(territory, RevierPhase.Quiet, 0);
            var incidentEnd = territory.Incident;
            if (incidentEnd != null)
            {
                if (incidentEnd.Phase == RevierIncidentPhase.Active && now >= incidentEnd.EndsAt)
                    FinishIncident(territory, null, "timeout", "REVIER / Vorfallfenster zu. Unentschieden — exponierte Assets bleiben beim Eigentümer.");
                else if (incidentEnd.Phase is RevierIncidentPhase.Resolve or RevierIncidentPhase.Cooldown && now >= incidentEnd.EndsAt)
                    ClearIncident(territory);
            }
        }
        // Runs at most once per AdminPeriod ticks and covers all territories in one pass.
        if (AdminPeriod > 0 && now - _lastAdmin >= AdminPeriod)
        {
            _lastAdmin = now;
            foreach (var territory in _territories.Values) AdminTick(territory);
        }
    }

    /// <summary>
    /// Every territory gets a card, sorted by id. Host rows, alerts, exposed lines, incident and
    /// role come only from the first territory the viewer takes part in, and stay empty or null
    /// when there is none.
    /// </summary>
    public RevierDeskDto View(string viewer)
    {
        var cards = _territories.Values.OrderBy(t => t.Id, StringComparer.Ordinal)
            .Select(PackCard).ToArray();
        var focus = _territories.Values.FirstOrDefault(t => IsParticipant(t, viewer));
        var hosts = focus == null ? (IReadOnlyList<RevierHostDto>)Array.Empty<RevierHostDto>() : PackHosts(focus, viewer);
        var alerts = focus == null ? Array.Empty<string>()
            : focus.Alerts.Where(a => a.PlayerId == viewer).Select(a => a.Text).Reverse().Take(4).Reverse().ToArray();
        var exposed = focus == null ? Array.Empty<string>()
            : focus.Exposed.Where(e => e.OwnerId == viewer || focus.Holders.ContainsKey(viewer))
                .Select(e => e.Kind + " " + (IsParticipant(focus, viewer) ? e.Ip : "exponiert")).ToArray();
        var incident = focus?.Incident is { } current
            ? new RevierIncidentDto(current.Id, current.Phase.ToString(), (int)Math.Max(0, current.EndsAt - _state.World.Tick),
                current.Attackers.Count, current.Defenders.Count, current.Outcome) : null;
        // Holders take precedence over raiders. A participant who is only a defender or only
        // absent gets a null role.
        var role = focus == null ? null : focus.Holders.ContainsKey(viewer) ? "holder"
            : focus.Incident?.Attackers.Contains(viewer) == true ? "raider" : null;
        return new RevierDeskDto(cards, focus?.Id, role, _reports.GetValueOrDefault(viewer), hosts, alerts, exposed, incident, Caps());
    }

    /// <summary>
    /// Merge revier presentation only for a participant with exercised knowledge.
    /// The nodes are reachable through the normal scan/location/access surface and
    /// project with their current knowledge level and role.
    /// </summary>
    public void ProjectNodes(string viewer, List<NodeDto> nodes, List<EdgeDto> edges)
    {
        foreach (var territory in _territories.Values)
        {
            if (!IsParticipant(territory, viewer)) continue;
            // When the viewer is not a known player, currentTarget is null, so no file list is
            // projected.
            var player = _state.Players.GetValueOrDefault(viewer);
            var currentTarget = player?.Connection.TargetIp;
            // Each knowledge entry the viewer holds becomes one copy of its node, redacted by
            // level: the IP appears from Located on, ports from Examined on, and files only while
            // the viewer's connection targets that IP.
            foreach (var (entry, scope) in territory.Knowledge.For(viewer))
            {
                if (!_nodes.TryGetValue(entry.NodeId, out var node)) continue;
                // Gates are left out here because they are public, directory-listed world nodes.
                if (RevierCatalog.IsGate(node.Id)) continue;
                var located = entry.Level >= KnowledgeLevel.Located;
                var access = node.HasAccess(viewer);
                var discovered = entry.Level >= KnowledgeLevel.Examined;
                var dto = StateReplication.ToNodeDto(node);
                nodes.Add(dto with
                {
                    Ip = located ? node.Ip : "",
                    Compromised = access,
                    Discovered = discovered,
                    InDirectory = located,
                    Ports = discovered ? dto.Ports : Array.Empty<PortDto>(),
                    Files = currentTarget == node.Ip ? dto.Files : Array.Empty<FileDto>(),
                    Links = Array.Empty<string>(),
                    Admins = Array.Empty<AdminContactDto>(),
                    Id = node.Id,
                    Knowledge = entry.Level.ToString(),
                    Access = access,
                    Source = entry.Source,
                    Shared = false,
                    Layer = "Revier",
                    LearnedAt = entry.Tick,
                    Role = RevierCatalog.HostRole(node.Id)
                });
            }
        }
    }

    /// <summary>
    /// Saves the version, a snapshot of each territory and the report map, using web JSON defaults.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(new RevierSave(SaveVersion,
        _territories.Values.Select(SaveTerritory).ToArray(), _reports), Json);

    /// <summary>
    /// Throws for null or unsupported data. It rebuilds the world first, then overwrites each saved
    /// territory that still exists in the catalog and skips rows with unknown ids. Reports are
    /// merged into the current map, not replaced.
    /// </summary>
    public void Restore(string json)
    {
        var saved = JsonSerializer.Deserialize<RevierSave>(json, Json);
        if (saved is not { Version: >= 1 and <= SaveVersion })
            throw new InvalidOperationException("Nicht unterstützte Revier-Spielstandversion.");
        EnsureWorld();
        foreach (var (id, report) in saved.Reports ?? new Dictionary<string, string>()) _reports[id] = report;
        foreach (var row in saved.Territories ?? Array.Empty<RevierTerritorySave>())
        {
            if (!_territories.TryGetValue(row.Id, out var territory)) continue;
            // An unreadable phase string falls back to Quiet instead of failing the load.
            if (!Enum.TryParse<RevierPhase>(row.Phase, out var phase)) phase = RevierPhase.Quiet;
            territory.Phase = phase;
            territory.WindowEnds = row.WindowEnds;
            territory.ProtectUntil = row.ProtectUntil;
            // A negative saved alarm is clamped to zero.
            territory.Alarm = Math.Max(0, row.Alarm);
            territory.Holders.Clear();
            foreach (var h in row.Holders ?? Array.Empty<RevierHolderSave>())
                territory.Holders[h.PlayerId] = new RevierHolder(h.PlayerId, h.Alias, h.CrewId);
            territory.Exposed.Clear();
            foreach (var ex in row.Exposed ?? Array.Empty<RevierExposedSave>())
            {
                territory.Exposed.Add(new RevierExposed { AssetId = ex.AssetId, OwnerId = ex.OwnerId, Kind = ex.Kind, NodeId = ex.NodeId, Ip = ex.Ip, Isolated = ex.Isolated });
                // Exposed endpoints are placed again under their saved IPs; PlaceExposed skips any
                // id that is already placed.
                PlaceExposed(territory, ex.AssetId, ex.Ip);
            }
            territory.Implants.Clear();
            foreach (var saveImp in row.Implants ?? Array.Empty<RevierImplantSave>())
            {
                var implant = new RevierImplant { Id = saveImp.Id, HostId = saveImp.HostId, ActorId = saveImp.ActorId, Kind = saveImp.Kind,
                    Veil = saveImp.Veil, Sensor = saveImp.Sensor, Fallback = saveImp.Fallback, Harden = saveImp.Harden, Quiet = saveImp.Quiet,
                    Load = saveImp.Load, Isolated = saveImp.Isolated, Lost = saveImp.Lost, HardTried = saveImp.HardTried, ExpiresAt = saveImp.ExpiresAt };
                foreach (var f in saveImp.FoundBy ?? Array.Empty<string>()) implant.FoundBy.Add(f);
                territory.Implants.Add(implant);
            }
            territory.Alerts.Clear();
            foreach (var a in row.Alerts ?? Array.Empty<RevierAlertSave>()) territory.Alerts.Add(a);
            territory.Locks.Clear();
            // Locks are rebuilt with the same LockKey format used at runtime, so Recover's prefix
            // and suffix matching keeps working.
            foreach (var lk in row.Locks ?? Array.Empty<RevierLockSave>()) territory.Locks[LockKey(lk.ActorId, lk.HostId, lk.Kind)] = lk.Until;
            territory.Knowledge.Import(row.Knowledge);
            // Saved access grants are replayed onto current nodes, and grants for nodes that no
            // longer exist are dropped.
            foreach (var grant in row.Access ?? Array.Empty<RevierAccessSave>())
                if (_nodes.TryGetValue(grant.NodeId, out var node)) node.Grant(grant.ActorId, grant.Source, grant.Tick);
            territory.AdminLog.Clear();
            foreach (var line in row.AdminLog ?? Array.Empty<string>()) territory.AdminLog.Add(line);
            var incident = row.Incident;
            // The incident is rebuilt only when its phase string parses; otherwise the territory's
            // existing Incident value is left as it was.
            if (incident != null && Enum.TryParse<RevierIncidentPhase>(incident.Phase, out var iphase))
            {
                territory.Incident = new RevierIncident { Id = incident.Id, Phase = iphase, EndsAt = incident.EndsAt, Outcome = incident.Outcome };
                foreach (var a in incident.Attackers) territory.Incident.Attackers.Add(a);
                foreach (var d in incident.Defenders) territory.Incident.Defenders.Add(d);
                foreach (var ab in incident.Absent ?? Array.Empty<string>()) territory.Incident.Absent.Add(ab);
            }
        }
    }

    /// <summary>
    /// With a known id, only that territory's card is printed. First cannot miss, because
    /// EnsureWorld created a territory, and thus a card, for every catalog entry. Without an id,
    /// all cards are listed, followed by the player's pending report.
    /// </summary>
    private CommandResult Status(Player player, string? id)
    {
        var dto = View(player.Id);
        var def = RevierCatalog.Find(id);
        if (def != null)
        {
            var card = dto.Territories.First(c => c.Id == def.Id);
            return Reply(true, $"{card.Name} [{card.Phase}] Tor {card.GateIp} · Halter {card.Holders}/{MaxHolders} · exponiert {card.Exposed}/{MaxExposed} · Vorfälle {card.Incidents} · Band {card.Band} · Alarm {card.Alarm} · {card.SecondsLeft}s");
        }
        var lines = dto.Territories.Select(c => $"{c.Id}: {c.Name} [{c.Phase}] Tor {c.GateIp} · {c.SecondsLeft}s · Halter {c.Holders} · exponiert {c.Exposed}");
        return Reply(true, "REVIERE / " + string.Join(" · ", lines) + (dto.Report is { Length: > 0 } r ? " " + r : ""));
    }

    /// <summary>
    /// Each successful Open restarts the attack window at now plus AttackWindowTicks, even when the
    /// territory is already Open. It also registers or refreshes the holder, grants gate and host
    /// knowledge and clears the player's report. Refused while the territory is Protected or the
    /// player is busy elsewhere.
    /// </summary>
    private CommandResult Open(Player player, string? id)
    {
        var def = RevierCatalog.Find(id);
        if (def == null) return Reply(false, "revier open harbor | gridlane");
        if (BusyElsewhere(player.Id)) return Reply(false, "Erst den laufenden Einsatz oder das Match beenden.");
        var territory = _territories[def.Id];
        if (territory.Phase == RevierPhase.Protected) return Reply(false, "Schutzzeit: nach einem Vorfall beginnt kein neues Angriffsfenster.");
        if (territory.Holders.Count >= MaxHolders && !territory.Holders.ContainsKey(player.Id))
            return Reply(false, $"Halterkontingent voll ({MaxHolders}).");
        territory.Holders[player.Id] = new RevierHolder(player.Id, player.Alias, player.CrewId);
        EnterPhase(territory, RevierPhase.Open, AttackWindowTicks);
        GrantHolderKnowledge(territory, player.Id);
        _reports.Remove(player.Id);
        Note();
        return Reply(true, $"{def.Name} geöffnet für {AttackWindowTicks}s. Nur ausdrücklich exponierte Assets und die NPC-Hosts sind angreifbar — nicht deine Privatwelt.");
    }

    /// <summary>
    /// Only holders may close, and not during an Active incident. Quiet resets WindowEnds to 0,
    /// while implants keep running until their own expiry.
    /// </summary>
    private CommandResult Close(Player player, string? id)
    {
        var def = RevierCatalog.Find(id);
        if (def == null) return Reply(false, "revier close harbor | gridlane");
        var territory = _territories[def.Id];
        if (!territory.Holders.ContainsKey(player.Id)) return Reply(false, "Nur ein Halter schließt das Fenster.");
        var incident = territory.Incident;
        if (incident is { Phase: RevierIncidentPhase.Active })
            return Reply(false, "Laufender Vorfall endet am angezeigten Ende. Rückzug: revier retreat.");
        EnterPhase(territory, RevierPhase.Quiet, 0);
        Note();
        return Reply(true, def.Name + " geschlossen. Keine neuen Vorfälle. Installationen laufen bis zum Betriebsfenster aus.");
    }

    /// <summary>
    /// Exposes only the player's personal rack from the yard. The private-world keywords are
    /// rejected before the general check so they get a more specific message. The new endpoint gets
    /// a fresh IP, a placed node and Examined knowledge for its owner. The reply uses the first
    /// eight characters of the rack id, so shorter ids would throw.
    /// </summary>
    private CommandResult Expose(Player player, string? id, string? what)
    {
        var def = RevierCatalog.Find(id);
        if (def == null) return Reply(false, "revier expose harbor rack");
        var territory = _territories[def.Id];
        if (!territory.Holders.ContainsKey(player.Id)) return Reply(false, "Nur ein Halter exponiert ausgewählte Endpunkte.");
        what = (what ?? "rack").Trim().ToLowerInvariant();
        if (what is "pc" or "world" or "privat" or "rig" or "lager") return Reply(false, "Die Privatwelt, das Rig-Lager und das Konto bleiben geschlossen.");
        if (what is not ("rack" or "server" or "host")) return Reply(false, "Nur ausdrücklich gewählte Racks: revier expose [id] rack.");
        if (territory.Exposed.Count >= MaxExposed) return Reply(false, $"Expositions-Kontingent voll ({MaxExposed}).");
        var rack = _state.Alpha?.Yard.PersonalOf(player.Id);
        if (rack == null) return Reply(false, "Kein persönliches Rack zum Exponieren. Crew- oder Privatwelt werden nicht stillschweigend geöffnet.");
        if (territory.Exposed.Any(e => e.AssetId == rack.Id)) return Reply(false, "Dieses Rack ist hier bereits exponiert.");
        var ip = AllocateExposedIp(territory);
        var nodeId = RevierCatalog.ExposedId(def.Id, rack.Id);
        territory.Exposed.Add(new RevierExposed { AssetId = rack.Id, OwnerId = player.Id, Kind = "rack", NodeId = nodeId, Ip = ip });
        PlaceExposed(territory, rack.Id, ip);
        territory.Knowledge.Learn(player.Id, nodeId, KnowledgeLevel.Examined, "expose", _state.World.Tick);
        Note();
        return Reply(true, $"Rack {rack.Id[..8]} exponiert auf {ip}. Nur dieser Endpunkt ist im Fenster angreifbar — das Kauf-Asset bleibt Besitz.");
    }

    /// <summary>
    /// "rack" picks the player's first exposed row; any other text is matched as an ordinal prefix
    /// of the asset id. The node leaves the world through DropExposed before the row is removed,
    /// and this is refused during an Active incident.
    /// </summary>
    private CommandResult Conceal(Player player, string? id, string? what)
    {
        var def = RevierCatalog.Find(id);
        if (def == null) return Reply(false, "revier conceal harbor rack");
        var territory = _territories[def.Id];
        if (!territory.Holders.ContainsKey(player.Id)) return Reply(false, "Nur ein Halter zieht die Exposition zurück.");
        var incident = territory.Incident;
        if (incident is { Phase: RevierIncidentPhase.Active }) return Reply(false, "Kein sofortiges Wegklicken einer bereits exponierten Ressource während des Vorfalls.");
        what = (what ?? "rack").Trim().ToLowerInvariant();
        // Only the player's own rows are considered, so another holder's exposed rack cannot be
        // withdrawn here.
        var row = territory.Exposed.FirstOrDefault(e => e.OwnerId == player.Id && (what == "rack" || e.AssetId.StartsWith(what, StringComparison.Ordinal)));
        if (row == null) return Reply(false, "Kein eigenes exponiertes Rack.");
        DropExposed(row);
        territory.Exposed.Remove(row);
        Note();
        return Reply(true, "Exposition beendet. Das Kauf-Asset bleibt im Rack-Register.");
    }

    /// <summary>
    /// Checks run in order: busy elsewhere, open and unexpired window, protection, not a holder.
    /// After that the player either joins the Active incident or opens a new one.
    /// </summary>
    private CommandResult Raid(Player player, string? id)
    {
        var def = RevierCatalog.Find(id);
        if (def == null) return Reply(false, "revier raid harbor | gridlane");
        if (BusyElsewhere(player.Id)) return Reply(false, "Erst den laufenden Einsatz oder das Match beenden.");
        var territory = _territories[def.Id];
        if (territory.Phase != RevierPhase.Open || _state.World.Tick >= territory.WindowEnds) return Reply(false, "Kein gültiges Angriffsfenster.");
        if (territory.Phase == RevierPhase.Protected || _state.World.Tick < territory.ProtectUntil) return Reply(false, "Schutzzeit: nach einem Vorfall beginnt kein neuer Angriff.");
        if (territory.Holders.ContainsKey(player.Id)) return Reply(false, "Halter greifen das eigene Revier nicht an.");
        var incident = territory.Incident;
        if (incident is { Phase: RevierIncidentPhase.Active })
        {
            if (incident.Attackers.Contains(player.Id)) return Reply(false, "Du bist bereits in diesem Vorfall.");
            if (incident.Attackers.Count >= MaxRaiders) return Reply(false, $"Angreiferkontingent voll ({MaxRaiders}).");
            incident.Attackers.Add(player.Id);
            // Taking the player out of Absent makes a returning attacker count as present again
            // for Drop's all-absent check.
            incident.Absent.Remove(player.Id);
            Note();
            return Reply(true, $"Vorfall {def.Name}: Angreifer {incident.Attackers.Count}/{MaxRaiders}. Scanne das öffentliche Tor.");
        }
        // The world quota is checked only when a new incident would start; joining an existing
        // Active incident skips it.
        if (WorldIncidents() >= MaxWorldIncidents) return Reply(false, $"Weltweites Vorfall-Kontingent voll ({MaxWorldIncidents}). Kapazität vor größeren Teilnehmerzahlen.");
        if (territory.Incident != null) return Reply(false, "Höchstens ein Vorfall je Revier.");
        territory.Incident = new RevierIncident { Id = Guid.NewGuid().ToString("N"), Phase = RevierIncidentPhase.Active, EndsAt = _state.World.Tick + IncidentTicks };
        territory.Incident.Attackers.Add(player.Id);
        // Defenders are the holders at the moment the incident starts; holders added later are not
        // added as defenders.
        foreach (var h in territory.Holders.Keys) territory.Incident.Defenders.Add(h);
        _reports.Remove(player.Id);
        Note();
        return Reply(true, $"{def.Name}: Vorfall eröffnet ({IncidentTicks}s). Scanne das öffentliche Tor. Private Welten bleiben geschlossen.");
    }

    /// <summary>
    /// Attackers withdraw one at a time, and the last one out ends the incident with no winner. A
    /// defender (or absent member) who retreats ends the incident at once, and their player id is
    /// appended to every member's report as winner.
    /// </summary>
    private CommandResult Retreat(Player player)
    {
        var territory = _territories.Values.FirstOrDefault(t => t.Incident is { } i && i.Contains(player.Id));
        var incident = territory?.Incident;
        if (incident is not { Phase: RevierIncidentPhase.Active }) return Reply(false, "Kein aktiver Vorfall zum Rückzug.");
        if (incident.Attackers.Contains(player.Id))
        {
            incident.Attackers.Remove(player.Id);
            incident.Absent.Add(player.Id);
            if (incident.Attackers.Count == 0) FinishIncident(territory!, null, "retreat", "REVIER / Angreifer haben sich zurückgezogen. Exponierte Assets und Kaufbesitz bleiben.");
            else Note();
            return Reply(true, "Rückzug. Temporäre Zugänge enden; Inventar, Rack und Konto bleiben.");
        }
        FinishIncident(territory!, player.Id, "retreat", "REVIER / Verteidigung räumt den Vorfall. Wiederherstellung beginnt.");
        return Reply(true, "Vorfall beendet. Schutzzeit beginnt. Kauf-Assets bleiben.");
    }

    /// <summary>
    /// Clears every lock of this player in the territory, on any host, filtered by kind when one is
    /// given. Keys are "actor|host|kind", so the prefix picks the actor and the suffix picks the
    /// kind. The flat 40 CR fee is charged once however many locks are removed, and expired locks
    /// count as open too.
    /// </summary>
    private CommandResult Recover(Player player, string? id, string? kindText)
    {
        var def = RevierCatalog.Find(id);
        if (def == null) return Reply(false, "revier recover harbor relay|compute");
        var territory = _territories[def.Id];
        var kind = RivalNpc.ParseKind(kindText);
        if (kindText is { Length: > 0 } && kind == null) return Reply(false, "revier recover [id] relay | compute");
        var keys = territory.Locks.Where(pair => pair.Key.StartsWith(player.Id + "|", StringComparison.Ordinal)
            && (kind == null || pair.Key.EndsWith("|" + kind, StringComparison.Ordinal))).ToArray();
        if (keys.Length == 0) return Reply(false, "Keine Wiederherstellung offen.");
        if (player.Money < 40) return Reply(false, $"Gedeckelte Recovery-Gebühr {40} CR fehlt. Kauf-Assets bleiben unberührt.");
        player.Money -= 40;
        foreach (var (key, _) in keys) territory.Locks.Remove(key);
        Note();
        return Reply(true, $"Wiederherstellung ({40} CR). Installationen können neu eingerichtet werden. Besitzstände unverändert.");
    }

    /// <summary>
    /// Checks run in order: known host, participation, own access, valid kind, per-host count, no
    /// duplicate kind, no active lock, capacity. The owner goes into FoundBy, so the owner's own
    /// implant is visible to them from the start.
    /// </summary>
    private CommandResult Install(Player player, string? ip, string? kindText)
    {
        var host = LocateHost(player, ip ?? "");
        if (host == null) return Reply(false, "Nur ein bekannter NPC-Host im Revier nimmt Implantate.");
        var (territory, node) = host.Value;
        if (!IsParticipant(territory, player.Id)) return Reply(false, "Teilnahme ausdrücklich nötig.");
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne eigenen Zugang keine Installation.");
        var kind = RivalNpc.ParseKind(kindText);
        if (kind == null) return Reply(false, "revier install [IP] relay | compute");
        if (OnHost(territory, node.Id).Count(i => i.ActorId == player.Id) >= MaxImplantsPerActorHost)
            return Reply(false, $"Höchstens {MaxImplantsPerActorHost} aktive Installationen je Akteur und Host.");
        if (OnHost(territory, node.Id).Any(i => i.ActorId == player.Id && i.Kind == kind))
            return Reply(false, "Du hast diesen Dienst hier bereits eingerichtet.");
        if (Locked(territory, player.Id, node.Id, kind)) return Reply(false, "Wiederherstellung läuft. revier recover [id] [typ] nach der Sperre oder gegen Gebühr.");
        var implant = NewImplant(territory, player, node.Id, kind);
        // The new implant is not in Implants yet, so Fits is given the live implants plus the
        // candidate.
        if (!RevierRules.Fits(OnHost(territory, node.Id), implant))
            return Reply(false, "Kapazität voll: NPC-Grundlast plus reservierte Dienste dürfen den Host nicht überschreiten.");
        implant.FoundBy.Add(player.Id);
        territory.Implants.Add(implant);
        Note();
        return Reply(true, $"{RivalNpc.KindLabel(kind)} im {RevierCatalog.HostLabel(node.Id)} eingerichtet. Betriebsfenster {OperateTicks}s. Fremde sehen es erst nach Untersuchung.");
    }

    /// <summary>
    /// Only implants the player cannot yet see are tested with ProbeReveals. A newly found implant
    /// is added to FoundBy, and its owner is warned if it carries a sensor. Foreign implants
    /// already known are listed again, and the player's own are skipped.
    /// </summary>
    private CommandResult Probe(Player player, string? ip)
    {
        var host = LocateHost(player, ip ?? "");
        if (host == null) return Reply(false, "Nur ein bekannter NPC-Host lässt sich untersuchen.");
        var (territory, node) = host.Value;
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang keine konkrete Spur.");
        var report = new List<string>();
        foreach (var implant in OnHost(territory, node.Id))
        {
            if (implant.VisibleTo(player.Id)) { if (implant.ActorId != player.Id) report.Add(RivalNpc.KindLabel(implant.Kind) + " (bereits bekannt)"); continue; }
            if (!RevierRules.ProbeReveals(implant)) continue;
            implant.FoundBy.Add(player.Id);
            report.Add(RivalNpc.KindLabel(implant.Kind) + " — fremde Installation");
            WarnSensors(territory, implant, player, RevierCatalog.HostLabel(node.Id) + ": Untersuchung hat eine Spur gefunden.");
        }
        Note();
        return report.Count == 0 ? Reply(true, "Untersuchung: keine konkrete fremde Spur. Längere Tarnung oder fehlende Last verdeckt den Dienst.") : Reply(true, "Untersuchung: " + string.Join("; ", report) + ".");
    }

    /// <summary>
    /// Applies the flag to the player's first implant on the host that lacks it, or to the first
    /// one if all have it. If RevierRules.Fits rejects the result, all five flags are put back from
    /// the snapshot. This method sets flags and never clears them.
    /// </summary>
    private CommandResult Toggle(Player player, string? ip, string mode)
    {
        var host = LocateHost(player, ip ?? "");
        if (host == null) return Reply(false, "Nur auf einem eigenen NPC-Dienst.");
        var (territory, node) = host.Value;
        var own = OnHost(territory, node.Id).Where(i => i.ActorId == player.Id).ToArray();
        if (own.Length == 0) return Reply(false, "Kein eigenes Implantat auf diesem Host.");
        var implant = own.FirstOrDefault(i => mode switch { "veil" => !i.Veil, "sensor" => !i.Sensor, "fallback" => !i.Fallback, "harden" => !i.Harden, _ => !i.Quiet }) ?? own[0];
        var flags = CloneFlags(implant);
        switch (mode)
        {
            case "veil": implant.Veil = true; break;
            case "sensor": implant.Sensor = true; break;
            case "fallback": implant.Fallback = true; break;
            case "harden": implant.Harden = true; break;
            default: implant.Quiet = true; break;
        }
        if (!RevierRules.Fits(OnHost(territory, node.Id), implant))
        {
            RestoreFlags(implant, flags);
            return Reply(false, "Kapazität voll: NPC-Grundlast plus reservierte Dienste dürfen den Host nicht überschreiten.");
        }
        Note();
        return Reply(true, mode switch
        {
            "veil" => "Tarnmodus aktiv. Lastspuren sind gedämpft, die Leistung bleibt begrenzt.",
            "sensor" => "Sensor aktiv. Untersuchung oder Übernahme löst eine Warnung aus.",
            "fallback" => "Fallback-Weg vorbereitet. Bei Isolation oder Verlust bleibt ein Ausweichhop nutzbar.",
            "harden" => "Längerfristige Abwehr: die erste Übernahme scheitert, der Dienst bleibt haltbar.",
            _ => "Längerfristige Tarnung: Untersuchung braucht Last oder einen zweiten Blick."
        });
    }

    /// <summary>
    /// RaiseLoad does all the work; a null result covers both a missing free implant of that kind
    /// and a load rise that breaks capacity.
    /// </summary>
    private CommandResult UseImplant(Player player, string? ip, string? kindText)
    {
        var host = LocateHost(player, ip ?? "");
        if (host == null) return Reply(false, "Nur ein bekannter NPC-Host.");
        var (territory, node) = host.Value;
        var kind = RivalNpc.ParseKind(kindText);
        if (kind == null) return Reply(false, "revier use [IP] relay | compute");
        if (RaiseLoad(territory, player, node, kind) == null)
            return Reply(false, "Kein eigener, freier Dienst dieses Typs — oder die Last würde die Kapazität sprengen.");
        Note();
        return Reply(true, RivalNpc.KindLabel(kind) + " unter Last. Band: " + RevierRules.Band(OnHost(territory, node.Id)) + ".");
    }

    /// <summary>
    /// Transfers a visible foreign implant of the requested kind to the player. A hardened implant
    /// blocks the first attempt and sets HardTried, so the second attempt succeeds. On transfer the
    /// previous owner gets a recovery lock, a warning and, if Fallback is set, knowledge of the
    /// other host.
    /// </summary>
    private CommandResult Seize(Player player, string? ip, string? kindText)
    {
        var host = LocateHost(player, ip ?? "");
        if (host == null) return Reply(false, "Nur ein untersuchter NPC-Dienst.");
        var (territory, node) = host.Value;
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne ausreichenden Zugang keine Übernahme.");
        var kind = RivalNpc.ParseKind(kindText);
        if (kind == null) return Reply(false, "revier seize [IP] relay | compute");
        if (OnHost(territory, node.Id).Any(i => i.ActorId == player.Id && i.Kind == kind))
            return Reply(false, "Du reservierst diesen Dienst hier bereits. Keine doppelte Kapazität.");
        var target = OnHost(territory, node.Id).FirstOrDefault(i => i.Kind == kind && i.VisibleTo(player.Id) && i.ActorId != player.Id);
        if (target == null) return Reply(false, "Keine entdeckte fremde Dienstkapazität dieses Typs.");
        if (target.Harden && !target.HardTried)
        {
            target.HardTried = true;
            WarnOwner(territory, target.ActorId, RevierCatalog.HostLabel(node.Id) + ": gehärtete Abwehr hat eine Übernahme abgewiesen.");
            Note();
            return Reply(false, "Abwehr hält. Die Installation ist gehärtet — ein weiterer Versuch braucht erneut Zugang.");
        }
        var previous = target.ActorId;
        LockRecover(territory, previous, node.Id, kind);
        WarnOwner(territory, previous, RevierCatalog.HostLabel(node.Id) + ": " + RivalNpc.KindLabel(kind) + " übernommen. Kauf-Assets bleiben.");
        ArmFallback(territory, previous, target);
        // The transferred implant keeps its Id, Load, flags and ExpiresAt. Isolated and HardTried
        // are reset, so a hardened implant blocks the next seizure attempt again.
        target.ActorId = player.Id;
        target.Isolated = false;
        target.HardTried = false;
        target.FoundBy.Add(player.Id);
        Note();
        return Reply(true, RivalNpc.KindLabel(kind) + " übernommen. Der andere Zugang bleibt; Inventar und gekaufte Server bleiben.");
    }

    /// <summary>
    /// Removes an implant that is either the player's own or visible to them and found by them.
    /// Lost implants stay in Implants, but OnHost skips them. The previous owner gets a recovery
    /// lock, even when that owner is the player scrapping it.
    /// </summary>
    private CommandResult Scrap(Player player, string? ip, string? kindText)
    {
        var host = LocateHost(player, ip ?? "");
        if (host == null) return Reply(false, "Nur ein NPC-Host.");
        var (territory, node) = host.Value;
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang kein Entfernen.");
        var kind = RivalNpc.ParseKind(kindText);
        if (kind == null) return Reply(false, "revier scrap [IP] relay | compute");
        var target = OnHost(territory, node.Id).FirstOrDefault(i => i.Kind == kind && (i.ActorId == player.Id || i.VisibleTo(player.Id)));
        if (target == null) return Reply(false, "Kein solches Implantat, das du entfernen darfst.");
        if (target.ActorId != player.Id && !target.FoundBy.Contains(player.Id))
            return Reply(false, "Verdeckte fremde Zugänge musst du erst untersuchen.");
        var previous = target.ActorId;
        target.Lost = true;
        LockRecover(territory, previous, node.Id, kind);
        if (previous != player.Id) WarnOwner(territory, previous, RevierCatalog.HostLabel(node.Id) + ": " + RivalNpc.KindLabel(kind) + " entfernt. Andere Dienste und Inventar bleiben.");
        ArmFallback(territory, previous, target);
        Note();
        return Reply(true, RivalNpc.KindLabel(kind) + " entfernt. Nur dessen Rechte enden — Kauf-Assets, sichere Dienste und Inventare bleiben.");
    }

    /// <summary>
    /// On an exposed endpoint this works only during an Active incident and needs access to that
    /// node. On a host it isolates every visible foreign implant at once, warning sensor owners and
    /// arming fallbacks for each one.
    /// </summary>
    private CommandResult Isolate(Player player, string? ip)
    {
        var host = LocateAny(player, ip ?? "");
        if (host == null) return Reply(false, "Nur ein bekannter Revier-Knoten.");
        var (territory, node) = host.Value;
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang kein Isolieren.");
        if (RevierCatalog.IsExposed(node.Id))
        {
            var row = territory.Exposed.FirstOrDefault(e => e.NodeId == node.Id);
            if (row == null) return Reply(false, "Kein exponierter Endpunkt.");
            var incident = territory.Incident;
            if (incident is not { Phase: RevierIncidentPhase.Active }) return Reply(false, "Exponierte Endpunkte nur im Vorfall isolieren.");
            row.Isolated = true;
            WarnOwner(territory, row.OwnerId, "Exponierter Endpunkt isoliert. Das Kauf-Rack bleibt Besitz.");
            Note();
            return Reply(true, "Exponierter Endpunkt isoliert. Das zugehörige Kauf-Asset bleibt im Register.");
        }
        var others = OnHost(territory, node.Id).Where(i => i.ActorId != player.Id && i.VisibleTo(player.Id)).ToArray();
        if (others.Length == 0) return Reply(false, "Keine entdeckte fremde Dienstkapazität zum Isolieren.");
        foreach (var other in others)
        {
            other.Isolated = true;
            WarnSensors(territory, other, player, RevierCatalog.HostLabel(node.Id) + ": Dienst isoliert.");
            ArmFallback(territory, other.ActorId, other);
        }
        Note();
        return Reply(true, RevierCatalog.HostLabel(node.Id) + ": fremder Dienst isoliert.");
    }

    /// <summary>
    /// Only the owner can reopen an exposed endpoint. On a host this reopens every isolated implant
    /// visible to the player, including other players' implants.
    /// </summary>
    private CommandResult Restore(Player player, string? ip)
    {
        var host = LocateAny(player, ip ?? "");
        if (host == null) return Reply(false, "Nur ein bekannter Revier-Knoten.");
        var (territory, node) = host.Value;
        if (!node.HasAccess(player.Id)) return Reply(false, "Ohne Zugang kein Wiederherstellen.");
        if (RevierCatalog.IsExposed(node.Id))
        {
            var row = territory.Exposed.FirstOrDefault(e => e.NodeId == node.Id && e.OwnerId == player.Id);
            if (row == null) return Reply(false, "Nur der Eigentümer stellt den exponierten Endpunkt wieder her.");
            row.Isolated = false;
            Note();
            return Reply(true, "Exponierter Endpunkt wieder offen. Besitz unverändert.");
        }
        var others = OnHost(territory, node.Id).Where(i => i.Isolated && i.VisibleTo(player.Id)).ToArray();
        if (others.Length == 0) return Reply(false, "Kein isolierter Dienst auf diesem Host.");
        foreach (var other in others) other.Isolated = false;
        Note();
        return Reply(true, RevierCatalog.HostLabel(node.Id) + " wieder offen.");
    }

    // ---------------------------------------------------------------- admin

    private void AdminTick(RevierTerritory territory)
    {
        foreach (var role in new[] { "logistics", "grid" })
        {
            var hostId = RevierCatalog.HostId(territory.Id, role);
            var implants = OnHost(territory, hostId).ToArray();
            var pressure = implants.Sum(i => i.Load) + implants.Count(i => i.FoundBy.Count > 1);
            var level = pressure >= 5 ? 3 : pressure >= 3 ? 2 : pressure >= 1 ? 1 : 0;
            territory.Alarm = Math.Max(territory.Alarm, level);
            if (level >= 1) LogAdmin(territory, $"{RevierCatalog.HostLabel(hostId)}: NPC-Admin untersucht Lastspuren (Stufe {level}).");
            if (level >= 2)
            {
                var loud = implants.Where(i => !i.Veil && i.Load >= 1 && !i.Isolated).OrderByDescending(i => i.Load).FirstOrDefault();
                if (loud != null)
                {
                    loud.Isolated = true;
                    WarnOwner(territory, loud.ActorId, RevierCatalog.HostLabel(hostId) + ": NPC-Admin hat den lauten Dienst isoliert.");
                    LogAdmin(territory, RevierCatalog.HostLabel(hostId) + ": Patch — lautes Implantat isoliert.");
                }
            }
            // At level 3 the host drops access entries keyed by each current incident attacker's
            // id; with no incident, nothing is removed, though the log line is still written.
            if (level >= 3 && _nodes.TryGetValue(hostId, out var node))
            {
                var keys = territory.Incident?.Attackers ?? new HashSet<string>();
                foreach (var key in keys) node.Access.Remove(key);
                LogAdmin(territory, RevierCatalog.HostLabel(hostId) + ": Zugang rotiert. Installationen bleiben, fremde Rechte enden.");
            }
        }
        Note();
    }

    /// <summary>
    /// An ExpiresAt of 0 means no expiry. The snapshot taken by ToArray lets the loop change
    /// implant state while iterating.
    /// </summary>
    private void ExpireImplants(RevierTerritory territory, long now)
    {
        foreach (var implant in territory.Implants.Where(i => !i.Lost && i.ExpiresAt > 0 && now >= i.ExpiresAt).ToArray())
        {
            implant.Lost = true;
            LockRecover(territory, implant.ActorId, implant.HostId, implant.Kind);
            WarnOwner(territory, implant.ActorId, RevierCatalog.HostLabel(implant.HostId) + ": Betriebsfenster abgelaufen. Kauf-Assets bleiben.");
        }
    }

    /// <summary>
    /// Does nothing when there is no incident or it is already in Resolve, so repeated calls from
    /// Tick, Drop and Retreat do not reset the timers. Every member gets the report, exposed
    /// endpoints are reopened, and the territory turns Protected.
    /// </summary>
    private void FinishIncident(RevierTerritory territory, string? winner, string outcome, string report)
    {
        var incident = territory.Incident;
        if (incident == null || incident.Phase == RevierIncidentPhase.Resolve) return;
        incident.Outcome = outcome;
        incident.Phase = RevierIncidentPhase.Resolve;
        incident.EndsAt = _state.World.Tick + RetreatTicks;
        foreach (var id in incident.Attackers.Concat(incident.Defenders).Distinct()) _reports[id] = report + (winner == null ? "" : " " + winner);
        foreach (var ex in territory.Exposed) ex.Isolated = false;
        EnterPhase(territory, RevierPhase.Protected, ProtectTicks);
        Note();
    }

    /// <summary>
    /// Finished incidents leave the territory Protected, so Quiet is entered here only when
    /// protection has already ended.
    /// </summary>
    private void ClearIncident(RevierTerritory territory)
    {
        territory.Incident = null;
        if (territory.Phase != RevierPhase.Protected) EnterPhase(territory, RevierPhase.Quiet, 0);
        Note();
    }

    /// <summary>
    /// Open sets WindowEnds and Protected sets ProtectUntil. Quiet zeroes WindowEnds but leaves
    /// ProtectUntil, which Raid still checks against the current tick.
    /// </summary>
    private void EnterPhase(RevierTerritory territory, RevierPhase phase, int ticks)
    {
        territory.Phase = phase;
        if (phase == RevierPhase.Open) territory.WindowEnds = _state.World.Tick + ticks;
        if (phase == RevierPhase.Protected) territory.ProtectUntil = _state.World.Tick + ticks;
        if (phase == RevierPhase.Quiet) { territory.WindowEnds = 0; }
    }

    private void PlaceGate(RevierCatalog.Def def)
    {
        var id = RevierCatalog.GateId(def.Id);
        // Rebuilds the gate when either map is missing it, so a node lost from the world map is
        // placed again.
        if (_nodes.ContainsKey(id) && _state.World.Nodes.ContainsKey(def.GateIp)) return;
        var node = new NetworkNode(def.GateIp, def.Name + " / Tor", NodeKind.Proxy, Difficulty: 1, Bootstrap: false, id)
        {
            Description = def.Brief,
            Company = def.Name,
            Role = "Gateway",
            IsPublic = true,
            HasLogging = false,
            InDirectory = true
        };
        node.Ports.Add(new Port(443, "vpn", true, false));
        node.Ports.Add(new Port(22, "ssh", true, true));
        Place(node);
    }

    private void PlaceHost(RevierCatalog.Def def, string role, string ip, string name)
    {
        var id = RevierCatalog.HostId(def.Id, role);
        // Same rule as PlaceGate: the host is created and placed unless its id and its catalog IP
        // are both present already.
        if (_nodes.ContainsKey(id) && _state.World.Nodes.ContainsKey(ip)) return;
        var node = new NetworkNode(ip, name, NodeKind.Server, Difficulty: 2, Bootstrap: true, id)
        {
            Description = "Neutraler NPC-Host mit reservierter Grundlast. Implantate nur mit eigenem Zugang; fremde Installationen bleiben verdeckt. Kein Kauf-Asset.",
            Company = def.Name,
            Role = role,
            LoginProtected = true,
            HasLogging = true
        };
        node.Ports.Add(new Port(22, "archive-ssh", true, true));
        Place(node);
    }

    private void PlaceExposed(RevierTerritory territory, string assetId, string ip)
    {
        var id = RevierCatalog.ExposedId(territory.Id, assetId);
        // Checks only the id map, unlike gate and host, so a restored endpoint keeps its first
        // placement.
        if (_nodes.ContainsKey(id)) return;
        var node = new NetworkNode(ip, "Exponierter Rack-Endpunkt", NodeKind.Server, Difficulty: 2, Bootstrap: true, id)
        {
            Description = "Ausdrücklich exponierter Einsatz-Endpunkt. Das zugehörige Kauf-Rack bleibt Besitz und wird hier nicht gelöscht.",
            Role = "exposed",
            LoginProtected = true
        };
        node.Ports.Add(new Port(22, "ssh", true, true));
        Place(node);
    }

    private void DropExposed(RevierExposed row)
    {
        // Does nothing if the endpoint was never placed; otherwise removes it from both maps and
        // reports the id through the forget callback.
        if (!_nodes.Remove(row.NodeId, out var node)) return;
        _state.World.Nodes.Remove(node.Ip);
        _forget(row.NodeId);
    }

    private void Place(NetworkNode node)
    {
        // Writing by IP replaces any node already stored at that address in the world map.
        _state.World.Nodes[node.Ip] = node;
        _nodes[node.Id] = node;
        _index(node);
    }

    /// <summary>
    /// Holders get the gate at Examined level and both hosts at Located level, so Resolve finds the
    /// hosts for them without a scan.
    /// </summary>
    private void GrantHolderKnowledge(RevierTerritory territory, string playerId)
    {
        territory.Knowledge.Learn(playerId, RevierCatalog.GateId(territory.Id), KnowledgeLevel.Examined, "open", _state.World.Tick);
        foreach (var role in new[] { "logistics", "grid" })
            territory.Knowledge.Learn(playerId, RevierCatalog.HostId(territory.Id, role), KnowledgeLevel.Located, "open", _state.World.Tick);
    }

    /// <summary>
    /// Resolve has already confirmed that the slug names a territory and that the player
    /// participates, so the indexer here cannot miss. Gates and exposed endpoints are rejected.
    /// </summary>
    private (RevierTerritory, NetworkNode)? LocateHost(Player player, string ip)
    {
        var node = Resolve(player.Id, ip ?? "");
        if (node == null || !RevierCatalog.IsHost(node.Id)) return null;
        var slug = RevierCatalog.SlugOf(node.Id);
        return slug == null ? null : (_territories[slug], node);
    }

    /// <summary>
    /// Like LocateHost but also accepts exposed endpoints; gates still return null.
    /// </summary>
    private (RevierTerritory, NetworkNode)? LocateAny(Player player, string ip)
    {
        var node = Resolve(player.Id, ip ?? "");
        if (node == null) return null;
        var slug = RevierCatalog.SlugOf(node.Id);
        return slug == null || (!RevierCatalog.IsHost(node.Id) && !RevierCatalog.IsExposed(node.Id))
            ? null : (_territories[slug], node);
    }

    /// <summary>
    /// A lazy query that runs again on every enumeration, so flags or Lost changes made between
    /// uses show up.
    /// </summary>
    private static IEnumerable<RevierImplant> OnHost(RevierTerritory territory, string hostId) =>
        territory.Implants.Where(i => i.HostId == hostId && !i.Lost);

    /// <summary>
    /// The id is made from territory, host role, kind and player id, so reinstalling after a loss
    /// gives the same id as the lost row still kept in Implants.
    /// </summary>
    private RevierImplant NewImplant(RevierTerritory territory, Player player, string hostId, string kind) => new()
    {
        Id = territory.Id + ":" + RevierCatalog.HostRole(hostId) + ":" + kind + ":" + player.Id,
        HostId = hostId, ActorId = player.Id, Kind = kind, ExpiresAt = _state.World.Tick + OperateTicks
    };

    /// <summary>
    /// Picks the player's non-isolated live implant of this kind and raises its Load by one, up to
    /// 2. An implant already at 2 counts as success without a change. If Fits rejects the new load,
    /// the old value is restored and null is returned; for example Load 1 goes to 2 and back to 1.
    /// </summary>
    private RevierImplant? RaiseLoad(RevierTerritory territory, Player player, NetworkNode node, string kind)
    {
        var implant = OnHost(territory, node.Id).FirstOrDefault(i => i.ActorId == player.Id && i.Kind == kind && !i.Isolated);
        if (implant == null) return null;
        if (implant.Load >= 2) return implant;
        var raised = Math.Min(2, implant.Load + 1);
        var previous = implant.Load;
        implant.Load = raised;
        if (!RevierRules.Fits(OnHost(territory, node.Id), implant))
        {
            implant.Load = previous;
            return null;
        }
        return implant;
    }

    /// <summary>Only an examined host may reveal a hidden implant.</summary>
    private void RevealByScan(RevierTerritory territory, Player player, NetworkNode node)
    {
        // RevierRules.ScanReveals decides for each hidden implant; a revealed implant is added to
        // FoundBy and its owner is warned when it carries a sensor.
        foreach (var implant in OnHost(territory, node.Id))
        {
            if (implant.VisibleTo(player.Id)) continue;
            if (!RevierRules.ScanReveals(implant)) continue;
            implant.FoundBy.Add(player.Id);
            WarnSensors(territory, implant, player, RevierCatalog.HostLabel(node.Id) + ": Lastspur sichtbar.");
        }
    }

    /// <summary>
    /// Never warns an owner about their own actions, and warns only for implants with the Sensor
    /// flag.
    /// </summary>
    private void WarnSensors(RevierTerritory territory, RevierImplant implant, Player actor, string text)
    {
        if (implant.ActorId == actor.Id) return;
        if (implant.Sensor) WarnOwner(territory, implant.ActorId, text);
    }

    /// <summary>
    /// The alert list is not trimmed here, and the report replaces any earlier report for that
    /// owner.
    /// </summary>
    private void WarnOwner(RevierTerritory territory, string ownerId, string text)
    {
        territory.Alerts.Add(new RevierAlertSave(ownerId, text, _state.World.Tick));
        _reports[ownerId] = "REVIER / " + text;
    }

    /// <summary>
    /// The other host is chosen by the ":logistics" suffix of the implant's host id. Learning it at
    /// Located level lets Resolve return it to the owner while they remain a participant.
    /// </summary>
    private void ArmFallback(RevierTerritory territory, string ownerId, RevierImplant implant)
    {
        if (!implant.Fallback) return;
        var other = implant.HostId.EndsWith(":logistics", StringComparison.Ordinal)
            ? RevierCatalog.HostId(territory.Id, "grid") : RevierCatalog.HostId(territory.Id, "logistics");
        territory.Knowledge.Learn(ownerId, other, KnowledgeLevel.Located, "fallback", _state.World.Tick);
    }

    /// <summary>
    /// Overwrites any existing lock, so a second loss restarts the full RecoverTicks period.
    /// </summary>
    private void LockRecover(RevierTerritory territory, string actorId, string hostId, string kind) =>
        territory.Locks[LockKey(actorId, hostId, kind)] = _state.World.Tick + RecoverTicks;

    /// <summary>
    /// The comparison is strict, so a lock no longer applies on the exact tick stored as its end.
    /// </summary>
    private bool Locked(RevierTerritory territory, string actorId, string hostId, string kind) =>
        territory.Locks.TryGetValue(LockKey(actorId, hostId, kind), out var until) && until > _state.World.Tick;

    /// <summary>
    /// SaveTerritory splits these keys on '|' to recover actor, host and kind.
    /// </summary>
    private static string LockKey(string actorId, string hostId, string kind) => actorId + "|" + hostId + "|" + kind;

    /// <summary>
    /// Keeps only the newest 12 lines by dropping the oldest one.
    /// </summary>
    private void LogAdmin(RevierTerritory territory, string text)
    {
        territory.AdminLog.Add(text);
        if (territory.AdminLog.Count > 12) territory.AdminLog.RemoveAt(0);
    }

    /// <summary>
    /// Holders, or any attacker or defender of the territory's incident in any phase; absent
    /// members still count.
    /// </summary>
    private bool IsParticipant(RevierTerritory territory, string playerId) =>
        territory.Holders.ContainsKey(playerId) || territory.Incident?.Contains(playerId) == true;

    /// <summary>
    /// Refuses revier actions while the player is busy with an Alpha operation or held by the rival
    /// match.
    /// </summary>
    private bool BusyElsewhere(string playerId) => _state.Alpha?.BusyWithOperation(playerId) == true
        || _state.Alpha?.Rival.Retains(playerId) == true;

    private int WorldIncidents() => _territories.Values.Count(t => t.Incident is { Phase: RevierIncidentPhase.Active });

    /// <summary>
    /// Harbor uses 10.41.1.x, every other territory 10.41.2.x, with the first free host byte
    /// between 10 and 199 compared case-insensitively. When all are taken, the address falls back
    /// to 10.41.9.x, where x in 1..200 comes from the territory id's hash code.
    /// </summary>
    private string AllocateExposedIp(RevierTerritory territory)
    {
        var used = _state.World.Nodes.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var octet = 10; octet < 200; octet++)
        {
            var ip = $"10.41.{(territory.Id == "harbor" ? 1 : 2)}.{octet}";
            if (!used.Contains(ip)) return ip;
        }
        return $"10.41.9.{Math.Abs(territory.Id.GetHashCode()) % 200 + 1}";
    }

    /// <summary>
    /// Seconds left come from WindowEnds while Open, from ProtectUntil while Protected, and are 0
    /// otherwise. The band is computed over every live implant, whoever can see it.
    /// </summary>
    private RevierCardDto PackCard(RevierTerritory territory)
    {
        var def = RevierCatalog.Find(territory.Id)!;
        var left = territory.Phase == RevierPhase.Open ? (int)Math.Max(0, territory.WindowEnds - _state.World.Tick)
            : territory.Phase == RevierPhase.Protected ? (int)Math.Max(0, territory.ProtectUntil - _state.World.Tick) : 0;
        var band = RevierRules.Band(territory.Implants.Where(i => !i.Lost));
        return new RevierCardDto(territory.Id, def.Name, territory.Phase.ToString(), left,
            territory.Holders.Count, territory.Exposed.Count, territory.Incident == null ? 0 : 1,
            def.GateIp, territory.Alarm, band);
    }

    /// <summary>
    /// Capacity in use is summed only over implants visible to the viewer, so different viewers can
    /// see different load on the same host. Unlocated hosts and endpoints get a null IP.
    /// </summary>
    private IReadOnlyList<RevierHostDto> PackHosts(RevierTerritory territory, string viewer)
    {
        var rows = new List<RevierHostDto>();
        foreach (var role in new[] { "logistics", "grid" })
        {
            var id = RevierCatalog.HostId(territory.Id, role);
            if (!_nodes.TryGetValue(id, out var node)) continue;
            var located = territory.Knowledge.Knows(viewer, id, KnowledgeLevel.Located);
            var implants = OnHost(territory, id).Where(i => i.VisibleTo(viewer)).ToArray();
            var used = RevierRules.Used(implants);
            var dto = implants.Select(i => { var c = RevierRules.Cost(i); return new RevierImplantDto(role, i.Kind, i.ActorId == viewer, i.Veil, i.Sensor, i.Fallback, i.Harden, i.Quiet, i.Load, c.Cpu, c.Bw, i.Isolated, RevierRules.BandOf(i), i.ExpiresAt > 0 ? (int)Math.Max(0, i.ExpiresAt - _state.World.Tick) : 0); }).ToArray();
            rows.Add(new RevierHostDto(role, located ? node.Ip : null, used.Cpu, 10, 4, used.Bw, 10, 4, dto));
        }
        foreach (var ex in territory.Exposed)
        {
            var located = territory.Knowledge.Knows(viewer, ex.NodeId, KnowledgeLevel.Located);
            // An isolated exposed endpoint is shown as one pseudo-implant row, so clients can
            // display isolation with the same row type.
            rows.Add(new RevierHostDto("exposed", located ? ex.Ip : null, 0, 0, 0, 0, 0, 0,
                ex.Isolated ? new[] { new RevierImplantDto("exposed", "endpoint", ex.OwnerId == viewer, false, false, false, false, false, 0, 0, 0, true, "exponiert", 0) } : Array.Empty<RevierImplantDto>()));
        }
        return rows;
    }

    private static string[] Caps() => new[]
    {
        $"Reviere {MaxTerritories}", $"Halter {MaxHolders}", $"exponiert {MaxExposed}",
        $"Implantate/Akteur {MaxImplantsPerActorHost}", $"Angreifer {MaxRaiders}",
        $"Vorfälle/Revier {MaxIncidentsPerRevier}", $"Vorfälle/Welt {MaxWorldIncidents}"
    };

    /// <summary>
    /// Access grants are collected from every revier node whose id slug matches this territory,
    /// which covers gates, hosts and exposed endpoints.
    /// </summary>
    private RevierTerritorySave SaveTerritory(RevierTerritory territory)
    {
        RevierHolderSave[] holders = territory.Holders.Values.Select(h => new RevierHolderSave(h.PlayerId, h.Alias, h.CrewId)).ToArray();
        RevierExposedSave[] exposed = territory.Exposed.Select(e => new RevierExposedSave(e.AssetId, e.OwnerId, e.Kind, e.NodeId, e.Ip, e.Isolated)).ToArray();
        RevierImplantSave[] implants = territory.Implants.Select(i => i.Save()).ToArray();
        RevierAlertSave[] alerts = territory.Alerts.ToArray();
        RevierLockSave[] locks = territory.Locks.Select(pair => { var parts = pair.Key.Split('|'); return new RevierLockSave(parts[0], parts.ElementAtOrDefault(1) ?? "", parts.ElementAtOrDefault(2) ?? "", pair.Value); }).ToArray();
        var knowledge = territory.Knowledge.Export();
        RevierAccessSave[] access = _nodes.Where(pair => RevierCatalog.SlugOf(pair.Key) == territory.Id)
            .SelectMany(pair => pair.Value.Access.Values.Select(g => new RevierAccessSave(pair.Key, g.ActorId, g.Source, g.Tick))).ToArray();
        var incident = territory.Incident;
        return new RevierTerritorySave(territory.Id, territory.Phase.ToString(), territory.WindowEnds, territory.ProtectUntil,
            holders, exposed, implants, alerts, locks, knowledge, access,
            incident == null ? null : new RevierIncidentSave(incident.Id, incident.Phase.ToString(), incident.EndsAt,
                incident.Attackers.ToArray(), incident.Defenders.ToArray(), incident.Absent.ToArray(), incident.Outcome),
            territory.Alarm, territory.AdminLog.ToArray());
    }

    /// <summary>
    /// Toggle uses this snapshot with RestoreFlags to undo a flag change that fails the capacity
    /// check.
    /// </summary>
    private static (bool, bool, bool, bool, bool) CloneFlags(RevierImplant implant) =>
        (implant.Veil, implant.Sensor, implant.Fallback, implant.Harden, implant.Quiet);

    private static void RestoreFlags(RevierImplant implant, (bool, bool, bool, bool, bool) flags)
    {
        implant.Veil = flags.Item1;
        implant.Sensor = flags.Item2;
        implant.Fallback = flags.Item3;
        implant.Harden = flags.Item4;
        implant.Quiet = flags.Item5;
    }

    /// <summary>
    /// Every reply, success or refusal, bumps the shared state revision.
    /// </summary>
    private CommandResult Reply(bool ok, string text) => new(ok, new[] { text }, ++_state.Revision);

    private void Note() => _dirty();

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds the mutable state of one territory. Holders are keyed by player id, Locks map LockKey
    /// strings to the tick the lock ends, and Implants keeps lost rows as well as live ones.
    /// </summary>
    public sealed class RevierTerritory
    {
        public required string Id { get; init; }
        public RevierPhase Phase { get; set; } = RevierPhase.Quiet;
        public long WindowEnds { get; set; }
        public long ProtectUntil { get; set; }
        public int Alarm { get; set; }
        public Dictionary<string, RevierHolder> Holders { get; } = new(StringComparer.Ordinal);
        public List<RevierExposed> Exposed { get; } = new();
        public List<RevierImplant> Implants { get; } = new();
        public List<RevierAlertSave> Alerts { get; } = new();
        public Dictionary<string, long> Locks { get; } = new(StringComparer.Ordinal);
        public List<string> AdminLog { get; } = new();
        /// <summary>
        /// At most one incident at a time; Raid refuses to create another while this is set, and
        /// ClearIncident sets it back to null.
        /// </summary>
        public RevierIncident? Incident { get; set; }
        public KnowledgeBook Knowledge { get; } = new();

        /// <summary>
        /// Narrower than IsParticipant: only Active or Resolve incidents count, and holders outside
        /// the incident do not.
        /// </summary>
        public bool InIncident(string playerId) => Incident is { Phase: RevierIncidentPhase.Active or RevierIncidentPhase.Resolve } incident && incident.Contains(playerId);
    }

    /// <summary>
    /// PlayerId and CrewId are fixed at creation, while Alias is refreshed by Attach.
    /// </summary>
    public sealed class RevierHolder(string playerId, string alias, string crewId)
    {
        public string PlayerId { get; } = playerId;
        public string Alias { get; set; } = alias;
        public string CrewId { get; } = crewId;
    }

    /// <summary>
    /// NodeId and Ip identify the placed endpoint node. Isolated is set by Isolate and cleared by
    /// Restore or FinishIncident.
    /// </summary>
    public sealed class RevierExposed
    {
        public required string AssetId { get; init; }
        public required string OwnerId { get; init; }
        public required string Kind { get; init; }
        public required string NodeId { get; init; }
        public required string Ip { get; init; }
        public bool Isolated { get; set; }
    }

    /// <summary>
    /// Absent players stay in Attackers or Defenders, so Contains still finds them. Drop only
    /// checks whether every attacker is absent.
    /// </summary>
    public sealed class RevierIncident
    {
        public required string Id { get; init; }
        public RevierIncidentPhase Phase { get; set; } = RevierIncidentPhase.Active;
        public long EndsAt { get; set; }
        public HashSet<string> Attackers { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Defenders { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Absent { get; } = new(StringComparer.Ordinal);
        public string? Outcome { get; set; }
        public bool Contains(string id) => Attackers.Contains(id) || Defenders.Contains(id);
    }
}
