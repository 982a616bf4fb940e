/*
 * Draws a workshop bench from the last loadout and pending command passed to Update, which stores
 * them and queues a redraw. _Draw paints a header with used and total slots, a scan-decision line,
 * and one bay per entry from OwnershipFx.Bays. The bays share the width evenly and are coloured
 * empty, pending removal or fitted. Up to two material tokens with counts are drawn near the top
 * right. Every colour comes from AccessibilityPalette using the stored settings.
 */
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>The workshop bench: every module bay drawn as free, fitted or pending removal,
/// with the available materials shown alongside.</summary>
public partial class WorkshopBoard : Control
{
    private readonly AccessibilitySettings _settings;
    private LoadoutDto _loadout;
    private string _pending;

    public WorkshopBoard(AccessibilitySettings settings = null)
    {
        // A null argument is replaced with default settings, so palette calls always get an
        // object.
        _settings = settings ?? new AccessibilitySettings();
        CustomMinimumSize = new Vector2(280, 110);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Update(LoadoutDto loadout, string pending)
    {
        _loadout = loadout; _pending = pending;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var night = AccessibilityPalette.Night(_settings);
        var cyan = AccessibilityPalette.Link(_settings);
        var muted = AccessibilityPalette.Muted(_settings);
        var taupe = AccessibilityPalette.Opportunity(_settings);
        var orange = AccessibilityPalette.Danger(_settings);
        var ivory = AccessibilityPalette.Text(_settings);

        DrawRect(new Rect2(Vector2.Zero, Size), night);
        DrawRect(new Rect2(1, 1, Size.X - 2, Size.Y - 2), AccessibilityPalette.Edge(_settings), filled: false);

        var font = ThemeDB.FallbackFont;
        // Without a loadout the header falls back to 0/2.
        DrawString(font, new Vector2(10, 16), $"WERKBANK  ·  PLÄTZE {_loadout?.Used ?? 0}/{_loadout?.Slots ?? 2}",
            HorizontalAlignment.Left, -1, 11, cyan);
        DrawString(font, new Vector2(10, 32), OwnershipFx.ScanDecision(_loadout),
            HorizontalAlignment.Left, -1, 10, muted);

        var bays = OwnershipFx.Bays(_loadout);
        // 28 pixels are held back for margins, and Max(1, …) avoids dividing by zero when there
        // are no bays. For example, width 280 with 2 bays gives w = 126, so bays start at x 10 and
        // 140 and are each 122 wide.
        var w = (Size.X - 28) / System.Math.Max(1, bays.Count);
        for (int i = 0; i < bays.Count; i++)
        {
            var bay = new Rect2(10 + i * (w + 4), 40, w - 4, Size.Y - 50);
            // A bay counts as pending only if it holds a module and the pending text is an unequip
            // command for that module's id.
            bool pending = bays[i].Module != null
                && OwnershipFx.IsPendingCommand(_pending, "build unequip ", bays[i].Module.Id);
            // The edge is muted for an empty bay, taupe while removal is pending and cyan when
            // fitted.
            var edge = bays[i].Module == null ? muted : pending ? taupe : cyan;

            DrawRect(bay, new Color(AccessibilityPalette.Graphite(_settings), 0.9f));
            DrawRect(bay, edge, filled: false, width: 1.6f);
            DrawString(font, bay.Position + new Vector2(8, 14), $"PLATZ {i + 1}",
                HorizontalAlignment.Left, -1, 10, muted);

            var port = new Rect2(bay.Position.X + 8, bay.Position.Y + 22, 48, 48);
            if (bays[i].Module == null)
            {
                DrawLine(port.GetCenter() + new Vector2(-8, 0), port.GetCenter() + new Vector2(8, 0), taupe, 2);
                DrawLine(port.GetCenter() + new Vector2(0, -8), port.GetCenter() + new Vector2(0, 8), taupe, 2);
                DrawString(font, bay.Position + new Vector2(64, 40), "FREI",
                    HorizontalAlignment.Left, -1, 12, taupe);
            }
            else
            {
                var m = bays[i].Module;
                // A pending module's sprite is drawn at 60% alpha, and a missing sprite falls back
                // to a translucent cyan square.
                if (!ArtStore.Draw(this, ArtCatalog.ModuleSprite(m.Id), port, pending ? new Color(1, 1, 1, 0.6f) : null, false))
                    DrawRect(port, new Color(cyan, 0.25f));
                DrawString(font, bay.Position + new Vector2(64, 36), m.Name,
                    HorizontalAlignment.Left, -1, 12, ivory);
                DrawString(font, bay.Position + new Vector2(64, 52), m.Benefit,
                    HorizontalAlignment.Left, -1, 10, muted);
                DrawString(font, bay.Position + new Vector2(64, bay.Size.Y - 8),
                    pending ? "AUSSTEHEND" : $"EINGEBAUT · {m.Id}",
                    HorizontalAlignment.Left, -1, 9, pending ? taupe : cyan);
            }
        }

        // Material tokens with a count, laid out leftwards from near the right edge.
        if (_loadout?.Materials is { Count: > 0 } && Size.Y > 100)
        {
            // The first token sits 120 pixels from the right edge and each later one moves 50 to
            // the left. Only the first two materials with a positive count are shown, and only
            // when the board is taller than 100 pixels.
            var x = Size.X - 120;
            foreach (var mat in _loadout.Materials.Where(m => m.Count > 0).Take(2))
            {
                ArtStore.Draw(this, ArtCatalog.ModuleSprite(mat.Id), new Rect2(x, 8, 16, 16), null, false);
                DrawString(font, new Vector2(x + 20, 20), $"{mat.Count}×",
                    HorizontalAlignment.Left, -1, 10, muted);
                x -= 50;
            }
        }
    }
}
