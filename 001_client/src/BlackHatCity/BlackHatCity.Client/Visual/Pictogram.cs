/*
 * A Godot control that draws one small vector icon, chosen by a VisualIcon value, entirely with
 * Draw* primitives in colors taken from AccessibilityPalette for the current settings. The
 * constructor fixes a square minimum size and makes the control inert to the mouse. Changing Kind
 * or calling Apply stores the new value and queues a redraw. _Draw then reads the stored kind,
 * settings and tint. All geometry is scaled from the shorter side of the control, so one icon
 * definition works at any size. Some kinds share one drawing.
 */
using System;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// One pictogram, drawn with primitives in the selected accessibility palette.
/// </summary>
public partial class Pictogram : Control
{
    private VisualIcon _kind;
    private AccessibilitySettings _settings;
    /// <summary>
    /// Optional override for the main stroke color, set only in the constructor; when null, _Draw
    /// falls back to the palette's link color.
    /// </summary>
    private Color? _tint;

    /// <summary>
    /// size sets the minimum width and height in pixels, 26 by default; the control can still be
    /// laid out larger, and _Draw then scales to fit.
    /// </summary>
    public Pictogram(VisualIcon kind, AccessibilitySettings settings, int size = 26, Color? tint = null)
    {
        _kind = kind;
        _settings = settings;
        _tint = tint;
        CustomMinimumSize = new Vector2(size, size);
        // Ignore lets clicks and hovers pass through to whatever control lies beneath the icon.
        MouseFilter = MouseFilterEnum.Ignore;
        // ShrinkCenter on both axes keeps containers from stretching the icon and centers it in
        // the space it gets.
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public VisualIcon Kind
    {
        get => _kind;
        // _Draw only reruns when a redraw is requested, so without QueueRedraw a new kind would
        // not appear.
        set { _kind = value; QueueRedraw(); }
    }

    /// <summary>
    /// Replaces only the settings; a tint given at construction keeps overriding the main color,
    /// while the muted, danger and opportunity accents still follow the new settings.
    /// </summary>
    public void Apply(AccessibilitySettings settings)
    {
        _settings = settings;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Colors are resolved on every draw instead of cached, so settings passed through Apply
        // take effect on the next redraw.
        var color = _tint ?? AccessibilityPalette.Link(_settings);
        var muted = AccessibilityPalette.Muted(_settings);
        var red = AccessibilityPalette.Danger(_settings);
        var green = AccessibilityPalette.Opportunity(_settings);
        // The icon lives in a centered square whose side is the shorter dimension; for a 40×26
        // control, w = 26, origin = (7, 0), center = (20, 13) and pad = 4.68.
        float w = Math.Min(Size.X, Size.Y);
        var origin = (Size - new Vector2(w, w)) / 2f;
        var center = origin + new Vector2(w, w) / 2f;
        // An inset of 18% of the side is used as the margin by most shapes.
        float pad = w * 0.18f;

        switch (_kind)
        {
            case VisualIcon.Chip:
                // The screen outline is 0.48w tall from the top inset, and the two lines below it
                // are a short stand and a wider base.
                DrawRect(new Rect2(origin.X + pad, origin.Y + pad, w - (2 * pad), w * 0.48f), color, false, 1.6f);
                DrawLine(center + new Vector2(-(w * 0.12f), w * 0.22f), center + new Vector2(w * 0.12f, w * 0.22f), color, 1.6f);
                DrawLine(center + new Vector2(-(w * 0.22f), w * 0.32f), center + new Vector2(w * 0.22f, w * 0.32f), color, 2f);
                break;
            case VisualIcon.Json:
                // Three outlined bars, each 0.18w tall, are placed 0.22w apart, leaving a 0.04w
                // gap. Each bar gets a dot 4 px in from the right inset; that offset and the dot
                // radius are fixed pixels and do not scale with w.
                for (int i = 0; i < 3; i++)
                {
                    var y = origin.Y + pad + i * (w * 0.22f);
                    DrawRect(new Rect2(origin.X + pad, y, w - (2 * pad), w * 0.18f), color, false, 1.4f);
                    DrawCircle(new Vector2(origin.X + w - pad - 4, y + (w * 0.09f)), 1.6f, color);
                }
                break;
            case VisualIcon.Link:
                // Angles are in radians measured from the +X axis. The arcs centered on 0 bulge to
                // the right, and those centered on π bulge to the left, giving paired brackets
                // around a filled dot, with the outer pair muted.
                DrawCircle(center, w * 0.12f, color);
                DrawArc(center, w * 0.28f, -0.8f, 0.8f, 12, color, 1.4f);
                DrawArc(center, w * 0.28f, Mathf.Pi - 0.8f, Mathf.Pi + 0.8f, 12, color, 1.4f);
                DrawArc(center, w * 0.4f, -0.7f, 0.7f, 12, muted, 1.2f);
                DrawArc(center, w * 0.4f, Mathf.Pi - 0.7f, Mathf.Pi + 0.7f, 12, muted, 1.2f);
                break;
            case VisualIcon.ContrastHigh:
                // Six points plus a repeat of the first, so the polyline closes into a hexagon;
                // the final true turns on antialiasing.
                Vector2[] tiny =
                {
                    center + new Vector2(0, -(w * 0.36f)), center + new Vector2(w * 0.28f, -(w * 0.18f)),
                    center + new Vector2(w * 0.28f, w * 0.1f), center + new Vector2(0, w * 0.36f),
                    center + new Vector2(-(w * 0.28f), w * 0.1f), center + new Vector2(-(w * 0.28f), -(w * 0.18f)),
                    center + new Vector2(0, -(w * 0.36f)),
                };
                DrawPolyline(tiny, color, 1.5f, true);
                break;
            case VisualIcon.MotionReduced:
                // A page outline whose top-right corner is cut off by 0.18w. The last point
                // repeats the first to close the shape.
                Vector2[] page =
                {
                    origin + new Vector2(pad + 2, pad), origin + new Vector2(w - pad - (w * 0.18f), pad),
                    origin + new Vector2(w - pad, pad + (w * 0.18f)), origin + new Vector2(w - pad, w - pad),
                    origin + new Vector2(pad + 2, w - pad), origin + new Vector2(pad + 2, pad),
                };
                DrawPolyline(page, color, 1.5f, true);
                // These two lines draw the folded corner: down from the cut, then right to the
                // page edge.
                DrawLine(origin + new Vector2(w - pad - (w * 0.18f), pad), origin + new Vector2(w - pad - (w * 0.18f), pad + (w * 0.18f)), color, 1.2f);
                DrawLine(origin + new Vector2(w - pad - (w * 0.18f), pad + (w * 0.18f)), origin + new Vector2(w - pad, pad + (w * 0.18f)), color, 1.2f);
                break;
            case VisualIcon.Opportunity:
            case VisualIcon.ConnectionStrong:
                // An arc from 0 to 2π draws a full ring. The green stroke runs from the center to
                // the ring's right edge, and a diagonal tick sits above it.
                DrawArc(center, w * 0.22f, 0, Mathf.Pi * 2f, 20, color, 1.6f);
                DrawLine(center, center + new Vector2(w * 0.22f, 0), green, 1.6f);
                DrawLine(center + new Vector2(w * 0.12f, -(w * 0.28f)), center + new Vector2(w * 0.32f, -(w * 0.08f)), color, 1.6f);
                break;
            case VisualIcon.Database:
            case VisualIcon.ContactsList:
                // A square inset by pad on every side, with a diagonal link between two dots of
                // fixed 2.2 px radius, the first in green.
                DrawRect(new Rect2(origin.X + pad, origin.Y + pad, w - (2 * pad), w - (2 * pad)), color, false, 1.4f);
                DrawLine(center + new Vector2(-(w * 0.18f), -(w * 0.1f)), center + new Vector2(w * 0.2f, w * (0.16f)), color, 1.4f);
                DrawCircle(center + new Vector2(-(w * 0.18f), -(w * 0.1f)), 2.2f, green);
                DrawCircle(center + new Vector2(w * 0.2f, w * (0.16f)), 2.2f, color);
                break;
            case VisualIcon.Radar:
            case VisualIcon.Detection:
                DrawArc(center, w * 0.28f, 0, Mathf.Pi * 2f, 24, color, 1.5f);
                DrawLine(center + new Vector2(0, -(w * 0.16f)), center + new Vector2(0, w * 0.16f), color, 1.6f);
                // Two half-circle arcs offset above and below the center, with the vertical line
                // through them.
                DrawArc(center + new Vector2(0, -(w * 0.05f)), w * 0.1f, Mathf.Pi * 0.15f, Mathf.Pi * 1.15f, 10, color, 1.3f);
                DrawArc(center + new Vector2(0, w * (0.06f)), w * 0.1f, -Mathf.Pi * 0.85f, Mathf.Pi * 0.15f, 10, color, 1.3f);
                break;
            case VisualIcon.SignalBad:
            case VisualIcon.ConnectionWeak:
                // Godot's Y axis points down, so the arc from π to 2π is the upper half of the
                // circle, forming shoulders under the head circle.
                DrawArc(center + new Vector2(0, -(w * 0.14f)), w * 0.12f, 0, Mathf.Pi * 2f, 16, color, 1.5f);
                DrawArc(center + new Vector2(0, w * (0.22f)), w * 0.22f, Mathf.Pi, Mathf.Pi * 2f, 12, color, 1.5f);
                DrawArc(center + new Vector2(-(w * 0.22f), -(w * 0.08f)), w * 0.08f, 0, Mathf.Pi * 2f, 12, muted, 1.2f);
                DrawArc(center + new Vector2(w * 0.22f, -(w * 0.08f)), w * 0.08f, 0, Mathf.Pi * 2f, 12, muted, 1.2f);
                break;
            case VisualIcon.WarningTriangle:
                // The triangle is filled first with the danger color at 18% alpha, so the outline,
                // bar and dot drawn afterwards sit on top at full opacity.
                DrawColoredPolygon(
                    new[]
                    {
                        center + new Vector2(0, -(w * 0.36f)), center + new Vector2(w * 0.34f, w * 0.3f),
                        center + new Vector2(-(w * 0.34f), w * 0.3f),
                    },
                    new Color(red, 0.18f));
                Vector2[] tri =
                {
                    center + new Vector2(0, -(w * 0.36f)), center + new Vector2(w * 0.34f, w * 0.3f),
                    center + new Vector2(-(w * 0.34f), w * 0.3f), center + new Vector2(0, -(w * 0.36f)),
                };
                DrawPolyline(tri, red, 1.6f, true);
                DrawLine(center + new Vector2(0, -(w * 0.12f)), center + new Vector2(0, w * (0.08f)), red, 1.8f);
                DrawCircle(center + new Vector2(0, w * (0.18f)), 1.6f, red);
                break;
            case VisualIcon.Mail:
                // The top edge is at 1.2 × pad and the height is w − 2.4 × pad, so the envelope is
                // vertically centered; the two lines meet just below the center to form the flap.
                DrawRect(new Rect2(origin.X + pad, origin.Y + pad * 1.2f, w - (2 * pad), w - (2.4f * pad)), color, false, 1.5f);
                DrawLine(origin + new Vector2(pad, pad * 1.2f), center + new Vector2(0, w * 0.08f), color, 1.3f);
                DrawLine(origin + new Vector2(w - pad, pad * 1.2f), center + new Vector2(0, w * 0.08f), color, 1.3f);
                break;
            case VisualIcon.BriefcaseTech:
                // The body is 0.44w wide starting 0.08w above center; the three lines above it
                // form the handle.
                DrawRect(new Rect2(center.X - (w * 0.22f), center.Y - (w * 0.08f), w * (0.44f), w * 0.32f), color, false, 1.4f);
                DrawLine(center + new Vector2(-(w * 0.1f), -(w * 0.08f)), center + new Vector2(-(w * 0.1f), -(w * 0.2f)), color, 1.4f);
                DrawLine(center + new Vector2(w * 0.1f, -(w * 0.08f)), center + new Vector2(w * 0.1f, -(w * 0.2f)), color, 1.4f);
                DrawLine(center + new Vector2(-(w * 0.1f), -(w * 0.2f)), center + new Vector2(w * 0.1f, -(w * 0.2f)), color, 1.4f);
                break;
            case VisualIcon.Coin:
                DrawArc(center, w * 0.32f, 0, Mathf.Pi * 2f, 24, color, 1.5f);
                DrawLine(center + new Vector2(-(w * 0.32f), 0), center + new Vector2(w * 0.32f, 0), color, 1.2f);
                DrawArc(center, w * 0.16f, 0, Mathf.Pi * 2f, 16, color, 1.2f);
                break;
            case VisualIcon.Log:
                DrawRect(new Rect2(origin.X + pad, origin.Y + pad, w - (2 * pad), w - (2 * pad)), color, false, 1.4f);
                DrawLine(center + new Vector2(-(w * 0.18f), -(w * 0.12f)), center + new Vector2(w * 0.18f, -(w * 0.12f)), color, 1.2f);
                DrawLine(center + new Vector2(-(w * 0.18f), 0), center + new Vector2(w * 0.12f, 0), color, 1.2f);
                DrawLine(center + new Vector2(-(w * 0.18f), w * 0.12f), center + new Vector2(w * 0.08f, w * 0.12f), muted, 1.2f);
                break;
            case VisualIcon.Stats:
            case VisualIcon.CooldownBar:
                // Three outlined bars of differing heights at left, middle and right.
                DrawRect(new Rect2(origin.X + pad, center.Y - (w * 0.08f), w * 0.22f, w * 0.32f), color, false, 1.3f);
                DrawRect(new Rect2(center.X - (w * 0.08f), origin.Y + pad, w * 0.2f, w * 0.52f), color, false, 1.3f);
                DrawRect(new Rect2(center.X + (w * 0.16f), center.Y, w * 0.16f, w * 0.24f), color, false, 1.3f);
                break;
            case VisualIcon.ObjectiveTech:
                DrawLine(center + new Vector2(-(w * 0.22f), w * 0.32f), center + new Vector2(-(w * 0.22f), -(w * 0.32f)), color, 1.6f);
                DrawColoredPolygon(
                    new[]
                    {
                        center + new Vector2(-(w * 0.2f), -(w * 0.32f)), center + new Vector2(w * 0.3f, -(w * 0.18f)),
                        center + new Vector2(-(w * 0.2f), -(w * 0.04f)),
                    },
                    new Color(color, 0.85f));
                break;
            case VisualIcon.Reputation:
                DrawRect(new Rect2(origin.X + pad, origin.Y + pad, w - (2 * pad), w - (2 * pad)), color, false, 1.4f);
                DrawLine(center + new Vector2(-(w * 0.12f), w * 0.04f), center + new Vector2(-(w * 0.02f), w * (0.16f)), green, 1.6f);
                DrawLine(center + new Vector2(-(w * 0.02f), w * 0.16f), center + new Vector2(w * 0.18f, -(w * 0.12f)), green, 1.6f);
                break;
            case VisualIcon.SlammingCard:
                DrawLine(center + new Vector2(-(w * 0.28f), w * (0.22f)), center + new Vector2(w * 0.08f, -(w * 0.28f)), color, 1.6f);
                DrawLine(center + new Vector2(w * 0.28f, w * (0.22f)), center + new Vector2(-(w * 0.08f), -(w * 0.28f)), red, 1.6f);
                break;
            case VisualIcon.DrawCard:
                Vector2[] cards =
                {
                    center + new Vector2(-(w * 0.28f), w * (0.2f)), center + new Vector2(-(w * 0.1f), -(w * 0.28f)),
                    center + new Vector2(w * 0.22f, -(w * 0.12f)), center + new Vector2(w * 0.3f, w * (0.24f)),
                    center + new Vector2(-(w * 0.28f), w * (0.2f)),
                };
                DrawPolyline(cards, color, 1.5f, true);
                break;
            case VisualIcon.TradeCards:
                DrawRect(new Rect2(center.X - (w * 0.28f), center.Y - (w * 0.08f), w * (0.22f), w * 0.22f), color, false, 1.3f);
                // Three overlapping outlined squares of 0.22w, each in a different palette color.
                DrawRect(new Rect2(center.X, center.Y - (w * 0.2f), w * (0.22f), w * 0.22f), green, false, 1.3f);
                DrawRect(new Rect2(center.X - (w * 0.12f), center.Y + (w * 0.08f), w * (0.22f), w * 0.22f), muted, false, 1.3f);
                break;
            case VisualIcon.NodeHotspot:
                DrawArc(center, w * 0.16f, 0, Mathf.Pi * 2f, 16, color, 1.5f);
                // Six spokes at 60° steps run from the ring (0.16w) outward to 0.34w; for i = 1
                // the angle is π/3.
                for (int i = 0; i < 6; i++)
                {
                    float angle = i * Mathf.Pi * 2f / 6f;
                    var a = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (w * 0.16f);
                    var b = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (w * 0.34f);
                    DrawLine(a, b, color, 1.5f);
                }
                break;
            // Any kind without its own case, including values added to VisualIcon later, is drawn
            // as a plain ring.
            default:
                DrawArc(center, w * 0.28f, 0, Mathf.Pi * 2f, 20, color, 1.5f);
                break;
        }
    }
}
