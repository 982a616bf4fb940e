/*
 * Draws one rack host as a custom-drawn control with no mouse handling. Update stores the host,
 * the pending command and the exposure flag, sets the minimum height by model and queues a redraw;
 * _Draw then paints only from those stored fields, using palette colours taken from the
 * accessibility settings. The drawing layers a background, a framed panel whose border colour
 * ranks exposure over reservation or pending over model, a server image with tier lamps, text
 * lines, a CPU load bar and a stash listing.
 */
using System;
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>One own rack, drawn from its host data.</summary>
public partial class RackBoard : Control
{
    readonly AccessibilitySettings _settings;
    HostDto? _host;
    string? _pending;
    bool _exposureLive;

    public RackBoard(AccessibilitySettings? settings = null)
    {
        _settings = settings ?? new AccessibilitySettings();
        CustomMinimumSize = new Vector2(320, 148);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Update(HostDto host, string? pending = null, bool exposureLive = false)
    {
        _host = host;
        _pending = pending;
        _exposureLive = exposureLive;
        // Compact hosts get 132 height, others 168; before the first Update the constructor's 148
        // applies.
        CustomMinimumSize = new Vector2(320, host.Model == "compact" ? 132 : 168);
        QueueRedraw();
    }

    public override void _Draw()
    {
        var host = _host;
        if (host is null) return;
        var compact = host.Model.Equals("compact", StringComparison.OrdinalIgnoreCase);
        var night = AccessibilityPalette.Night(_settings);
        var graphite = AccessibilityPalette.Graphite(_settings);
        var cyan = AccessibilityPalette.Link(_settings);
        var amber = AccessibilityPalette.Opportunity(_settings);
        var muted = AccessibilityPalette.Muted(_settings);
        var danger = AccessibilityPalette.Danger(_settings);
        var text = AccessibilityPalette.Text(_settings);
        // With width 320 a compact frame spans x 18 to 302, a standard one x 8 to 312, both inset
        // 8 vertically.
        var frame = compact ? new Rect2(18, 8, Size.X - 36, Size.Y - 16) : new Rect2(8, 8, Size.X - 16, Size.Y - 16);
        DrawRect(new Rect2(Vector2.Zero, Size), night);
        DrawRect(frame, compact ? new Color("141018") : graphite);
        // A host counts as owned while reserved or while a profile command naming its id is
        // pending.
        var owned = host.Reserved || OwnershipFx.IsPendingCommand(_pending, "rack profile ", host.Id);
        // Exposure wins over everything and paints the border in the danger colour; owned and
        // compact hosts both get amber; only an idle standard host gets cyan.
        var border = _exposureLive ? danger : owned ? amber : compact ? amber : cyan;
        DrawRect(frame, border, false, compact || owned || _exposureLive ? 2 : 2.2f);
        if (_exposureLive)
        {
            var t = frame.Position + new Vector2(frame.Size.X - 18, 14);
            DrawColoredPolygon(new[] { t, t + new Vector2(-8, 12), t + new Vector2(8, 12) }, danger);
        }
        var servPanel = new Rect2(frame.Position.X + 8, frame.Position.Y + 28, 96, 96);
        // When the image cannot be drawn, a cyan rectangle at 0.2 alpha fills the same 96 by 96
        // area.
        if (!ArtStore.Draw(this, "knoten/rack.svg", servPanel))
            DrawRect(servPanel, new Color(cyan, 0.2f));
        // At most two lamps exist: tier 0 or 1 lights one, tier 2 or above lights two.
        var lit = Math.Clamp(host.Tier, 1, 2);
        for (var slot = 0; slot < 2; slot++)
        {
            var lamp = new Vector2(servPanel.End.X + 14, servPanel.Position.Y + 18 + slot * 28);
            if (slot < lit)
            {
                // Only the highest lit lamp turns amber for an owned host.
                var lampColor = owned && slot == lit - 1 ? amber : cyan;
                DrawCircle(lamp, 5, lampColor);
                DrawCircle(lamp, 2, night);
            }
        }
        DrawString(ThemeDB.FallbackFont, frame.Position + new Vector2(10, 18), OwnershipFx.ProfileLabel(host.Profile).ToUpperInvariant(), HorizontalAlignment.Left, -1, 11, cyan);
        DrawString(ThemeDB.FallbackFont, frame.Position + new Vector2(frame.Size.X - 118, 18), OwnershipFx.RightsLabel(host), HorizontalAlignment.Left, -1, 10, host.OwnerKind.Equals("Crew", StringComparison.OrdinalIgnoreCase) ? amber : cyan);
        var x = servPanel.End.X + 28;
        DrawString(ThemeDB.FallbackFont, new Vector2(x, frame.Position.Y + 40), $"{OwnershipFx.ModelLabel(host.Model).ToUpperInvariant()}  ·  STUFE {host.Tier}", HorizontalAlignment.Left, -1, 12, text);
        DrawString(ThemeDB.FallbackFont, new Vector2(x, frame.Position.Y + 58), owned && host.Reserved ? "RESERVIERT / IM EINSATZ" : OwnershipFx.ReservationLabel(host.Reserved), HorizontalAlignment.Left, -1, 10, host.Reserved ? amber : AccessibilityPalette.Safe(_settings));
        DrawString(ThemeDB.FallbackFont, new Vector2(x, frame.Position.Y + 76), OwnershipFx.CapacityLine(host), HorizontalAlignment.Left, -1, 10, muted);
        DrawString(ThemeDB.FallbackFont, new Vector2(x, frame.Position.Y + 92), OwnershipFx.ProfileEffect(host), HorizontalAlignment.Left, -1, 10, amber);
        // Zero CPU gives zero load instead of dividing by zero; 3 busy of 4 gives 0.75 and a bar
        // filled three quarters, and the clamp caps busy above total at full.
        var load = host.Cpu == 0 ? 0f : (float)host.BusyCpu / host.Cpu;
        var bar = new Rect2(frame.Position.X + 10, frame.End.Y - 18, frame.Size.X - 20, 8);
        DrawRect(bar, night);
        DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * Math.Clamp(load, 0, 1), bar.Size.Y)), cyan);
        DrawRect(bar, muted, false, 1);
        if (host.Stash.Count > 0)
        {
            // The stash line sits just above the load bar, whose top is 18 above the frame bottom.
            DrawString(ThemeDB.FallbackFont, new Vector2(frame.Position.X + 10, frame.End.Y - 22), "DEPOT  " + string.Join(" · ", host.Stash.Select(f => $"{f.Name} {f.SizeMb} MB")), HorizontalAlignment.Left, -1, 9, amber);
        }
    }
}
