/*
 * Draws a Godot control that places the city's locations on a circle with routes, crew counts,
 * pings and weather effects, and turns a left click near a location into a travel request. Game
 * and collaboration state are read through the injected delegates on each draw, not cached. _Draw
 * rebuilds the layout into _positions, which _GuiInput then hit-tests, so clicks work only after a
 * draw that had locations. _Process advances the animation phase and queues redraws unless reduced
 * motion is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

public partial class CityMapView : Control
{
    private readonly Func<GameStateDto?> _state;
    private readonly Func<CollaborationDto?> _collab;
    private readonly AccessibilitySettings _accessibility;
    private readonly Action<string> _travel;
    /// <summary>
    /// Seconds accumulated by _Process, used by the pulse, ping and rain sway; it stops advancing
    /// under reduced motion, so those animations freeze.
    /// </summary>
    private float _phase;
    /// <summary>
    /// Location id to screen centre, rebuilt on every draw; it stays empty until a draw with
    /// locations, so earlier clicks do nothing.
    /// </summary>
    private Dictionary<string, Vector2> _positions = new();

    public CityMapView(Func<GameStateDto?> state, Func<CollaborationDto?> collab,
        AccessibilitySettings accessibility, Action<string> travel)
    {
        _state = state;
        _collab = collab;
        _accessibility = accessibility;
        _travel = travel;
        // Stop makes the control consume mouse events, so they reach _GuiInput.
        MouseFilter = MouseFilterEnum.Stop;
        TooltipText = "Ort anklicken, um dorthin zu reisen.";
    }

    public override void _Process(double delta)
    {
        // Without this per-frame redraw, the map is redrawn only when Godot requests it for other
        // reasons.
        if (_accessibility.ReducedMotion) return;
        _phase += (float)delta;
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } button)
        {
            foreach (var (id, position) in _positions)
            {
                // The first location within 26 pixels in dictionary order wins; 26 matches the
                // ping ring, beyond the 20-pixel location ring.
                if (button.Position.DistanceTo(position) <= 26f)
                {
                    _travel(id);
                    return;
                }
            }
        }
    }

    public override void _Draw()
    {
        var state = _state();
        var foggy = state?.Weather == "Fog";
        var rainy = state?.Weather == "Rain";
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(rainy ? "07101b" : (foggy ? "0e131a" : "0a0f18")));
        // The background is drawn before this check, so missing or empty state still shows a
        // tinted panel with the loading text.
        if (state == null || state.Locations.Count == 0)
        {
            DrawString(ThemeDB.FallbackFont, new Vector2(18, 30), "» Stadtkarte lädt …", HorizontalAlignment.Left, -1, 14, new Color("3f8f7f"));
            return;
        }
        _positions = Layout(state.Locations.Select(l => l.Id).ToArray());
        var routeColor = _accessibility.ColorBlindSafe ? new Color("5bbcff") : new Color("57e0a8");
        var dangerColor = _accessibility.ColorBlindSafe ? new Color("ffd34e") : new Color("ff5064");
        // Routen
        foreach (var route in state.Routes)
        {
            // Routes whose endpoint has no laid-out location are skipped.
            if (!_positions.TryGetValue(route.From, out var from) || !_positions.TryGetValue(route.To, out var to)) continue;
            // High-risk routes get a 1-pixel underlay and a red-tinted line, others a 3-pixel
            // underlay.
            DrawLine(from, to, new Color(foggy ? "16262e" : "1c3a44"), route.Risk == "High" ? 1 : 3);
            DrawLine(from, to, new Color(route.Risk == "High" ? "5a2a34" : "224b44"), 1f);
        }
        // Aktivität
        var counts = (_collab()?.Positions ?? Array.Empty<PlayerPosition>()).GroupBy(position => position.LocationId).ToDictionary(group => group.Key, group => group.Count());
        var pingIds = (_collab()?.Pings ?? Array.Empty<MapPing>()).Select(ping => ping.TargetId).ToHashSet();
        var districtSecurity = state.Districts.ToDictionary(district => district.Id, district => district.Security);
        var currentId = PlayerLocator.Me(state)?.LocationId;
        foreach (var location in state.Locations)
        {
            if (!_positions.TryGetValue(location.Id, out var pos)) continue;
            // A location whose district is unknown gets security 0 and the route color; 4 or more
            // uses the danger color.
            var security = districtSecurity.GetValueOrDefault(location.DistrictId);
            var here = location.Id == currentId;
            var color = here ? new Color("ffd478") : (security >= 4 ? dangerColor : routeColor);
            // The current location's ring alpha swings between 0 and 1 at 5 radians per second;
            // others stay at 0.3.
            var pulse = here ? 0.5f + 0.5f * Mathf.Sin(_phase * 5f) : 0.3f;
            DrawArc(pos, 20, 0, Mathf.Tau, 28, new Color(color, pulse), here ? 2 : 1);
            DrawCircle(pos, 16, new Color(color, 0.12f));
            DrawCircle(pos, 6, color);
            if (pingIds.Contains(location.Id)) DrawArc(pos, 26, 0, Mathf.Tau, 24, new Color(dangerColor, 0.6f + 0.4f * Mathf.Sin(_phase * 9f)), 2);
            if (counts.TryGetValue(location.Id, out var crew)) DrawString(ThemeDB.FallbackFont, pos + new Vector2(12, -10), $"●{crew}", HorizontalAlignment.Left, -1, 12, new Color("ffd478"));
            // The 140-pixel label box starts 70 pixels left, centring the name under the marker.
            DrawString(ThemeDB.FallbackFont, pos + new Vector2(-70, 30), location.Name, HorizontalAlignment.Center, 140, 11, new Color("bfe8dc"));
        }
        // Atmosphäre
        if (rainy)
            for (float x = 12; x < Size.X; x += 26)
                DrawLine(new Vector2(x + Mathf.Sin(_phase) * 4, 10), new Vector2(x - 8, Size.Y - 10), new Color("6e9bb5", 0.13f));
        if (foggy) DrawRect(new Rect2(Vector2.Zero, Size), new Color("9fb4c0", 0.06f));
        DrawString(ThemeDB.FallbackFont, new Vector2(14, Size.Y - 8), "KLICK: reisen · Wetter " + state.Weather, HorizontalAlignment.Left, -1, 10, new Color("3f5f56"));
    }

    private Dictionary<string, Vector2> Layout(string[] ids)
    {
        var result = new Dictionary<string, Vector2>();
        if (ids.Length == 0) return result;
        var center = new Vector2(Size.X / 2f, Size.Y / 2f - 10);
        if (ids.Length == 1) { result[ids[0]] = center; return result; }
        // Radius is 32% of the shorter side, so an 800 by 600 control gives 192 pixels.
        var radius = Math.Min(Size.X, Size.Y) * 0.32f;
        for (var i = 0; i < ids.Length; i++)
        {
            // Subtracting half pi puts the first id at the top, then clockwise on screen: four ids
            // land top, right, bottom, left.
            var angle = Mathf.Tau * i / ids.Length - Mathf.Pi / 2f;
            result[ids[i]] = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }
        return result;
    }
}
