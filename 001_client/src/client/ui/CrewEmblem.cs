/*
 * Draws a small crew badge: a dark square with a thin border and a faint accent-coloured ring,
 * plus one of three line figures chosen by the identity's Motif and drawn in its Accent colour.
 * Update replaces the identity and asks Godot to repaint.
 */
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

// A small vector emblem for the player's crew: deterministic from identity motif.
public partial class CrewEmblem : Control
{
    /// <summary>
    /// Starts from whatever CrewFx.Identity returns for null, so _Draw has an identity to paint
    /// before Update is first called.
    /// </summary>
    private CrewIdentity _id = CrewFx.Identity(null);

    public CrewEmblem()
    {
        CustomMinimumSize = new Vector2(72, 72);
        // Ignore lets mouse events pass through to the controls beneath the emblem.
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    /// <summary>
    /// Godot only calls _Draw again after QueueRedraw, so without it a new identity would not
    /// appear until something else triggered a repaint.
    /// </summary>
    public void Update(CrewIdentity identity) { _id = identity; QueueRedraw(); }

    public override void _Draw()
    {
        var accent = new Color(_id.Accent);
        var metal = new Color("8aa0b3");
        var bg = new Color("0c121c");
        var border = new Color("24344c");
        // All figure offsets are fixed pixels around this centre, sized for the 72×72 minimum, so
        // a larger control keeps the same drawing, centred.
        var c = Size / 2f;
        DrawRect(new Rect2(Vector2.Zero, Size), bg);
        DrawRect(new Rect2(Vector2.Zero, Size), border, false, 1.4f);
        DrawArc(c, 28f, 0, Mathf.Tau, 28, new Color(accent, 0.35f), 2f);
        // Motif 1 is the fork and 2 the diamond; every other value falls through to the gate
        // figure.
        switch (_id.Motif)
        {
            case 1: // fork: two tines joined by a base
                DrawLine(c + new Vector2(-16, 18), c + new Vector2(0, -20), accent, 2.4f);
                DrawLine(c + new Vector2(16, 18), c + new Vector2(0, -20), accent, 2.4f);
                DrawLine(c + new Vector2(-16, 18), c + new Vector2(16, 18), metal, 1.6f);
                break;
            case 2: // loop: a closed diamond with an eye
                DrawPolyline(new[] {
                    c + new Vector2(0, -20), c + new Vector2(18, 0), c + new Vector2(0, 20),
                    c + new Vector2(-18, 0), c + new Vector2(0, -20),
                }, accent, 2.2f, true);
                DrawCircle(c, 4f, accent);
                break;
            default: // gate: a circle with two open brackets
                DrawCircle(c, 8f, accent);
                DrawArc(c, 18f, -0.8f, 0.8f, 10, accent, 2f);
                DrawArc(c, 18f, Mathf.Pi - 0.8f, Mathf.Pi + 0.8f, 10, accent, 2f);
                break;
        }
    }
}
