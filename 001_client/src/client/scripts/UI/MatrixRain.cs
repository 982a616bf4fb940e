/*
 * Paints a full-size background of falling digit columns that ignores mouse input and freezes
 * while reduced motion is on.
 */
using Godot;

namespace BlackHatCity.Client;

public partial class MatrixRain : Control
{
    private readonly MenuPrefs _prefs;
    private float[] _cols = System.Array.Empty<float>();
    private readonly System.Random _rng = new();

    public MatrixRain(MenuPrefs prefs)
    {
        _prefs = prefs;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Resized += Reset;
        Reset();
    }

    private void Reset()
    {
        // One random head height per 16-pixel column, rebuilt on each resize; a width of 100 gives
        // 6 columns, and at least one column always exists.
        _cols = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(new float[System.Math.Max(1, (int)(Size.X / 16f))], _ => (float)_rng.NextDouble() * Size.Y));
    }

    public override void _Process(double delta)
    {
        if (_prefs.ReducedMotion) return;
        for (var i = 0; i < _cols.Length; i++)
        {
            // Column speeds cycle from 60 to 140 px/s by index; a head 40 px past the bottom
            // respawns up to 200 px above the top.
            _cols[i] += (float)delta * (60 + (i % 5) * 20);
            if (_cols[i] > Size.Y + 40) _cols[i] = -(float)_rng.NextDouble() * 200;
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        var font = ThemeDB.FallbackFont;
        for (var col = 0; col < _cols.Length; col++)
        {
            var x = col * 16f;
            // Six glyphs trail upward from each head, their alpha fading from 0.175 to 0.035.
            for (var trail = 0; trail < 6; trail++)
            {
                var y = _cols[col] - trail * 16f;
                if (y < 0 || y > Size.Y) continue;
                var ch = (char)(48 + (col * 7 + (int)(y / 16f) + trail) % 10);
                var alpha = (0.5f - trail * 0.08f) * 0.35f;
                DrawString(font, new Vector2(x, y), ch.ToString(), HorizontalAlignment.Left, -1, 14, new Color("2f9a72", System.Math.Max(0.03f, alpha)));
            }
        }
    }
}
