/*
 * Builds Godot controls for a territory block's art with layer marks, and for the commerce,
 * license, swap, collection, cosmetic-slot and site boards. BuildingBlockView looks up region art
 * and sizes itself for it in the constructor; in _Ready it may switch to a text fallback; _Draw
 * then paints the art and overlays one mark per layer. CommerceBoards has static factories that
 * each build a fresh PanelContainer tree from one face or card object. They share the Box and
 * TileBox style builders and send every label through OperationsApp.Text. ModuleSpriteTile draws a
 * module sprite capped at 48px with one to three quality pips, and is used by the ware and
 * collectible rows.
 */
using Godot;
using BlackHatCity.Core;
using System;
using System.Collections.Concurrent;
using System.Linq;
using static Godot.Control;

namespace BlackHatCity.Client;

/// <summary>
/// A territory block (multi-layer site) rendered through its committed region art. The composed block
/// portrait carries the region; the layer marks are placed on fixed proportional anchors. Missing art
/// falls back to the painted scene. Style only — layer state and the mark picture come from the existing
/// site surface.
/// </summary>
public partial class BuildingBlockView : Control
{
    private readonly BuildingDto _building;
    /// <summary>
    /// Art path for the block, or null when neither the building id nor its location id has region
    /// art.
    /// </summary>
    private readonly string? _file;
    /// <summary>
    /// Set only in _Ready, so _Draw treats the art as usable until the node is ready.
    /// </summary>
    private bool _fallback;

    // Mark anchors as fractions of the fitted art rect, so they scale with it.
    private static readonly Vector2 CameraAnchor = new Vector2(0.7f, 0.18f);
    private static readonly Vector2 KeypadAnchor = new Vector2(0.6f, 0.56f);
    private static readonly Vector2 GuardAnchor  = new Vector2(0.24f, 0.62f);
    private static readonly Vector2 BioAnchor    = new Vector2(0.46f, 0.38f);
    private static readonly Vector2 LockAnchor   = new Vector2(0.46f, 0.7f);

    public BuildingBlockView(BuildingDto building)
    {
        _building = building;
        // The building id is tried first and the location id only when that yields null.
        _file = ArtCatalog.RegionBlock(building.Id) ?? ArtCatalog.RegionBlock(building.LocationId);
        // The block art keeps its own width; layer text/status/actions stay in the adjacent layer list.
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        // The constructor sizes for the art before it is known whether the art loads; _Ready may
        // replace this with the fallback size.
        Fit(false);
    }

    public override void _Ready()
    {
        // A catalogued path is not enough: the art must also load from ArtStore, otherwise the
        // fallback layout and child view take over.
        if (_file is null || ArtStore.Get(_file) is null)
        {
            // Without the art the block keeps its laid-out map (BuildingArtView is the text fallback).
            _fallback = true;
            // Fit(true) is called after the constructor's Fit(false), so the fallback minimum size
            // and ExpandFill replace the art sizing.
            Fit(true);
            AddChild(new BuildingArtView(_building) { SizeFlagsHorizontal = SizeFlags.Fill });
        }
        // Redraw once the composition reports its laid-out size: the block is fitted against the actual
        // column width, never a constant default (the pane is far wider than the 512px art).
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        // Marks and art are drawn only in art mode; the fallback child renders itself.
        if (_fallback || _file is null) return;
        var scale = ArtStore.UiScale();
        // The draw rect sits at the control's origin and has the same scaled 256x224 size that
        // Fit(false) sets as the minimum.
        var rect = new Rect2(0, 0, 256 * scale, 224 * scale);
        // The last argument is true only when the building has at least one layer; if
        // ArtStore.Draw reports failure, no marks are drawn at all.
        if (!ArtStore.Draw(this, _file, rect, null, _building.Layers.Count > 0)) return;
        // Layer marks sit on the fixed anchors of their class; successive marks are staggered sideways
        // so marks of the same class stay distinguishable.
        var markSize = 24 * scale;
        // The index counts every layer in list order, not per class, so the sideways stagger
        // depends on a layer's position in the whole list.
        var index = 0;
        foreach (var layer in _building.Layers)
        {
            var anchor = MarkAnchor(layer.Class);
            // At scale 1, a Camera mark at index 0 gets x = 0.7 * 256 - 12 = 167.2 and y = 0.18 *
            // 224 - 12 = 28.32. Indexes 1 and 2 shift x by 6 and 12, and index 3 returns to the
            // unshifted position.
            var x = rect.Position.X + anchor.X * rect.Size.X - markSize / 2 + index % 3 * 6f;
            var y = rect.Position.Y + anchor.Y * rect.Size.Y - markSize / 2;
            BuildingArtView.DrawMark(this, new Rect2(x, y, markSize, markSize),
                layer.Class, layer.Defeated, ArtStore.Settings);
            index++;
        }
    }

