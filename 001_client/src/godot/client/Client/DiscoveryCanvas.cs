using BlackHatCity.Core;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Client;

// The discovered network of the current operation, drawn as system cards on
// a pannable, zoomable map.
public partial class DiscoveryCanvas : Control
{
    private const float CardW = 118f;
    private const float CardH = 62f;
    private const float CardPadX = 168f;
    private const float CardPadY = 118f;

    private readonly MapLayout _layout = new();
    private readonly AccessibilitySettings _settings;
    private readonly List<Pulse> _pulses = [];
    private GameStateDto _state;
    private PlayerViewDto _me;
    private CollaborationDto _collab;
    private IReadOnlyList<CrewMark> _marks = [];
    private IReadOnlyList<ConflictMark> _conflict = [];
    private MapProjection _projection;
    private MapNode[] _all = [];
    private MapNode[] _ordered = [];

    // Newness is decided once, against what the crew already knew, so the
    // pulse does not fire a second time when the authoritative copy arrives a
    // few milliseconds after the optimistic one.
    private readonly HashSet<string> _seenIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _seenLinks = new(StringComparer.Ordinal);
    private readonly HashSet<string> _freshIds = new(StringComparer.Ordinal);
    private bool _primed;
    private bool _userPicked;
    private string _operation;
    private string _view;
    private float _zoom = 1f, _phase;
    private Vector2 _pan;
    private bool _dragging;

    public string SelectedId { get; private set; }
    public float ZoomLevel => _zoom;
    public bool Centered => _pan != Vector2.Zero;
    public MapBriefing Briefing => _projection?.Briefing;
    public bool Empty => _ordered.Length == 0;
    public string ViewLayer => _view;

    public MapNode Selected => _ordered.FirstOrDefault(n => n.Id == SelectedId);
    public GameStateDto State => _state;
    public PlayerViewDto Me => _me;
    public long Tick => _state?.Tick ?? 0;
    public IReadOnlyList<MapLink> Links => _projection?.Links ?? [];
    public MapNode Objective => _all.FirstOrDefault(n => n.Role == MapRole.Objective);
    public IReadOnlyList<CrewMark> MarksOn(MapNode node) =>
        _marks.Where(m => m.NodeId == node.Id || node.Ip.Length > 0 && m.NodeIp == node.Ip).ToArray();
    public IReadOnlyList<ConflictMark> ConflictOn(MapNode node) =>
        _conflict.Where(m => m.NodeId == node.Id || node.Ip.Length > 0 && m.NodeIp == node.Ip).ToArray();

    public event Action SelectionChanged;

    public DiscoveryCanvas(AccessibilitySettings settings)
    {
        _settings = settings;
        FocusMode = FocusModeEnum.All;
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
    }

    // The node's actual ports, for the real banner rather than a guess.
    public IReadOnlyList<PortDto> Ports(string nodeId) =>
        _state?.Nodes.FirstOrDefault(n => n.Id == nodeId)?.Ports ?? [];
    public int? VulnerablePort(string nodeId) =>
        Ports(nodeId).FirstOrDefault(p => p.Vulnerable)?.Number;

    public void UpdateState(GameStateDto state, PlayerViewDto me, CollaborationDto collab = null)
    {
        _state = state;
        _me = me;
        _collab = collab;
        var operationId = state?.Alpha?.Operation?.Id;
        _projection = _layout.Build(state, me);
        _all = _projection.Nodes.ToArray();
        _marks = CrewFx.Marks(state?.Alpha, state?.Nodes, collab);
        _conflict = ConflictFx.Marks(state);
        ApplyView();
        NoteDiscoveries();

        // A new operation is what a crew means by "the network changed
        // completely". Movement within one map never does.
        if (operationId != _operation)
        {
            _operation = operationId;
            _freshIds.Clear();
            _userPicked = false;

            // Rejoining mid-operation: the copy the player already had a card
            // on is gone, so leaving the last selection on screen would read
            // a system that no longer exists.
            if (operationId != null || _view == "Operation")
                SelectedId = null;
        }

        if (!_userPicked && (SelectedId == null || _ordered.All(n => n.Id != SelectedId)))
        {
            SelectedId = (_ordered.FirstOrDefault(n => n.Role == MapRole.Entry)
                ?? _ordered.FirstOrDefault(n => n.Role == MapRole.Objective)
                ?? _ordered.FirstOrDefault(n => n.Role == MapRole.Home)
                ?? _ordered.FirstOrDefault())?.Id;
        }
        QueueRedraw();
    }

