/*
 * Draws a small square status icon entirely with Godot draw calls, in an accent colour on a dark
 * background. Kind maps the given name to one of six shapes, with a shield for unknown names.
 * Every shape is placed in fractions of the square's side, so it scales with the control, and a
 * redraw is queued whenever the control is resized.
 */
using Godot;

namespace BlackHatCity.Client;

/// Self-drawn glyph for the status strip: CPU chip, RAM bars, disk, battery and gear,
/// and a shield for anything else. A C# _Draw(), no icon assets needed.
public partial class GlyphIcon : Control
{
    private readonly string _kind;
    private readonly Color _accent;

    public GlyphIcon(string kind, string accent)
    {
        _kind = kind;
        _accent = new Color(accent);
        // Ignore lets mouse events pass to the controls behind the icon.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        // Drawing depends on Size, so each resize must trigger _Draw again.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        // The icon is a centred square with the shorter side: a 40×24 control gives s = 24 and
        // offset o = (8, 0).
        float s = Mathf.Min(Size.X, Size.Y);
        // Below 8 pixels nothing is drawn, not even the background.
        if (s < 8f)
            return;

        var o = new Vector2((Size.X - s) / 2f, (Size.Y - s) / 2f);
        // Maps unit-square fractions to pixels: with s = 24 and o = (8, 0), R(0.28, 0.28, 0.44,
        // 0.44) starts at (14.72, 6.72) and is 10.56 wide.
        Rect2 R(float x, float y, float w, float h) => new(o + new Vector2(x * s, y * s), new Vector2(w * s, h * s));

        var bg = new Color("0a141c");
        DrawRect(new Rect2(o, new Vector2(s, s)), bg);
        // Unfilled one-pixel frame in the accent at half alpha.
        DrawRect(new Rect2(o, new Vector2(s, s)), new Color(_accent, 0.5f), false, 1f);
        var fg = new Color(_accent, 0.85f);

        switch (Kind())
        {
            case "cpu":
                DrawRect(R(0.28f, 0.28f, 0.44f, 0.44f), fg);
                // Background-coloured inner square hollows the chip body.
                DrawRect(R(0.36f, 0.36f, 0.28f, 0.28f), bg);
                for (int i = 0; i < 4; i++)
                {
                    // Four pins per side, at 0.30, 0.43, 0.56 and 0.69 of the side.
                    float p = 0.3f + i * 0.13f;
                    DrawRect(R(p, 0.16f, 0.05f, 0.1f), fg);
                    DrawRect(R(p, 0.74f, 0.05f, 0.1f), fg);
                    DrawRect(R(0.16f, p, 0.1f, 0.05f), fg);
                    DrawRect(R(0.74f, p, 0.1f, 0.05f), fg);
                }
                break;
            case "ram":
                DrawRect(R(0.14f, 0.34f, 0.72f, 0.34f), fg);
                DrawRect(R(0.18f, 0.4f, 0.64f, 0.14f), bg);
                for (int i = 0; i < 6; i++)
                    DrawRect(R(0.2f + i * 0.11f, 0.68f, 0.05f, 0.08f), fg);
                break;
            case "disk":
                DrawRect(R(0.2f, 0.22f, 0.6f, 0.56f), fg);
                DrawRect(R(0.2f, 0.22f, 0.6f, 0.56f), bg, false, 1f);
                // A background disc over the body, then a small accent hub at its centre.
                DrawCircle(o + new Vector2(0.5f * s, 0.5f * s), 0.16f * s, bg);
                DrawCircle(o + new Vector2(0.5f * s, 0.5f * s), 0.05f * s, fg);
                break;
            case "battery":
                DrawRect(R(0.2f, 0.3f, 0.54f, 0.4f), fg, false, 2f);
                DrawRect(R(0.74f, 0.4f, 0.06f, 0.2f), fg);
                // The charge bar has a fixed width and shows no real level.
                DrawRect(R(0.24f, 0.34f, 0.3f, 0.32f), fg);
                break;
            case "gear":
                DrawCircle(o + new Vector2(0.34f * s, 0.5f * s), 0.14f * s, fg);
                DrawCircle(o + new Vector2(0.34f * s, 0.5f * s), 0.06f * s, bg);
                DrawRect(R(0.44f, 0.46f, 0.38f, 0.08f), fg);
                DrawRect(R(0.7f, 0.54f, 0.05f, 0.12f), fg);
                DrawRect(R(0.78f, 0.54f, 0.05f, 0.12f), fg);
                break;
            default:
                // Hexagonal shield, with a background-coloured cross cut into it by the two
                // rectangles after it.
                DrawColoredPolygon(new[]
                {
                    o + new Vector2(0.5f * s, 0.16f * s),
                    o + new Vector2(0.8f * s, 0.28f * s),
                    o + new Vector2(0.8f * s, 0.56f * s),
                    o + new Vector2(0.5f * s, 0.84f * s),
                    o + new Vector2(0.2f * s, 0.56f * s),
                    o + new Vector2(0.2f * s, 0.28f * s),
                }, new Color(_accent, 0.85f));
                DrawRect(R(0.46f, 0.36f, 0.08f, 0.28f), bg);
                DrawRect(R(0.36f, 0.46f, 0.28f, 0.08f), bg);
                break;
        }
    }

    /// <summary>
    /// Matching is case-sensitive: "Storage" draws the disk, any name starting with "Gear" draws
    /// the gear, and "cpu" in lower case falls through to the shield.
    /// </summary>
    private string Kind() => _kind switch
    {
        "Cpu" => "cpu",
        "Ram" => "ram",
        "Storage" => "disk",
        "Battery" => "battery",
        _ when _kind.StartsWith("Gear") => "gear",
        _ => "shield",
    };
}
