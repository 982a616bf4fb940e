/*
 * Renders a network map of discovered nodes over a dark grid, reading game state, collaboration
 * pings and a trace level through the injected delegates on each draw. Layout puts the nodes on a
 * circle, then drawing goes in layers: links, animated session lines from the player marker at
 * bottom centre, node rings with port ticks and labels, the player marker, and a trace pulse last.
 * One phase value, advanced in _Process, drives every animation, so reduced motion stops both the
 * phase and the per-frame redraw.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

public partial class TopologyView : Control
{
    /// <summary>
    /// Read afresh on each draw; the state and collaboration delegates may return null.
    /// </summary>
    private readonly System.Func<GameStateDto?> _state;
    private readonly System.Func<CollaborationDto?> _collab;
    private readonly System.Func<int> _trace;
    private readonly AccessibilitySettings _accessibility;
    /// <summary>
    /// Seconds accumulated while motion is allowed; feeds every sine and rotation in _Draw.
    /// </summary>
    private float _phase;

    public TopologyView(System.Func<GameStateDto?> state, System.Func<CollaborationDto?> collab, System.Func<int> trace, AccessibilitySettings accessibility)
    {
        _state = state; _collab = collab; _trace = trace; _accessibility = accessibility;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        if (_accessibility.ReducedMotion) return;
        _phase += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color("070b11"));
        for (float x = 0; x < Size.X; x += 28) DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), new Color("0d141d"));
        for (float y = 0; y < Size.Y; y += 28) DrawLine(new Vector2(0, y), new Vector2(Size.X, y), new Color("0d141d"));

        var state = _state();
        // Only discovered nodes are laid out and drawn; with no state or none discovered, a
        // scanning hint replaces the map.
        var nodes = state?.Nodes.Where(node => node.Discovered).ToArray() ?? System.Array.Empty<NodeDto>();
        if (state is null || nodes.Length == 0)
        {
            DrawString(ThemeDB.FallbackFont, new Vector2(14, 26), "» Ziele scannen …", HorizontalAlignment.Left, -1, 13, new Color("3f8f7f"));
            return;
        }

        var positions = Layout(nodes.Select(node => node.Ip).ToArray());
        var friendly = _accessibility.ColorBlindSafe ? new Color("5bbcff") : new Color("57e0a8");
        var hostile = _accessibility.ColorBlindSafe ? new Color("ffd34e") : new Color("ff5064");
        var player = new Vector2(Size.X / 2f, Size.Y - 26);
        var trace = _trace();

        foreach (var node in nodes)
        {
            // Links to IPs outside the layout are skipped; each link is a wide dark line under a
            // thin bright one.
            foreach (var link in node.Links.Where(positions.ContainsKey))
            {
                if (!positions.ContainsKey(node.Ip)) continue;
                DrawLine(positions[node.Ip], positions[link], new Color("15303a"), 4);
                DrawLine(positions[node.Ip], positions[link], new Color("1f6b57"));
            }
        }

        // IPs that any player is connected to, with null connections dropped.
        var sessions = state.Players.Select(player => player.ConnectedTo).Where(ip => ip != null).ToHashSet();
        // Node IDs targeted by pings get an extra flashing ring; missing collaboration data means
        // no pings.
        var pinged = (_collab()?.Pings ?? System.Array.Empty<MapPing>()).Select(ping => ping.TargetId).ToHashSet();

        foreach (var ip in sessions)
        {
            if (ip is null || !positions.TryGetValue(ip, out var target)) continue;
            // t swings between 0 and 1 with the phase, sliding a dot back and forth from the
            // player to the session node.
            var t = Mathf.Sin(_phase * 4) * 0.5f + 0.5f;
            DrawLine(player, target, new Color(friendly, 0.25f), 3);
            var pulse = player.Lerp(target, t);
            DrawCircle(pulse, 3, friendly);
        }

        foreach (var node in nodes)
        {
            if (!positions.TryGetValue(node.Ip, out var point)) continue;
            var inSession = sessions.Contains(node.Ip);
            // Colour priority is active session, then honeypot, then compromised, then discovered;
            // for example, a compromised honeypot outside any session shows the hostile colour.
            var color = inSession ? new Color("ffd478") : node.Honeypot && node.Discovered ? hostile : node.Compromised ? new Color("ff9a4e") : node.Discovered ? friendly : new Color("2f4656");
            if (node.Discovered && node.Ports.Count > 0)
            {
                for (var i = 0; i < node.Ports.Count; i++)
                {
                    // Ticks are spaced evenly around the node and rotate slowly; 4 ports sit 90°
                    // apart, drawn from radius 16 to 22.
                    var angle = Mathf.Tau * i / System.Math.Max(1, node.Ports.Count) + _phase * 0.3f;
                    var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    var pcolor = node.Ports[i].Vulnerable ? hostile : new Color("3f6f63");
                    DrawLine(point + dir * 16, point + dir * 22, pcolor, 2);
                }
            }
            // Session nodes pulse ring alpha between 0 and 1 with a thicker stroke; other nodes
            // stay at 0.3.
            var pulseAlpha = inSession ? 0.5f + 0.5f * Mathf.Sin(_phase * 6) : 0.3f;
            DrawArc(point, 26, 0, Mathf.Tau, 32, new Color(color, pulseAlpha), inSession ? 2 : 1);
            DrawCircle(point, 24, new Color(color, 0.1f));
            DrawCircle(point, 8, color);
            if (pinged.Contains(node.Ip)) DrawArc(point, 30, 0, Mathf.Tau, 28, new Color(hostile, 0.6f + 0.4f * Mathf.Sin(_phase * 9)), 2);

            var label = node.Discovered ? node.Name : "?????";
            DrawString(ThemeDB.FallbackFont, point + new Vector2(-70, 40), label, HorizontalAlignment.Center, 140, 12, new Color("bfe8dc"));
            DrawString(ThemeDB.FallbackFont, point + new Vector2(-70, 55), node.Discovered ? node.Ip : "unentdeckt", HorizontalAlignment.Center, 140, 10, new Color("4f7f72"));
            if (node.HasIds && node.Discovered) DrawString(ThemeDB.FallbackFont, point + new Vector2(-70, -24), "◍ IDS", HorizontalAlignment.Center, 140, 10, hostile);
        }

        DrawCircle(player, 6, new Color("ffd478"));
        DrawString(ThemeDB.FallbackFont, player + new Vector2(-40, 20), "DU", HorizontalAlignment.Center, 80, 11, new Color("ffd478"));

        // The pulse starts at the first laid-out session node the set yields and moves toward the
        // player as trace rises: trace 1 sits 20% of the way, 5 or more clamps at 95%, and the
        // radius is 5 + trace.
        if (trace >= 1)
        {
            var origin = sessions.FirstOrDefault(ip => ip != null && positions.ContainsKey(ip));
            if (origin != null)
            {
                var p = positions[origin];
                var pulsePoint = p.Lerp(player, Mathf.Clamp(trace / 5f, 0.05f, 0.95f));
                DrawLine(p, pulsePoint, new Color(hostile, 0.35f), 2);
                DrawCircle(pulsePoint, 5 + trace, new Color(hostile, 0.5f + 0.5f * Mathf.Sin(_phase * 10)));
                DrawString(ThemeDB.FallbackFont, pulsePoint + new Vector2(8, -8), "trace", HorizontalAlignment.Left, -1, 10, hostile);
            }
        }

        DrawString(ThemeDB.FallbackFont, new Vector2(14, Size.Y - 8), "* fiktive Simulation · keine realen Systeme", HorizontalAlignment.Left, -1, 10, new Color("3f5f56"));
    }

    /// <summary>
    /// One IP is centred at 42% of the height; more are spaced evenly on a circle of 30% of the
    /// smaller side, starting at the top, so 4 IPs sit at -90°, 0°, 90° and 180°; a repeated IP
    /// keeps its last position.
    /// </summary>
    private Dictionary<string, Vector2> Layout(string[] ips)
    {
        var dictionary = new Dictionary<string, Vector2>();
        if (ips.Length == 0) return dictionary;
        var center = new Vector2(Size.X / 2f, Size.Y * 0.42f);
        if (ips.Length == 1)
        {
            dictionary[ips[0]] = center;
            return dictionary;
        }
        var radius = System.Math.Min(Size.X, Size.Y) * 0.3f;
        for (var i = 0; i < ips.Length; i++)
        {
            var angle = Mathf.Tau * i / ips.Length - Mathf.Pi / 2;
            dictionary[ips[i]] = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }
        return dictionary;
    }
}