    // Remembers which systems and routes the crew has seen, so a new system
    // is marked once and a new route from a known system pulses.
    private void NoteDiscoveries()
    {
        var ids = _all.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        var linkKeys = Links.Select(LinkKey).ToHashSet(StringComparer.Ordinal);

        if (!_primed)
        {
            if (ids.Count == 0) return;
            _seenIds.UnionWith(ids);
            _seenLinks.UnionWith(linkKeys);
            _primed = true;
            return;
        }

        foreach (var node in _all)
            if (_seenIds.Add(node.Id))
                _freshIds.Add(node.Id);

        foreach (var link in Links)
        {
            if (!_seenLinks.Add(LinkKey(link))) continue;

            // A pulse from a system the player has known for a while, not one
            // from two unknowns meeting.
            var fromKnown = _seenIds.Contains(link.From) && !_freshIds.Contains(link.From);
            var toKnown = _seenIds.Contains(link.To) && !_freshIds.Contains(link.To);
            if (fromKnown || toKnown)
                _pulses.Add(new Pulse(fromKnown ? link.From : link.To, fromKnown ? link.To : link.From, 0f));
        }

        // Hunt hiding removes known systems entirely. A returning node must be
        // new again rather than silently assumed still known, and its ghost
        // links must not block rediscovery pulses when it returns.
        foreach (var id in _seenIds.Where(id => !ids.Contains(id)).ToArray()) _seenIds.Remove(id);
        foreach (var key in _seenLinks.Where(key => !linkKeys.Contains(key)).ToArray()) _seenLinks.Remove(key);

        // The pulse is sensory support, never the only record of the event.
        if (_pulses.Count > 16) _pulses.RemoveRange(0, _pulses.Count - 16);
    }

    private static string LinkKey(MapLink link) =>
        string.CompareOrdinal(link.From, link.To) < 0
            ? $"{link.From}>{link.To}"
            : $"{link.To}>{link.From}";

    public void SetView(string layer)
    {
        _view = layer;
        ApplyView();
        if (SelectedId == null || _ordered.All(n => n.Id != SelectedId))
            SelectedId = _ordered.FirstOrDefault()?.Id;
        SelectionChanged?.Invoke();
        QueueRedraw();
    }

    private void ApplyView()
    {
        var filtered = _view == null ? _all : _all.Where(n => n.Layer == _view).ToArray();
        _ordered = filtered.OrderBy(n => n.Layer, StringComparer.Ordinal).ThenBy(n => n.Column).ThenBy(n => n.Row).ToArray();
    }

    public void Zoom(float amount)
    {
        _zoom = Mathf.Clamp(_zoom + amount, 0.55f, 2f);
        QueueRedraw();
    }

    public void ResetView()
    {
        _zoom = 1f;
        _pan = Vector2.Zero;
        QueueRedraw();
    }

    // Pan authority stays in _pan.
    public void FocusSelected()
    {
        if (Selected is { } node)
        {
            _pan = FrameCenter() - World(node);
            QueueRedraw();
        }
    }

    public void FocusRegion(MapRegion region)
    {
        _zoom = 1f;
        _pan = FrameCenter() - new Vector2(region.X + region.Width / 2f, region.Y + region.Height / 2f);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        var seconds = (float)delta;
        if (!_settings.ReducedMotion && IsVisibleInTree()) _phase += seconds;
        for (var i = _pulses.Count - 1; i >= 0; i--)
        {
            var age = _pulses[i].Age + seconds / 0.85f;
            if (age >= 1f) _pulses.RemoveAt(i);
            else _pulses[i] = _pulses[i] with { Age = age };
        }
        if (IsVisibleInTree() && (_pulses.Count > 0 || !_settings.ReducedMotion)) QueueRedraw();
    }

    internal static string RoleText(MapRole role) => role switch
    {
        MapRole.Entry => "EINSTIEG",
        MapRole.OwnRelay => "DEIN RELAY",
        MapRole.Hop => "ZUGANGSWEG",
        MapRole.Objective => "ZIEL",
        MapRole.Public => "ÖFFENTLICH",
        MapRole.Home => "DEIN RECHNER",
        _ => "NEBENZIEL"
    };