    private void Fit(bool fallback)
    {
        if (fallback)
        {
            CustomMinimumSize = new Vector2(0, 158);
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
        }
        else
        {
            var scale = ArtStore.UiScale();
            CustomMinimumSize = new Vector2(256 * scale, 224 * scale);
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any class not listed, including an empty one, lands on
    /// the lock anchor.
    /// </summary>
    private static Vector2 MarkAnchor(string cls) => cls switch
    {
        "Camera" => CameraAnchor,
        "Keypad" => KeypadAnchor,
        "Guard" => GuardAnchor,
        "Biometric" => BioAnchor,
        _ => LockAnchor,   // physical + everything else occupies the bottom recess
    };
}

/// <summary>Commerce and long-term game surfaces built from committed art and translated server faces.</summary>
public static class CommerceBoards
{
    /// <summary>One inventory / market row with explicit place and quality (MASTER R29-R34).</summary>
    public static Control WareRow(WareCard card)
    {
        var slot = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Reserved status changes the slot border, the tile border and adds a warning line, all in
        // one accent.
        var reserved = card.Place == WarePlace.Reserved;
        slot.AddThemeStyleboxOverride("panel", Box("101820", reserved ? "e6a23c" : "24344c"));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        var tile = new PanelContainer { CustomMinimumSize = new Vector2(64, 64) };
        tile.AddThemeStyleboxOverride("panel", TileBox(reserved ? "e6a23c" : "24344c"));
        // The sprite key falls back to Slot when Model is empty, but quality is always looked up
        // from Model, even when it is empty.
        tile.AddChild(new ModuleSpriteTile(ArtCatalog.ModuleSprite(card.Model.Length > 0 ? card.Model : card.Slot),
            ArtCatalog.ModuleQuality(card.Model)) { CustomMinimumSize = new Vector2(48, 48) });
        row.AddChild(tile);
        var body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        body.AddChild(Line(card.Name, "e8eef4", 14));
        body.AddChild(Line(card.Condition, "8aa0b3", 12));
        // Price and fee segments are left out when they are zero or negative; the seller segment
        // always appears.
        body.AddChild(Line($"Verkäufer {card.Seller}" +
                           (card.Price > 0 ? $"  ·  {card.Price} CR" : "") +
                           (card.Fee > 0 ? $"  ·  Gebühr {card.Fee}" : ""), "8aa0b3", 12));
        // The comparison line is added only when the text is non-empty.
        if (card.Compare.Length > 0) body.AddChild(Line(card.Compare, "3ddc7a", 12));
        if (reserved) body.AddChild(Line("RESERVIERT / IM EINSATZ", "e6a23c", 11));
        row.AddChild(body);
        // The place label is not wrapped, so it keeps its width at the right end of the row.
        row.AddChild(Line(card.PlaceLabel, PlaceColor(card.Place), 12, wrap: false));
        slot.AddChild(row);
        return slot;
    }

    /// <summary>Four-facet license display (MASTER R44-R46 — never blended).</summary>
    public static Control Facets(LicenseFacets facets)
    {
        // The four facets each become a separately coloured chip in a fixed order; the flow
        // container wraps them onto new lines when space runs out.
        var box = new HFlowContainer();
        box.AddThemeConstantOverride("h_separation", 8);
        box.AddThemeConstantOverride("v_separation", 4);
        box.AddChild(Chip(facets.Ownership, facets.OwnershipColor));
        box.AddChild(Chip(facets.Right, facets.RightColor));
        box.AddChild(Chip(facets.CrewUse, facets.CrewColor));
        box.AddChild(Chip(facets.Transfer, facets.TransferColor));
        return box;
    }

    /// <summary>Transfer/swap board (MASTER R35-R39): both sides, whole-pair risk, supersession.</summary>
    public static Control SwapBoard(SwapFace face)
    {
        var frame = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // A stale offer uses the alert colour for the frame border, the version heading and the
        // note together.
        frame.AddThemeStyleboxOverride("panel", Box("0c121c", face.Stale ? "e4455f" : "24344c"));
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 6);
        body.AddChild(Line($"ANGEBOT v{face.Version}", face.Stale ? "e4455f" : "e8eef4", 14));
        var sides = new HBoxContainer();
        sides.AddThemeConstantOverride("separation", 8);
        // Both sides are laid out side by side with equal expand flags.
        sides.AddChild(Side(face.Left, "LINKS"));
        sides.AddChild(Side(face.Right, "RECHTS"));
        body.AddChild(sides);
        body.AddChild(Line(face.Note, face.Stale ? "e4455f" : "8aa0b3", 12));
        frame.AddChild(body);
        return frame;
    }

    /// <summary>Collection display with the mandatory upside/downside/origin/placement lines.</summary>
    public static Control Collectible(CollectibleFace face)
    {
        var slot = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        slot.AddThemeStyleboxOverride("panel", Box("101820", KindColor(face.Kind)));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        var tile = new PanelContainer { CustomMinimumSize = new Vector2(64, 64) };
        tile.AddThemeStyleboxOverride("panel", TileBox("24344c"));
        tile.AddChild(new ModuleSpriteTile(ArtCatalog.ModuleSprite(face.Id), ArtCatalog.ModuleQuality(face.Id))
        { CustomMinimumSize = new Vector2(48, 48) });
        row.AddChild(tile);
        var body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        body.AddChild(Line($"{face.KindLabel}  ·  {face.Name}", "e8eef4", 14));
        body.AddChild(Line($"Herkunft: {face.Origin}", "8aa0b3", 12));
        body.AddChild(Line($"Nutzen: {face.Benefit}", "a3e9c4", 12));
        body.AddChild(Line($"Nachteil: {face.Downside}", "e4455f", 12));
        body.AddChild(Line($"Einbauort: {face.Place}", "3ddc7a", 12));
        row.AddChild(body);
        slot.AddChild(row);
        return slot;
    }

    /// <summary>Slot-matrix row with bounded coverage (MASTER R42-R43).</summary>
    public static Control MatrixRow(CosmeticSlot slot)
    {
        // One CountsAsDone result drives the background, the border and the coverage line colour.
        var done = CommerceFx.CountsAsDone(slot);
        var frame = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        frame.AddThemeStyleboxOverride("panel", Box(done ? "0c121c" : "101820", done ? "a3e9c4" : "24344c"));
        var body = new VBoxContainer();
        body.AddChild(Line($"{slot.Category}  ·  {slot.Asset}", "e8eef4", 13));
        // The right is appended only when it is non-empty.
        body.AddChild(Line($"{CommerceFx.CoverageLabel(slot.Coverage)}" +
                           (slot.Right.Length > 0 ? $"  ·  {slot.Right}" : ""),
                           done ? "a3e9c4" : "e6a23c", 12));
        body.AddChild(Line(slot.Note, "8aa0b3", 11));
        frame.AddChild(body);
        return frame;
    }

    /// <summary>Site / firm / service banner from the translated faces (MASTER R7-R24, CONTRIBUTION §1).</summary>
    public static Control SiteBanner(SiteFace face)
    {
        var frame = new PanelContainer();
        // Only the PlayerSite layer gets the warning accent; every other layer uses the calm
        // accent.
        var danger = face.Layer == SiteLayer.PlayerSite;
        frame.AddThemeStyleboxOverride("panel", Box("0c121c", danger ? "e6a23c" : "3ddc7a"));
        var body = new HBoxContainer();
        body.AddThemeConstantOverride("separation", 10);
        var scale = ArtStore.UiScale();
        // The service icon is the same fixed asset for every banner, scaled with the UI.
        body.AddChild(new ArtFrame("knoten/dienst.svg", 48 * scale, 48 * scale, false));
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        text.AddChild(Line($"{face.LayerLabel}  ·  {face.Alias}.meridian",
            danger ? "e6a23c" : "3ddc7a", 14));
        text.AddChild(Line(face.Title, "e8eef4", 16));
        if (face.Tagline.Length > 0) text.AddChild(Line(face.Tagline, "e8eef4", 13));
        text.AddChild(Line($"Identität  {face.Owner}  ·  {face.Profile}" +
                           $"  ·  {(face.Listed ? "im Verzeichnis" : "nicht gelistet")}", "8aa0b3", 12));
        text.AddChild(Line(face.SafeNote, "a3e9c4", 12));
        body.AddChild(text);
        // Firm art is looked up by alias first, then by title, and its frame is added only when
        // one is found.
        var firmArt = ArtCatalog.FirmPlace(face.Alias) ?? ArtCatalog.FirmPlace(face.Title);
        if (firmArt != null)
            body.AddChild(new ArtFrame(firmArt, 160 * scale, 96 * scale, false));
        frame.AddChild(body);
        return frame;
    }

    /// <summary>A translated multi-card block face (MASTER R24; CONTRIBUTION §1).</summary>
    public static Control BlockCard(SiteBlockFace face)
    {
        var card = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Accent serves as both border and heading colour, so it must be a string the Color
        // constructor accepts.
        card.AddThemeStyleboxOverride("panel", Box("101820", face.Accent));
        var body = new VBoxContainer();
        body.AddChild(Line(face.Heading, face.Accent, 13));
        if (face.Body.Length > 0) body.AddChild(Line(face.Body, "e8eef4", 13));
        card.AddChild(body);
        return card;
    }

    private static Control Side(SwapSideFace side, string heading)
    {
        var frame = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // A refused consent turns the frame and the consent line to the alert colour. A current
        // consent gets its own colour, and anything else stays muted.
        var danger = side.Consent == ConsentMark.Refused;
        frame.AddThemeStyleboxOverride("panel", Box("101820", danger ? "e4455f" : "2a3a55"));
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddChild(Line(heading, "8aa0b3", 11));
        box.AddChild(Line(side.Alias, "e8eef4", 14));
        box.AddChild(Line($"{side.Kind}  ·  {side.Label}", "3ddc7a", 12));
        box.AddChild(Line(side.ConsentLabel, danger ? "e4455f"
            : side.Consent == ConsentMark.Current ? "a3e9c4" : "8aa0b3", 12));
        frame.AddChild(box);
        return frame;
    }

    private static Control Chip(string text, string color)
    {
        var chip = new PanelContainer();
        chip.AddThemeStyleboxOverride("panel", Box("0c121c", color));
        chip.AddChild(Line(text, color, 12));
        return chip;
    }

    /// <summary>
    /// Reserved and Personal share one colour; unlisted places fall back to the muted default.
    /// </summary>
    private static string PlaceColor(WarePlace place) => place switch
    {
        WarePlace.Reserved => "e6a23c",
        WarePlace.Vault => "3ddc7a",
        WarePlace.Personal => "e6a23c",
        WarePlace.DriveBay => "a3e9c4",
        WarePlace.Listed => "e8eef4",
        _ => "8aa0b3",
    };

    /// <summary>
    /// Cosmetic and any unlisted kind share the muted colour.
    /// </summary>
    private static string KindColor(CollectibleKind kind) => kind switch
    {
        CollectibleKind.Achievement => "3ddc7a",
        CollectibleKind.Monument => "e6a23c",
        CollectibleKind.Boss => "a3e9c4",
        CollectibleKind.Vintage => "e8eef4",
        CollectibleKind.Titleholder => "c9a26a",
        CollectibleKind.Cosmetic => "8aa0b3",
        _ => "8aa0b3",
    };

    // The commerce boards run on the HUD's own helpers so the whole client shares one type stack.
    private static Label Line(string text, string color, int size, bool wrap = true)
        => OperationsApp.Text(text, color, size, wrap);

    /// <summary>
    /// The left border is three pixels wide against one pixel elsewhere, which gives every panel a
    /// coloured stripe on its left edge.
    /// </summary>
    private static StyleBoxFlat Box(string bg, string border) => new()
    {
        BgColor = new Color(bg), BorderColor = new Color(border),
        BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 3, BorderWidthRight = 1,
        ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 6, ContentMarginBottom = 6,
        CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3,
        CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
    };

    /// <summary>
    /// Unlike Box, the tile has a fixed background, a uniform one-pixel border and equal
    /// eight-pixel margins.
    /// </summary>
    private static StyleBoxFlat TileBox(string border) => new()
    {
        BgColor = new Color("101820"), BorderColor = new Color(border),
        BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
        ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 8, ContentMarginBottom = 8,
        CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3,
        CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
    };
}

/// <summary>Custom-drawn module sprite with a quality indicator (MASTER: quality is never invisible).</summary>
public partial class ModuleSpriteTile : Control
{
    private readonly string _file;
    /// <summary>
    /// Always between 1 and 3 after construction, and it is the number of pips drawn.
    /// </summary>
    private readonly int _quality;

    public ModuleSpriteTile(string file, int quality = 1)
    {
        _file = file;
        // A quality of 0 draws one pip and a quality of 5 draws three, so the indicator never
        // disappears.
        _quality = Math.Clamp(quality, 1, 3);
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(48, 48);
    }

    public override void _Draw()
    {
        // The draw area is capped at 48x48 from the top-left, even when the control is laid out
        // larger.
        var rect = new Rect2(0, 0, Math.Min(Size.X, 48), Math.Min(Size.Y, 48));
        // When the sprite cannot be drawn, a translucent placeholder fills the same rect so the
        // tile is not left blank.
        if (!ArtStore.Draw(this, _file, rect))
            DrawRect(rect, new Color("3ddc7a", 0.2f), true);
        // Quality pips along the bottom edge.
        var pipY = rect.End.Y - 2;
        // Pips are 8px long with a 12px step: at three pips they span x 4 to 12, 16 to 24 and 28
        // to 36, two pixels above the bottom of the rect.
        for (var i = 0; i < _quality; i++)
            DrawLine(new Vector2(4 + i * 12, pipY), new Vector2(4 + i * 12 + 8, pipY),
                new Color("3ddc7a"), 2);
    }
}
