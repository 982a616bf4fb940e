/*
 * Draws the orienting header for a district once Show has been called, and nothing before that.
 * Show asks ArtCatalog for a frame built from the game state, an optional district id and the
 * current settings, then resizes the control and queues a redraw. _Draw paints the frame's scene
 * art in a rectangle scaled by UiScale, or a dark fill if the art is missing. It then adds an
 * outline, an optional triangle mark and the frame's word.
 */
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>The orienting bar for the district carrying live exposure.
/// Colour is never the only signal here.</summary>
public partial class ConflictHeader : Control
{
    private ArtCatalog.HeaderFrame _frame;
    private bool _shown;

    public ConflictHeader()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        Fit();
    }

    public void Show(GameStateDto state, string? revierId = null)
    {
        _frame = ArtCatalog.ConflictHeader(state, revierId, ArtStore.Settings);
        _shown = true;
        // Fit runs again here so the minimum size follows whatever UiScale returns at this point.
        Fit();
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Until Show runs, _frame holds its default value, so drawing is skipped.
        if (!_shown) return;
        var scale = ArtStore.UiScale();
        var rect = new Rect2(4, 4, 256 * scale, 224 * scale);

        if (!ArtStore.Draw(this, _frame.Scene, rect, null, false))
            DrawRect(rect, new Color("0c121c"));

        // High contrast adds a second outline 3 pixels outside the first.
        DrawRect(rect, new Color(_frame.Hex), false, 2);
        if (ArtStore.Settings?.HighContrast == true)
            DrawRect(rect.Grow(3), new Color(VisualStyle.LinkOf(ArtStore.Settings)), false, 2);

        // The shape vocabulary carries the state without colour.
        if (_frame.Triangle)
        {
            float s = 24 * scale;
            ArtStore.Draw(this, ArtCatalog.StatusMark("EXPOSITION LÄUFT"),
                new Rect2(rect.Size.X - s - 8, 8, s, s), null, true);
        }

        DrawString(ThemeDB.FallbackFont, new Vector2(8, rect.Size.Y - 8), _frame.Word,
            HorizontalAlignment.Left, rect.Size.X - 16, 12, new Color("e8eef4"));
    }

    void Fit()
    {
        var scale = ArtStore.UiScale();
        // The extra 8 covers the 4-pixel offset on each side; at scale 1 this gives 264×232.
        CustomMinimumSize = new Vector2(256 * scale + 8, 224 * scale + 8);
    }
}