    private static Vector2 World(MapNode node) => new(node.WorldX, node.WorldY);

    private Vector2 FrameCenter()
    {
        if (_ordered.Length == 0) return new Vector2(440, 310);
        var points = _ordered.Select(World).ToArray();
        return new Vector2((points.Min(p => p.X) + points.Max(p => p.X)) / 2f, (points.Min(p => p.Y) + points.Max(p => p.Y)) / 2f);
    }

    private float FrameScale()
    {
        if (Size.X < 8 || Size.Y < 8) return 1;
        if (_ordered.Length == 0) return Math.Min(Size.X / 880f, Size.Y / 620f);
        var points = _ordered.Select(World).ToArray();
        var width = Math.Max(points.Max(p => p.X) - points.Min(p => p.X) + CardPadX, CardPadX);
        var height = Math.Max(points.Max(p => p.Y) - points.Min(p => p.Y) + CardPadY, CardPadY);
        return Math.Min(Size.X / width, Size.Y / height);
    }

    private Vector2 Screen(Vector2 point) => Size / 2f + ((point + _pan) - FrameCenter()) * FrameScale() * _zoom;
    private float HitRadius => Math.Max(28f, 42f * FrameScale() * _zoom);

    public override void _GuiInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton wheel)
        {
            GrabFocus();
            if (wheel.Pressed && wheel.ButtonIndex == MouseButton.WheelUp) Zoom(0.15f);
            if (wheel.Pressed && wheel.ButtonIndex == MouseButton.WheelDown) Zoom(-0.15f);
            if (wheel.ButtonIndex is MouseButton.Middle or MouseButton.Right)
            {
                _dragging = wheel.Pressed;
                AcceptEvent();
                return;
            }
            if (wheel.ButtonIndex == MouseButton.Left && wheel.Pressed)
            {
                var picked = false;
                foreach (var node in _ordered)
                {
                    if (Screen(World(node)).DistanceTo(wheel.Position) < HitRadius) { Select(node.Id); picked = true; break; }
                }
                // A cluster is only a more accurate target once the node layer
                // already gets out of the way at this zoom, or one click would
                // need two different targets.
                if (!picked)
                    foreach (var region in VisibleRegions())
                        if (RegionScreen(region).HasPoint(wheel.Position)
                            && MapExploration.ShouldCluster(_zoom, _ordered.Length) && region.KnownCount >= 2)
                        { FocusRegion(region); picked = true; break; }
                _dragging = !picked;
            }
            if (wheel.ButtonIndex == MouseButton.Left && !wheel.Pressed) _dragging = false;
            AcceptEvent();
        }
        if (ev is InputEventMouseMotion motion && _dragging)
        {
            // _pan is in world units; screen delta is divided through the
            // world frame scale and the zoom so the graph follows the cursor
            // one-to-one regardless of the fit scale or zoom factor.
            var denom = Math.Max(0.01f, FrameScale() * _zoom);
            _pan += motion.Relative / denom;
            QueueRedraw();
            AcceptEvent();
        }
        if (ev is InputEventKey key && key.Pressed)
        {
            if (_ordered.Length > 0 && key.Keycode is Key.Up or Key.Down or Key.Left or Key.Right)
            {
                var step = key.Keycode is Key.Left or Key.Up ? -1 : 1;
                var index = Array.FindIndex(_ordered, n => n.Id == SelectedId);
                Select(_ordered[((index + step) % _ordered.Length + _ordered.Length) % _ordered.Length].Id);
            }
            else if (key.Keycode is Key.Plus or Key.Equal or Key.KpAdd) Zoom(0.15f);
            else if (key.Keycode is Key.Minus or Key.KpSubtract) Zoom(-0.15f);
            else if (key.Keycode == Key.F) FocusSelected();
            else if (key.Keycode == Key.Home) ResetView();
            else return;
            AcceptEvent();
        }
    }

    private void Select(string id)
    {
        _userPicked = true; // keyboard / click, not a state arrival
        SelectedId = id;
        SelectionChanged?.Invoke();
        QueueRedraw();
    }

    private IReadOnlyList<MapRegion> VisibleRegions() => MapExploration.Regions(_ordered);

    private Rect2 RegionScreen(MapRegion region)
    {
        var a = Screen(new Vector2(region.X, region.Y));
        var b = Screen(new Vector2(region.X + region.Width, region.Y + region.Height));
        return new Rect2(new Vector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
                         new Vector2(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)));
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color("07090f"));
        var grid = new Color("0c121c");
        for (var x = 0; x < Size.X; x += 32) DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), grid);
        for (var y = 0; y < Size.Y; y += 32) DrawLine(new Vector2(0, y), new Vector2(Size.X, y), grid);

        var accent = AccessibilityPalette.Link(_settings);
        var danger = AccessibilityPalette.Danger(_settings);
        var chance = AccessibilityPalette.Opportunity(_settings);
        var muted = AccessibilityPalette.Muted(_settings);
        var cluster = MapExploration.ShouldCluster(_zoom, _ordered.Length);
        var regions = VisibleRegions();
        var byId = _ordered.ToDictionary(n => n.Id, n => Screen(World(n)));

        // Screen position by address; several nodes sharing one address
        // resolve to the first of them.
        var byIp = _ordered.Where(n => n.Ip.Length > 0)
            .GroupBy(n => n.Ip)
            .ToDictionary(g => g.Key, g => Screen(World(g.First())));

        var home = _ordered.FirstOrDefault(n => n.Role == MapRole.Home);
        var homePoint = home != null && byId.TryGetValue(home.Id, out var hp) ? hp : Screen(new Vector2(96, 118));
        foreach (var region in regions) DrawRegion(region, cluster);
        foreach (var link in Links)
        {
            if (byId.TryGetValue(link.From, out var from) && byId.TryGetValue(link.To, out var to)
                && (!cluster || DrawnInCluster(link.From) || DrawnInCluster(link.To)))
                DrawLink(from, to, link.Kind, accent, muted);
        }

        var connected = _me?.ConnectedTo;
        if (connected != null && byIp.TryGetValue(connected, out var target))
        {
            var points = new[] { homePoint }.Concat(_me.Route.Where(byIp.ContainsKey).Select(ip => byIp[ip])).Append(target).ToArray();
            // Route traffic direction follows the transfer direction: a
            // backup streams toward home, anything else outward. Never
            // derived from progress or comm bars.
            var transfer = OperationFx.TransferOf(_me, null, _state);
            var live = transfer is { Live: true };
            var inbound = transfer?.Direction == "SICHERUNG";
            for (var i = 1; i < points.Length; i++)
            {
                DrawLine(points[i - 1], points[i], accent, 3);
                if (live)
                {
                    var pulse = _settings.ReducedMotion ? 0.5f : _phase % 1f;
                    var pos = inbound ? points[i].Lerp(points[i - 1], pulse) : points[i - 1].Lerp(points[i], pulse);
                    DrawCircle(pos, 4, accent);
                }
            }
        }

        // A new route: a brief expanding ring travelling from the known system
        // to the one that turned up.
        if (!_settings.ReducedMotion)
            foreach (var pulse in _pulses)
            {
                if (!byId.TryGetValue(pulse.From, out var from) || !byId.TryGetValue(pulse.To, out var to)) continue;
                var where = from.Lerp(to, pulse.Age);
                DrawArc(where, 10f + pulse.Age * 8f, 0f, Mathf.Tau, 20, new Color(chance, 1f - pulse.Age), 2f);
                DrawCircle(where, 4f, chance);
            }

        foreach (var node in _ordered)
        {
            // At zoom-out only the route, special roles, fresh arrivals and
            // the current selection need their own card.
            if (cluster && !_freshIds.Contains(node.Id) && node.Role != MapRole.Home
                && node.Role != MapRole.Objective && node.Id != SelectedId) continue;
            DrawNode(node, Screen(World(node)), accent, chance, danger, MarksOn(node), ConflictOn(node));
        }

        // Cluster chips are drawn last so a region can never hide a card.
        if (cluster)
            foreach (var region in regions.Where(r => r.KnownCount >= 2))
                DrawClusterChip(region, accent, chance);

        var hunt = _me?.Hunt;
        if (hunt != null && hunt.ShowNode && hunt.CurrentNode is { } node2 && byIp.TryGetValue(node2, out var hunted))
        {
            var ahead = hunt.Cleared + 1 < hunt.Chain.Count && byIp.TryGetValue(hunt.Chain[hunt.Cleared + 1], out var next) ? next : homePoint;
            var where = _settings.ReducedMotion ? hunted : hunted.Lerp(ahead, (float)hunt.NodeProgress);
            DrawCircle(where, 7, danger);
            Text(where + new Vector2(8, -8), "TRACE / FORTSCHREITEND", danger, 11);
        }
        else if (_me?.Hunt is { ShowNode: false })
        {
            Text(homePoint + new Vector2(12, -18), "ORTUNG", chance, 11);
        }
        else if (_me is { Trace: > 0, Hunt: null })
        {
            // Rising suspicion the trace chain does not yet render; the rail
            // already shows the number, this names it on the map itself.
            Text(homePoint + new Vector2(12, -18), "VERDACHT", chance, 11);
        }

        var scope = _view switch
        {
            "Public" => "ÖFFENTLICH",
            "Own" => "EIGEN",
            "Operation" => "EINSATZ",
            "Revier" => "REVIER",
            _ => "ALLE"
        };
        Text(new Vector2(12, 18), $"{scope} / {_ordered.Length} bekannte Systeme", accent, 11);
    }

    private void DrawRegion(MapRegion region, bool cluster)
    {
        var rect = RegionScreen(region);
        var fill = region.Id switch
        {
            "nightschool" => new Color("0f2e1c", cluster ? 0.6f : 0.35f),
            "datalink" => new Color("1a2a22", cluster ? 0.55f : 0.3f),
            "home" => new Color("1c2430", 0.28f),
            "operation" => new Color("241828", 0.28f),
            "revier" => new Color("2a2218", 0.28f),
            _ => new Color("121826", 0.2f)
        };
        var border = region.Id switch
        {
            "nightschool" => new Color("1d8a4a"),
            "datalink" => new Color("4a8a6a"),
            _ => new Color("24344c")
        };
        DrawRect(rect, fill);
        DrawRect(rect, border, false, 1f);
        if (!DrawBlock(region, rect)) DrawIdentity(region, rect);
        Text(rect.Position + new Vector2(8, 16), region.Title, new Color("e8eef4"), 11, rect.Size.X - 12f);
    }

    // A region's own artwork, but only where the card layer leaves it room: a
    // backdrop under a wall of cards is the exact fog this avoids.
    private bool DrawBlock(MapRegion region, Rect2 rect)
    {
        var key = ArtCatalog.RegionBlock(region.Id);
        if (key == null || rect.Size.X < 200 || rect.Size.Y < 110) return false;

        var width = Math.Clamp(rect.Size.X * 0.34f, 72f, 256f);
        var height = width * 224f / 256f;
        if (height > rect.Size.Y - 20) // never taller than the region it sits in
        {
            height = Math.Max(48f, rect.Size.Y - 20f);
            width = height * 256f / 224f;
        }

        var block = new Rect2(rect.End.X - width - 6, rect.Position.Y + 18, width, height);

        // Stand down once any card reaches the block: the art is a hint, the
        // cards are the interface, and the first one always wins the space.
        foreach (var node in _ordered)
        {
            var card = new Rect2(Screen(World(node)) - new Vector2(59, 26), new Vector2(118, CardH)).Grow(-8);
            if (card.Intersects(block)) return false;
        }

        return ArtStore.Draw(this, key, block, new Color(1f, 1f, 1f, 0.92f));
    }

    // Fallback vector emblem for regions without artwork.
    private void DrawIdentity(MapRegion region, Rect2 rect)
    {
        var ink = new Color("8aa0b3", 0.55f);
        var origin = rect.Position + new Vector2(rect.Size.X - 54, 8);

        if (region.Id == "nightschool")
        {
            DrawRect(new Rect2(origin + new Vector2(4, 18), new Vector2(16, 14)), ink, false, 1.2f);
            DrawRect(new Rect2(origin + new Vector2(22, 10), new Vector2(14, 22)), ink, false, 1.2f);
            DrawLine(origin + new Vector2(29, 10), origin + new Vector2(29, 2), ink, 1.2f);
        }
        else if (region.Id == "datalink")
        {
            DrawRect(new Rect2(origin + new Vector2(6, 8), new Vector2(28, 24)), ink, false, 1.2f);
            DrawLine(origin + new Vector2(6, 16), origin + new Vector2(34, 16), ink, 1f);
            DrawLine(origin + new Vector2(20, 8), origin + new Vector2(20, 32), ink, 1f);
        }
    }

    private void DrawClusterChip(MapRegion region, Color accent, Color chance)
    {
        var p = Screen(new Vector2(region.X + region.Width / 2f, region.Y + region.Height / 2f + 12));
        DrawCircle(p, 16, new Color(accent, 0.2f));
        DrawArc(p, 16, 0, Mathf.Tau, 24, accent, 2f);
        Text(p + new Vector2(-40, 4), $"{region.KnownCount} bekannt", chance, 11, 80);
    }

    private void DrawLink(Vector2 from, Vector2 to, string kind, Color accent, Color muted)
    {
        switch (kind)
        {
            case "Uplink": DrawLine(from, to, new Color(accent, 0.35f), 6f); DrawLine(from, to, accent, 2f); break;
            case "Relay": DrawDashedLine(from, to, accent, 2f, 6f); break;
            default: DrawLine(from, to, new Color("10261a"), 4); DrawLine(from, to, new Color("2f8a55"), 1f); break;
        }
    }

    // A node is a system card: the art pack sprite or a vector glyph, always
    // paired with text so colour is never the only signal.
    private void DrawNode(MapNode node, Vector2 p, Color accent, Color chance, Color danger, IReadOnlyList<CrewMark> marks, IReadOnlyList<ConflictMark> conflict)
    {
        var color = node.Access ? accent : node.Role == MapRole.Objective ? chance : new Color("8aa0b3");
        var selected = node.Id == SelectedId;
        var card = new Rect2(p - new Vector2(59, 26), new Vector2(118, CardH));
        DrawRect(card, new Color(selected ? "0f2e1c" : "121826"));
        DrawRect(card, selected ? chance : new Color("2a3a55"), false, selected ? 2f : 1f);
        if (node.OnRoute) DrawRect(new Rect2(card.Position - new Vector2(3, 3), card.Size + new Vector2(6, 6)), accent, false, 1f);
        if (node.Role == MapRole.Objective) DrawRect(new Rect2(card.Position - new Vector2(1, 1), card.Size + new Vector2(2, 2)), chance, false, 1f);
        var icon = new Rect2(p + new Vector2(-15, -25), new Vector2(30, 30));
        if (!ArtStore.Draw(this, ArtCatalog.NodeSprite(node.Glyph, node.Role), icon))
            DrawGlyph(node.Glyph, p + new Vector2(0, -10), color);
        // Access and objective sprites get a frame in their own colour.
        else if (node.Access || node.Role == MapRole.Objective)
            DrawRect(icon.Grow(2f), color, false, 1f);
        if (node.HasIds) DrawShield(p + new Vector2(-48, -16), danger);
        Text(p + new Vector2(-54, 12), CardTitle(node), color, 11, 108);

        // The address line only shows at closer zoom, where it has room.
        if (_zoom >= 0.85f)
            Text(p + new Vector2(-54, 24), node.Ip.Length > 0 ? node.Ip : "Adresse unbekannt", new Color("a0b5c7"), 10, 108);
        Text(p + new Vector2(-54, 36), node.Access ? "ZUGRIFF" : MapExploration.LevelCaption(node.Level), color, 9, 108);
        if (node.Shared) Text(p + new Vector2(28, -22), "CREW", new Color("a3e9c4"), 9, 40);

        // Crew-private emote context: badges, never authority, and always
        // together with their caption.
        var badgeY = node.Shared ? -10f : -22f;
        foreach (var crewMark in marks)
        {
            var markColor = crewMark.Kind switch
            {
                CrewMarkKind.Help or CrewMarkKind.Fragment or CrewMarkKind.Cover => chance,
                CrewMarkKind.Handoff => accent,
                _ => new Color("a3e9c4")
            };
            var caption = crewMark.Kind switch
            {
                CrewMarkKind.Help => "HILFERUF",
                CrewMarkKind.Handoff => "ÜBERGEBEN",
                CrewMarkKind.Cover => "DECKUNG",
                CrewMarkKind.Fragment => "FRAGMENT OFFEN",
                _ => "UNTERSTÜTZUNG AKTIV"
            };
            DrawCircle(p + new Vector2(40, badgeY - 6), 4, markColor);
            Text(p + new Vector2(28, badgeY), caption, markColor, 9, 86);
            badgeY += 12;
        }

        // Cross-client conflict badges: symbol plus a plain-language line
        // that names the truth, never colour as the only signal.
        var conflictY = -22f;
        foreach (var c in conflict.Take(3))
        {
            var markColor = c.Kind switch
            {
                ConflictMarkKind.RoleQuarantined or ConflictMarkKind.StackQuarantined or
                ConflictMarkKind.LateStackReceipt => danger,
                ConflictMarkKind.CardResult or ConflictMarkKind.PortfolioResult => chance,
                ConflictMarkKind.SecurityBreak => danger,
                ConflictMarkKind.Delay => accent,
                _ => chance
            };
            DrawRect(new Rect2(p + new Vector2(-62, conflictY - 8), new Vector2(8, 8)), markColor);
            Text(p + new Vector2(-52, conflictY), c.Caption, markColor, 9, 70);
            conflictY += 12;
        }

        if (node.Tracer) Text(p + new Vector2(28, 2), "TRACE", danger, 9, 40);
        if (_freshIds.Contains(node.Id)) Text(p + new Vector2(-54, -22), "NEU", chance, 10, 40);
    }

    // A crew system is titled from its own name.
    private static string CardTitle(MapNode node)
    {
        if (node.Role == MapRole.Home) return node.Name.Split(" / ")[0];
        var parts = node.Name.Split(" / ");
        return parts.Length > 1 ? parts[^1] : parts[0];
    }

    // A node swallowed by a collapsed cluster has no card of its own.
    private bool DrawnInCluster(string id)
    {
        var node = _ordered.FirstOrDefault(n => n.Id == id);
        return node != null && (_freshIds.Contains(id) || node.Role is MapRole.Objective or MapRole.Home || node.Id == SelectedId);
    }

    private void DrawShield(Vector2 p, Color color) =>
        DrawPolyline([p + new Vector2(0, -6), p + new Vector2(5, -3), p + new Vector2(5, 3), p + new Vector2(0, 7), p + new Vector2(-5, 3), p + new Vector2(-5, -3), p + new Vector2(0, -6)], color, 1.2f, true);

    private void DrawGlyph(MapGlyph glyph, Vector2 p, Color color)
    {
        switch (glyph)
        {
            case MapGlyph.Relay: DrawCircle(p, 7, color); DrawArc(p, 12, -0.7f, 0.7f, 8, color, 1.4f); DrawArc(p, 12, 2.4415927f, 3.8415928f, 8, color, 1.4f); break;
            case MapGlyph.Workstation:
            case MapGlyph.Server: DrawRect(new Rect2(p + new Vector2(-14, -10), new Vector2(28, 16)), color, false, 2f); DrawLine(p + new Vector2(0, 6), p + new Vector2(0, 10), color, 2f); DrawLine(p + new Vector2(-9, 10), p + new Vector2(9, 10), color, 2f); break;
            case MapGlyph.Security: DrawShield(p, color); DrawCircle(p, 2, color); break;
            case MapGlyph.PublicService: DrawArc(p, 10, 0, Mathf.Tau, 16, color, 1.6f); DrawLine(p + new Vector2(-10, 0), p + new Vector2(10, 0), color, 1.2f); DrawArc(p, 5, 0, Mathf.Tau, 12, color, 1.2f); break;
            default: DrawRect(new Rect2(p + new Vector2(-12, -12), new Vector2(24, 22)), color, false, 2); for (var i = 0; i < 3; i++) DrawLine(p + new Vector2(-8, -7 + i * 6), p + new Vector2(8, -7 + i * 6), color, 1f); break;
        }
    }

    private void Text(Vector2 p, string text, Color color, int size, float width = -1) =>
        DrawString(ThemeDB.FallbackFont, p, text, HorizontalAlignment.Left, width, AccessibilityPalette.FontSize(_settings, size), color);

    private readonly record struct Pulse(string From, string To, float Age);
}
