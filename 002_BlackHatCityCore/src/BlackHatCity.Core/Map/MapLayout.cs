/*
 * Builds a grid map and a three-line briefing from one game state snapshot and the player's view.
 * Build sorts the nodes, drops edges with a missing end, and finds the entry, objective and own
 * relay from the operation, or else from a rival match. It then measures hop distances from the
 * entry over operation links and gives each node a slot that depends on its layer. Operation slots
 * and per-column counts are kept until the operation key changes, while world slots last for the
 * life of the instance. Rows are handed out in call order, so the order of Build calls shapes the
 * layout.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Turns one policy-filtered state snapshot into a stable map for the current
/// operation. Positions are deterministic: same state, same map. The server never
/// supplies coordinates.
/// </summary>
public sealed class MapLayout
{
    /// <summary>
    /// Operation grid width: entry and home sit in column 0, the objective in column 3 (Columns -
    /// 1), and every other operation node is clamped into column 1 or 2.
    /// </summary>
    public const int Columns = 4;

    /// <summary>
    /// Operation slots by node id, filled by Place and emptied whenever the operation key changes.
    /// </summary>
    private readonly Dictionary<string, (int Column, int Row)> _slots = new(StringComparer.Ordinal);
    // Positions in the big never-forget map. A node keeps the first world slot it
    // was given, so a directorate is in the same place for the whole session.
    private readonly Dictionary<string, (int Column, int Row)> _worldSlots = new(StringComparer.Ordinal);
    /// <summary>
    /// Number of operation slots already given out in each column, which is also the next free row.
    /// Two side nodes one hop from the entry get rows 0 and 1 in column 1.
    /// </summary>
    private readonly Dictionary<int, int> _filled = new();
    /// <summary>
    /// Key of the operation whose slots are in _slots. Two Builds in a row with no operation both
    /// yield null, so their slots are kept.
    /// </summary>
    private string? _operation;

    /// <summary>The slot a node already has in the operation or world map, or null.</summary>
    public (int Column, int Row)? Slot(string nodeId) =>
        _slots.TryGetValue(nodeId, out var slot) ? slot
        : _worldSlots.TryGetValue(nodeId, out var world) ? world
        : null;

    /// <summary>
    /// Builds the map the console can still legally see. The state already removed
    /// actions, hidden truths and old destinations; this merely interprets the
    /// surviving edges, so an unknown operation edge cannot reappear by rendering.
    /// </summary>
    public MapProjection Build(GameStateDto state, PlayerViewDto me)
    {
        var op = state?.Alpha?.Operation;
        var rival = state?.Rival;
        // Only a match the player takes part in, in phase Prepare or Active, supplies
        // its own entry and target to the operation view.
        var rivalMatch = rival is { Spectator: false }
            && rival.Phase is "Prepare" or "Active";
        // Operation slots are laid out per edition/match. An old one must not
        // borrow positions from the next.
        var operationId = op?.Id
                          ?? (rivalMatch ? rival!.Id : (rival is { Spectator: true } s ? "spec:" + s.Id : null));
        // Any change of key clears the slots, including a change to or from null, so rows restart
        // at 0 in every column.
        if (operationId != _operation)
        {
            _operation = operationId;
            // Operation positions rebuild per edition; the big map keeps its slots.
            _slots.Clear();
            _filled.Clear();
        }
        // The ordinal order by Ip, then Id, fixes the order in which nodes claim rows, so the
        // server's list order cannot move them. Nodes with an empty Ip sort first.
        var raw = (state?.Nodes ?? Array.Empty<NodeDto>())
            .OrderBy(n => n.Ip, StringComparer.Ordinal)
            .ThenBy(n => n.Id, StringComparer.Ordinal)
            .ToArray();
        var byId = new Dictionary<string, NodeDto>(StringComparer.Ordinal);
        // A later node with the same Id replaces an earlier one in this lookup, though both stay
        // in raw.
        foreach (var node in raw) byId[node.Id] = node;
        // An edge is kept only if both ends name a node in this snapshot.
        var links = (state?.Edges ?? Array.Empty<EdgeDto>())
            .Where(e => byId.ContainsKey(e.From) && byId.ContainsKey(e.To))
            .Select(e => new MapLink(e.From, e.To, e.Kind))
            .OrderBy(l => l.From, StringComparer.Ordinal)
            .ThenBy(l => l.To, StringComparer.Ordinal)
            .ToArray();
        // The non-empty Ip check stops an empty RelayIp from matching a node that has no address.
        var entry = op == null
            ? null
            : raw.FirstOrDefault(n => n.Layer == "Operation" && n.Ip.Length > 0 && n.Ip == op.RelayIp);
        // The objective is looked up only when TargetIp is non-empty, and it must be an
        // Operation-layer node.
        var objective = op is { TargetIp.Length: > 0 }
            ? raw.FirstOrDefault(n => n.Layer == "Operation" && n.Ip == op.TargetIp)
            : null;
        // This fallback applies only to a match the player is in. It takes the first Operation
        // node, in the sorted order, whose Ip equals the rival EntryIp or whose Role is "entry".
        if (entry == null && rivalMatch)
            entry = raw.FirstOrDefault(n => n.Layer == "Operation" && n.Ip.Length > 0 &&
                                            (n.Ip == rival!.EntryIp || n.Role == "entry"));
        // The first addressed Operation node with Role "target" becomes the objective when the
        // operation named none.
        if (objective == null && rivalMatch)
            objective = raw.FirstOrDefault(n => n.Layer == "Operation" &&
                                                n.Role == "target" && n.Ip.Length > 0);
        var ownIp = op?.OwnRelayIp;
        var own = !string.IsNullOrEmpty(ownIp)
            ? raw.FirstOrDefault(n => n.Layer == "Operation" && n.Ip == ownIp)
            : null;
        // Only links whose two ends both have Layer exactly "Operation" count for distances, hop
        // roles and paths.
        var opLinks = links.Where(l => byId.TryGetValue(l.From, out var f) && f.Layer == "Operation"
                                       && byId.TryGetValue(l.To, out var t) && t.Layer == "Operation")
            .ToArray();
        // With no entry the result is empty, so every non-entry operation node falls back to
        // column 2 in Place.
        var distance = Distances(entry?.Id, opLinks);
        var known = (me?.Route ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        // The hunted node is marked only when the hunt says to show it. Otherwise currentIp stays
        // null and no node is flagged as current.
        var currentIp = me?.Hunt is { ShowNode: true } hunt ? hunt.CurrentNode : null;
        var projected = new List<MapNode>();
        foreach (var node in raw)
        {
            // A node without a layer is treated as an operation node.
            var layer = string.IsNullOrEmpty(node.Layer) ? "Operation" : node.Layer;
            MapRole role;
            int column;
            int row;
            if (layer == "Own")
            {
                role = MapRole.Home;
                (column, row) = PlaceWorld(node, 0, 0);
            }
            else if (layer == "Public")
            {
                role = MapRole.Public;
                // The firm's own column, its perimeter gateway a row in front of it.
                (column, row) = PlaceWorld(node, PublicColumn(node),
                    PublicDirectory.IsGateway(node.Id) ? 1 : 0);
            }
            else if (layer == "Revier")
            {
                // The systems beyond the public firms: gridlane in column 3, the rest
                // in column 2; logistics, grid, exposed and gateways one row deeper.
                role = MapRole.Side;
                var revierColumn = node.Id.Contains("gridlane", StringComparison.Ordinal) ? 3 : 2;
                var revierRow = node.Role is "logistics" or "grid" or "exposed" or "Gateway" ? 1 : 0;
                (column, row) = PlaceWorld(node, revierColumn, revierRow);
            }
            else
            {
                // The first match wins: objective, then home, then entry, then hop, meaning a
                // direct operation link to the objective in either direction. An entry that is
                // also the objective is therefore placed as Objective in column 3.
                role = objective != null && node.Id == objective.Id ? MapRole.Objective
                    : own != null && node.Id == own.Id ? MapRole.Home
                    : entry != null && node.Id == entry.Id ? MapRole.Entry
                    : objective != null && opLinks.Any(l => l.From == node.Id && l.To == objective.Id
                        || l.To == node.Id && l.From == objective.Id) ? MapRole.Hop
                    : MapRole.Side;
                (column, row) = Place(node.Id, role, distance);
            }
            // Each scope owns an independent region and world coordinate.
            var exploredId = MapExploration.RegionId(layer, node.Id);
            var (relX, relY) = MapExploration.World(layer, node.Id, column, row);
            var glyph = MapExploration.Glyph(node.Kind, role, node.Id, node.HasIds);
            // The known, connected and current flags each need a non-empty Ip, so an empty address
            // never matches an empty route entry or ConnectedTo.
            projected.Add(new MapNode(
                node.Id, node.Ip, node.Name, node.Kind, role,
                column, row, Level(node), node.Access,
                node.Shared, node.Source, node.Security,
                node.Ip.Length > 0 && known.Contains(node.Ip),
                node.Ip.Length > 0 && me?.ConnectedTo == node.Ip,
                node.Ip.Length > 0 && node.Ip == currentIp,
                layer, node.Company, node.LearnedAt,
                exploredId, relX, relY, node.HasIds, glyph,
                MapExploration.ScopeCaption(layer)));
        }
        // Unlike opLinks, this keeps links between any layers, as long as both ends are among the
        // projected nodes.
        var visibleLinks = links.Where(l => projected.Any(n => n.Id == l.From)
                                            && projected.Any(n => n.Id == l.To)).ToArray();
        var briefing = Brief(op, rival, byId, entry, objective, opLinks, me, projected);
        return new MapProjection(
            projected,
            visibleLinks,
            briefing,
            MapExploration.Regions(projected));
    }

    /// <summary>
    /// A node's world slot: the first one it was given stays for good.
    /// </summary>
    private (int Column, int Row) PlaceWorld(NodeDto node, int column, int row)
    {
        // A node keeps its first world slot even if a later Build computes a different column or
        // row for it.
        if (_worldSlots.TryGetValue(node.Id, out var existing)) return existing;
        _worldSlots[node.Id] = (column, row);
        return (column, row);
    }

    /// <summary>The column of a public node's firm in the fixed firm order;
    /// 1 when the node belongs to no known firm.</summary>
    private static int PublicColumn(NodeDto node)
    {
        // A node with no firm goes to column 1. A firm whose slug is missing from Firms gets index
        // -1, which Math.Max raises to column 0.
        var firm = PublicDirectory.FirmOf(node.Id);
        if (firm is null) return 1;
        var index = Array.FindIndex(PublicDirectory.Firms, f => f.Slug == firm.Slug);
        return Math.Max(0, index);
    }

    private (int Column, int Row) Place(string id, MapRole role,
        IReadOnlyDictionary<string, int> distance)
    {
        // A node that already has a slot keeps it for this operation, even if its role has changed
        // since.
        if (_slots.TryGetValue(id, out var existing)) return existing;

        // Operation column by role. Distance 1 gives column 1, distance 3 is clamped to 2, and an
        // unreached node defaults to 2.
        var column = role switch
        {
            MapRole.Entry or MapRole.Home => 0,
            MapRole.Objective => Columns - 1,
            _ => Math.Clamp(distance.TryGetValue(id, out var hop) ? hop : 2, 1, 2)
        };
        // The column's current count becomes this node's row, then the count is raised for the
        // next node.
        var taken = _filled.TryGetValue(column, out var count) ? count : 0;
        _filled[column] = taken + 1;
        _slots[id] = (column, taken);
        return (column, taken);
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings such as "42", so IsDefined rejects values outside
    /// the enum. Without a valid name the level falls back by access, then discovered, then having
    /// an Ip, then Hint.
    /// </summary>
    private static KnowledgeLevel Level(NodeDto node)
        => Enum.TryParse<KnowledgeLevel>(node.Knowledge, out var level)
            && Enum.IsDefined(level)
            ? level
            : node.Access
                ? KnowledgeLevel.Accessible
                : node.Discovered ? KnowledgeLevel.Examined
                : node.Ip.Length > 0 ? KnowledgeLevel.Located
                : KnowledgeLevel.Hint;

    // "Zeridian / Helix Directorate" → "Zeridian": the short name a guide speaks.
    private static string Short(string name) => name.Split(" / ", StringSplitOptions.None)[0];

    /// <summary>
    /// Produces the target, path and risk lines. A spectator gets fixed lines before any node data
    /// is read.
    /// </summary>
    private static MapBriefing Brief(AlphaOperationDto? op, RivalMatchDto? rival, IReadOnlyDictionary<string, NodeDto> byId,
        NodeDto? entry, NodeDto? objective, IReadOnlyList<MapLink> opLinks,
        PlayerViewDto me, IReadOnlyList<MapNode> projected)
    {
        // A briefing counts as active with an operation, or with a match the player takes part in
        // during Prepare or Active.
        var active = op != null || rival is { Spectator: false, Phase: "Prepare" or "Active" };
        if (rival?.Spectator == true)
            return new MapBriefing(
                "ZIEL / Rival-Ops-Match — Zuschauer sehen keine internen Endpunkte.",
                "WEG / Nur Phase, Timer und sichtbare Gegenmittel.",
                "RISIKO / Isoliertes Match, keine dauerhafte Spieleraufdeckung. · " + ConflictFx.PhaseCaption(rival));
        // Lists the first word of each firm's name, comma-separated, for the briefing shown when
        // no operation is running.
        var directories = string.Join(", ", PublicDirectory.Firms.Select(f => f.Name.Split(' ')[0]));
        var targetLine = active
            ? objective is null
                ? "ZIEL / Noch verborgen. Vom Einstieg aus scannen — ein Scan zeigt nur die direkten Nachbarn."
                : $"ZIEL / {Short(objective.Name)} · {objective.Ip} · Sicherheitsstufe {objective.Security} · "
                  + $"{(objective.Access ? "Zugang offen" : "kein eigener Zugang")}"
                  + (rival is { Spectator: false } && rival.Side is { Length: > 0 } side
                      ? " · eigene Seite " + side : "")
            : "ZIEL / Kein laufender Einsatz. Öffentliche Firmenkontakte ("
              + $"{directories}), Revier-Tore und dein Rechner.";

        // The path runs from the entry to the objective, both included. It is empty when either
        // one is missing or no operation link joins them.
        var path = entry != null && objective != null ? KnownPath(entry.Id, objective.Id, opLinks)
            : Array.Empty<string>();
        // Counts operation links touching the objective from either side. Two such links give the
        // plural wording below.
        var observed = objective == null ? 0
            : opLinks.Count(l => l.From == objective.Id || l.To == objective.Id);
        // What the player can SEE but has not proven reachable is said in words,
        // right here in the briefing.
        var unproven = projected
            .Where(n => n.Layer == "Operation" && n.Level >= KnowledgeLevel.Examined
                        && n.Role == MapRole.Side && objective != null
                        && !MapExploration.Linked(n.Id, objective.Id, opLinks)
                        && n.Id != entry?.Id && n.Id != objective.Id)
            .Select(n => Short(n.Name))
            .ToArray();
        // Empty when nothing is unproven, so the path line gets no extra clause.
        var unprovenNote = unproven.Length == 0 ? "" : " · " + string.Join(", ", unproven)
                                                      + ": GEPRÜFT NICHT ERREICHBAR";
        // With an entry but no path, the line names only the entry. With a path, every hop is
        // joined in order after the rig.
        var pathLine = active
            ? entry != null
                ? path.Count == 0
                    // NO ARROWS — say it in words, never as a filled route display.
                    ? $"WEG / Einstieg {Hop(entry.Id)} · noch kein beobachteter Weg zum Ziel (KEIN BEKANNTER WEG).{unprovenNote}"
                    : $"WEG / Dein Rig → {string.Join(" → ", path.Select(Hop))} · " +
                      $"{(observed == 1 ? "1 bekannter Zugang" : $"{observed} bekannte Zugänge")}{unprovenNote}"
                : "WEG / Einstieg noch nicht bekannt."
            : "WEG / Firmenkontakt lesen, Auftrag annehmen oder ein Revier-Tor scannen — nur nach ausdrücklicher Teilnahme.";
        var hunt = me?.Hunt;
        // A missing view or a detector level of 0 means tracing is not measurable. Otherwise the
        // wording depends on whether a hunt exists and whether it shows its node.
        var traceCaption = me is null || me.TraceDetector == 0
            ? "Rückverfolgung nicht messbar"
            : hunt is null
                ? "keine aktive Rückverfolgung"
                : hunt.ShowNode
                    ? $"Rückverfolgung {hunt.Cleared}/{hunt.HopsTotal} Hops"
                      + (hunt.CurrentNode is { Length: > 0 } current ? ", aktuell " + current : "")
                    : "Rückverfolgung aktiv, Knoten erst ab Detector-Stufe 3";
        // The hop count is the player's route length, or 0 when there is no player view.
        var riskLine = active
            ? $"RISIKO / {(objective is null ? "Sicherheitsstufe des Ziels unbekannt" : $"Sicherheitsstufe {objective.Security}")} · Routen-Hops: {me?.Route.Count ?? 0} · {traceCaption}"
              + (rival is { Spectator: false }
                  ? " · " + ConflictFx.PhaseCaption(rival)
                  : "")
            : "RISIKO / Öffentliche Ebene — keine fremden Spielerrechner; Reviere nur im bestätigten Fenster.";
        return new MapBriefing(targetLine, pathLine, riskLine);

        // Shows the short name with the IP in parentheses, just the name when there is no IP, and
        // the raw id when the node is unknown.
        string Hop(string id) => byId.TryGetValue(id, out var node)
            ? node.Ip.Length > 0 ? Short(node.Name) + " (" + node.Ip + ")" : Short(node.Name)
            : id;
    }

    /// <summary>
    /// Each link is added in both directions, and each neighbour set is ordinally sorted.
    /// Breadth-first searches therefore visit ties in a fixed order.
    /// </summary>
    private static Dictionary<string, SortedSet<string>> Adjacency(
        IReadOnlyList<MapLink> links)
    {
        var neighbors = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        foreach (var link in links)
        {
            Add(link.From, link.To);
            Add(link.To, link.From);
        }
        return neighbors;

        void Add(string from, string to)
        {
            if (!neighbors.TryGetValue(from, out var set))
                neighbors[from] = set = new SortedSet<string>(StringComparer.Ordinal);
            set.Add(to);
        }
    }

    /// <summary>
    /// Breadth-first hop counts from the start node. Nodes it cannot reach are absent from the
    /// result, and a null start gives an empty map.
    /// </summary>
    private static Dictionary<string, int> Distances(string? from, IReadOnlyList<MapLink> links)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        if (from is null) return result;
        var neighbors = Adjacency(links);
        result[from] = 0;
        var queue = new Queue<string>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // A node with no links has no neighbours to expand.
            if (!neighbors.TryGetValue(id, out var nearby)) continue;
            foreach (var next in nearby)
                if (!result.ContainsKey(next))
                {
                    // Each newly reached node is one hop further than the node it was reached
                    // from. Entry to A gives 1, then A to B gives 2.
                    result[next] = result[id] + 1;
                    queue.Enqueue(next);
                }
        }
        return result;
    }

    /// <summary>
    /// Shortest path by hop count via breadth-first search with a predecessor map. Among
    /// equal-length paths, the ordinally first neighbour found wins.
    /// </summary>
    private static IReadOnlyList<string> KnownPath(string from, string to, IReadOnlyList<MapLink> links)
    {
        if (from == to) return Array.Empty<string>();
        var neighbors = Adjacency(links);
        var previous = new Dictionary<string, string>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal) { from };
        var queue = new Queue<string>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // The search stops once the target is dequeued, since its predecessor is already
            // fixed.
            if (id == to) break;
            if (!neighbors.TryGetValue(id, out var nearby)) continue;
            foreach (var next in nearby)
                if (seen.Add(next))
                {
                    previous[next] = id;
                    queue.Enqueue(next);
                }
        }
        // An unreachable target gives an empty path, just as from == to does.
        if (!seen.Contains(to)) return Array.Empty<string>();
        var path = new List<string> { to };
        while (previous.TryGetValue(path[^1], out var before)) path.Add(before);
        // The list was built from target back to start, so reversing it puts the entry first.
        path.Reverse();
        return path;
    }
}
