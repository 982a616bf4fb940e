/*
 * Draws the player's own rig as a circuit board, with one bay per slot showing its part, free
 * space, lock or pending offer, and overlays flat buttons so each bay can be clicked or focused.
 * The owner pushes state through Update, which only stores it and queues a redraw; _Draw then
 * reads the slot views and offers and picks an ownership kind per bay. BayRect is the one layout
 * rule, shared by drawing and by PlaceHits, so a button and its bay share the same rectangle.
 * Pressing a bay only reports its slot through the callback; the selection changes only when the
 * owner calls Update again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Eigenes Rig als echte Leiterplatte mit großen Bays (eine pro Slot), die bestückten
/// Bauteile gedruckt sichtbar.
/// Accessibility: kein Text trägt allein — Besitz ist zugleich Form
/// (Rahmen/gestrichelt/Schloss/Plus).
/// </summary>
public partial class RigBoard : Control
{
    const float SpritePx = 48f;
    /// <summary>
    /// The sprite starts 6 px into the bay and is 48 px wide, so it ends at 54; text at 56 leaves a
    /// 2 px gap.
    /// </summary>
    const float TextPad = 56f; // Text rechts neben dem Sprite, damit nichts darüberläuft

    readonly AccessibilitySettings _settings;
    readonly Action<string> _select;
    /// <summary>
    /// One button per entry of OwnershipFx.SlotOrder, kept in that order so index i matches
    /// BayRect(i).
    /// </summary>
    readonly List<Button> _hits = [];
    RigDto? _rig;
    string? _pending;
    string _selected = "Cpu";
    string _worn = "";

    /// <summary>
    /// Settings fall back to a default instance, so palette and focus-box lookups always get a
    /// non-null value.
    /// </summary>
    public RigBoard(Action<string> select, AccessibilitySettings? settings = null)
    {
        _select = select;
        _settings = settings ?? new();
        CustomMinimumSize = new Vector2(340, 220);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Stop; // die Platte fängt Klicks ab
        FocusMode = FocusModeEnum.All;      // Tastatur-Navigation zwischen den Bays
        ClipContents = true;

        foreach (var slot in OwnershipFx.SlotOrder)
        {
            var hit = new Button
            {
                Flat = true,
                FocusMode = FocusModeEnum.All,
                TooltipText = OwnershipFx.SlotLabel(slot),
            };
            hit.AddThemeStyleboxOverride("focus", UiChrome.FocusBox(_settings));
            // Each pass of foreach gets its own slot variable, so every button reports its own
            // slot, not the last one.
            hit.Pressed += () => _select(slot);
            AddChild(hit);
            _hits.Add(hit);
        }
    }

    /// <summary>
    /// Holds whatever the last Update passed in, and "Cpu" before the first call.
    /// </summary>
    public string Selected => _selected;

    /// <summary>
    /// The state is only read in _Draw, so changes appear on the next frame after QueueRedraw.
    /// </summary>
    public void Update(RigDto? rig, string selected, string worn, string? pending)
    {
        _rig = rig;
        _selected = selected;
        _worn = worn;
        _pending = pending;
        QueueRedraw();
    }

    public override void _Notification(int what)
    {
        // Keeps the buttons over their bays when the control changes size, since BayRect depends
        // on Size.
        if (what == (int)NotificationResized) PlaceHits();
    }

    public override void _Draw()
    {
        var fill = CosmeticTheme.ChassisFill(_worn);
        var edge = CosmeticTheme.ChassisEdge(_worn);
        var weave = CosmeticTheme.ChassisWeave(_worn);
        var link = AccessibilityPalette.Link(_settings);
        var muted = AccessibilityPalette.Muted(_settings);
        var alert = AccessibilityPalette.Opportunity(_settings);
        var night = AccessibilityPalette.Night(_settings);
        var text = AccessibilityPalette.Text(_settings);

        // Chassis: eine Leiterplatte
        DrawRect(new Rect2(Vector2.Zero, Size), night);
        DrawRect(new Rect2(8, 10, Size.X - 16, Size.Y - 18), fill);
        DrawRect(new Rect2(8, 10, Size.X - 16, Size.Y - 18), edge, false, 2f);
        // Leiterbahnen-Andeutung
        for (var y = 22f; y < Size.Y - 16f; y += 8f)
            DrawLine(new Vector2(16, y), new Vector2(Size.X - 16, y),
                new Color(weave, 0.35f), 1f);
        // Markenplakette
        DrawRect(new Rect2(22, 18, Size.X - 44, 22), new Color(night, 0.85f));
        DrawString(ThemeDB.FallbackFont, new Vector2(28, 34), "EIGENES RIG",
            HorizontalAlignment.Left, -1, 11, link);
        var wornLabel = ThemeCatalog.Label(_worn);
        // The theme name is drawn at the right of the plate only for a non-default theme, in upper
        // case.
        if (wornLabel != "Standard")
            DrawString(ThemeDB.FallbackFont, new Vector2(Size.X - 150, 34), wornLabel.ToUpperInvariant(),
                HorizontalAlignment.Left, -1, 10, CosmeticTheme.CaseEdge);

        var slots = OwnershipFx.Slots(_rig);
        // Placing the buttons again on every draw keeps them aligned even if a draw happens before
        // a resize notification.
        PlaceHits();
        for (var i = 0; i < slots.Count; i++)
        {
            var rect = BayRect(i);
            var view = slots[i];
            var offer = _rig?.Offers.FirstOrDefault(o =>
                o.Slot.Equals(view.Slot, StringComparison.OrdinalIgnoreCase));
            // An empty slot with a matching offer is classed from the offer; every other case,
            // including an empty slot with no offer, goes through OfInstalled. The pending id is
            // passed only for the selected slot, so at most that bay can turn pending.
            var kind = view.Installed is null && offer is not null
                ? OwnershipFx.OfOffer(offer, _rig,
                    _selected == view.Slot ? _pending : null)
                : OwnershipFx.OfInstalled(view.Installed,
                    _selected == view.Slot ? _pending : null);
            var ink = new Color(OwnershipFx.KindColor(kind));
            var selected = view.Slot.Equals(_selected, StringComparison.OrdinalIgnoreCase);

            // Gehäuse jedes Bays, mit Besitzrahmen
            DrawRect(rect, new Color(night, 0.72f));
            // Pending bays get a dashed border in the alert colour; otherwise the selected bay
            // gets a thicker border in the link colour and the others a thin one in the kind
            // colour.
            if (kind == PossessionKind.Pending)
                DrawDashedRect(rect, alert, 1.6f);
            else
                DrawRect(rect, selected ? link : ink, false, selected ? 2.4f : 1.4f);

            var choice = view.Installed?.Model ?? view.Slot;
            var sprite = ArtCatalog.ModuleSprite(choice);
            var spriteRect = new Rect2(rect.Position.X + 6,
                rect.Position.Y + (rect.Size.Y - SpritePx) / 2f, SpritePx, SpritePx);
            var textX = TextPad;
            var spriteTint = kind == PossessionKind.Pending
                ? new Color(1, 1, 1, 0.6f) : Colors.White;

            if (kind == PossessionKind.Locked)
            {
                // LOCKED: name the reason so the player can earn it
                DrawLock(spriteRect.GetCenter(), muted);
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, 16), view.Label,
                    HorizontalAlignment.Left, -1, 10, muted);
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, 34), "GESPERRT",
                    HorizontalAlignment.Left, -1, 11, muted);
                // With no offer, or an empty hint, the comparison yields false and the fallback
                // word is shown.
                var lockLabel = offer?.UnlockHint.Length > 0 ? offer.UnlockHint : "GESPERRT";
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, 50), lockLabel,
                    HorizontalAlignment.Left, -1, 10, muted);
            }
            else if (view.Installed is null)
            {
                DrawPlus(spriteRect.GetCenter(), alert);
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, 16), view.Label,
                    HorizontalAlignment.Left, -1, 10, muted);
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, 36), "FREI",
                    HorizontalAlignment.Left, -1, 12, alert);
            }
            else
            {
                var installed = view.Installed;
                // If the art can't be drawn, a faint placeholder box stands in and no quality bars
                // are drawn.
                if (!ArtStore.Draw(this, sprite, spriteRect, spriteTint))
                    DrawRect(spriteRect, new Color(link, 0.25f)); else DrawQualityBars(spriteRect, ArtCatalog.ModuleQuality(installed.Model), link);
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, 16), view.Label,
                    HorizontalAlignment.Left, -1, 10, muted);
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, 34), installed.Name,
                    HorizontalAlignment.Left, -1, 12, text);
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, 50),
                    $"{installed.Value} {installed.Unit}", HorizontalAlignment.Left,
                    -1, 11, ink);
                // The comparison line appears only when the slot is pending and an offer for it
                // exists.
                if (kind == PossessionKind.Pending && offer is not null)
                {
                    // Vergleich: eingebautes Teil gegen das Angebot
                    var compare = OwnershipFx.Compare(installed, offer);
                    DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, 64), compare,
                        HorizontalAlignment.Left, -1, 11, alert);
                }

                // Ids longer than 8 characters are cut to their first 8, e.g. "abcdef123456" shows
                // as "abcdef12".
                var shortId = installed.Id.Length > 8
                    ? installed.Id[..8]
                    : installed.Id;
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(textX, rect.Size.Y - 8),
                    $"{installed.Model} · {shortId}",
                    HorizontalAlignment.Left, -1, 9, muted);
                // An installed part is tagged "EINGEBAUT" in the link colour; other kinds use
                // their own label and colour.
                var tag = kind == PossessionKind.Installed ? "EINGEBAUT"
                    : OwnershipFx.KindLabel(kind);
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(rect.Size.X - 78, 16), tag,
                    HorizontalAlignment.Left, -1, 9,
                    kind == PossessionKind.Installed ? link : ink);
            }
        }
    }

    /// <summary>
    /// Qualitätsstufen (1–3) als Balken direkt unter dem Sprite.
    /// </summary>
    void DrawQualityBars(Rect2 sprite, int quality, Color ink)
    {
        // Bars sit 2 px below the sprite; with offsets of 12 px and a length of 8 px there are 4
        // px gaps between them.
        var y = sprite.End.Y + 2;
        var x = sprite.Position.X + 4;
        // The count is clamped, so a quality of 0 still draws one bar and a quality of 5 draws
        // three.
        for (var i = 0; i < Math.Clamp(quality, 1, 3); i++)
            DrawLine(new Vector2(x + i * 12, y), new Vector2(x + i * 12 + 8, y), ink, 2f);
    }

    void DrawPlus(Vector2 center, Color ink)
    {
        DrawLine(center + new Vector2(-10, 0), center + new Vector2(10, 0), ink, 2f);
        DrawLine(center + new Vector2(0, -10), center + new Vector2(0, 10), ink, 2f);
        // The 28 px frame encloses the 20 px cross with 4 px to spare on each side.
        DrawRect(new Rect2(center.X - 14, center.Y - 14, 28, 28), ink, false, 1.2f);
    }

    void DrawLock(Vector2 center, Color ink)
    {
        DrawRect(new Rect2(center.X - 8, center.Y - 2, 16, 12), ink, false, 1.5f);
        // Angles from Pi to Tau run through the upper half of the circle in Godot's y-down space,
        // so the arc forms the shackle above the body.
        DrawArc(new Vector2(center.X, center.Y - 2), 6, Mathf.Pi, Mathf.Tau, 12,
            ink, 1.5f);
    }

    void DrawDashedRect(Rect2 rect, Color ink, float width)
    {
        // The four edges run clockwise from the top left, each dashed with 4 px segments.
        DrawDashedLine(rect.Position, rect.Position + new Vector2(rect.Size.X, 0), ink, width, 4f);
        DrawDashedLine(rect.Position + new Vector2(rect.Size.X, 0), rect.End, ink, width, 4f);
        DrawDashedLine(rect.End, rect.Position + new Vector2(0, rect.Size.Y), ink, width, 4f);
        DrawDashedLine(rect.Position + new Vector2(0, rect.Size.Y), rect.Position, ink, width, 4f);
    }

    void PlaceHits()
    {
        // Uses the button count, not the slot views, so every button is placed even when no rig is
        // loaded.
        for (var i = 0; i < _hits.Count; i++)
        {
            var rect = BayRect(i);
            _hits[i].Position = rect.Position;
            _hits[i].Size = rect.Size;
        }
    }

    /// <summary>2×2-Bay-Gitter unter der Plakette, in der Reihenfolge von SlotOrder.</summary>
    Rect2 BayRect(int index)
    {
        // Worked example at the minimum size of 340×220: w = 150 and h = 79, so index 3 (col 1,
        // row 1) gives x = 16 + 158 = 174, y = 46 + 85 = 131, and ends at 324 and 210 inside the
        // chassis.
        var col = index % 2;
        var row = index / 2;
        var w = (Size.X - 40) / 2f;
        var h = (Size.Y - 62) / 2f;
        return new Rect2(16 + col * (w + 8), 46 + row * (h + 6), w, h);
    }
}
