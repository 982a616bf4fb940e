/*
 * Paints a fixed skyline of dark blocks with scattered lit windows over the whole area, passing
 * mouse input through and repainting on resize.
 */
using Godot;

namespace BlackHatCity.Client;

/// <summary>Retro skyline wallpaper painted behind the menu — no imagery.</summary>
public partial class Wallpaper : Control
{
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        var b = Size.Y;
        // A fixed seed replays the same sequence, so redraws keep the skyline unchanged.
        var rng = new System.Random(7); // deterministic "skyline"
        float x = 0;
        while (x < Size.X)
        {
            var w = 30 + rng.Next(50);
            // Height is 40 plus up to 22% of the control height; at 500 pixels, 40 to 149.
            var h = 40 + rng.Next((int)(Size.Y * 0.22f));
            DrawRect(new Rect2(x, b - h, w - 4, h), new Color("0a141b"));
            for (var yy = b - h + 8; yy < b - 6; yy += 14)
                for (var xx = x + 6; xx < x + w - 8; xx += 12)
                    if (rng.Next(3) == 0)
                        DrawRect(new Rect2(xx, yy, 4, 5), new Color("1c4b3f")); // lit window
            x += w;
        }
        DrawRect(new Rect2(0, b, Size.X, Size.Y - b), new Color("070d13"));
    }
}
