/*
 * Draws a five-segment trace meter and an optional pressure line, pulling both values from the
 * supplied callbacks on every redraw. _Process advances a clock and requests a redraw each frame,
 * and _Draw uses that clock to pulse the filled segments.
 */
using System;
using Godot;
using Godot.Bridge;

namespace BlackHatCity.Client {
/// <summary>Segmented TRACE bar (0–5) + police-pressure readout. Fully code-driven.</summary>
public partial class TraceBar : Control {
    /// <summary>
    /// Values are pulled rather than pushed, so the bar always shows the current state without
    /// external update calls.
    /// </summary>
    private readonly Func<int> _trace, _police;
    private float _phase = 0;
    public TraceBar(Func<int> trace, Func<int> police) {
        _trace = trace; _police = police;
        CustomMinimumSize = new Vector2(220, 26);
        // Ignore lets clicks pass through to controls beneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }
    public override void _Process(double delta) { _phase += (float)delta; QueueRedraw(); }
    public override void _Draw() {
        int t = Mathf.Clamp(_trace(), 0, 5), p = Mathf.Clamp(_police(), 0, 5);
        DrawString(ThemeDB.FallbackFont, new Vector2(0, 11), "TRACE", HorizontalAlignment.Left, -1, 12, new Color("8ea9a2"));
        // With Size.X 220, each segment is (220 − 52 − 34) / 5 = 26.8 pixels wide.
        float x0 = 52, seg = (Size.X - x0 - 34) / 5.0f;
        // Four colour tiers: trace 0, trace 1–2, trace 3, and trace 4–5.
        Color col = t >= 4 ? new Color("ff5064") : t >= 3 ? new Color("ffb44e") : t >= 1 ? new Color("ffe27a") : new Color("57e0a8");
        // At trace 3 or higher, alpha swings between 0.2 and 1.0 as _phase grows; below that it
        // stays fully opaque.
        float blinkRate = t >= 3 ? (0.6f + 0.4f * Mathf.Sin(_phase * 8)) : 1f;
        for (int i = 0; i < 5; i++) {
            var r = new Rect2(x0 + i * seg + 2, 6, seg - 4, 12);
            DrawRect(r, new Color("16202a")); 
            if (i < t) DrawRect(r, new Color(col.R, col.G, col.B, blinkRate));
            DrawRect(r, new Color("24333f"), false, 1);
        }
        DrawString(ThemeDB.FallbackFont, new Vector2(Size.X - 28, 16), $"{t}/5", HorizontalAlignment.Left, -1, 13, col);
        // The pressure line is drawn only when the clamped value is above zero.
        if (p > 0) DrawString(ThemeDB.FallbackFont, new Vector2(x0, 26), $"FAHNDUNG {p}/5", HorizontalAlignment.Left, -1, 10, new Color("ff8a6a"));
    }
}
}
