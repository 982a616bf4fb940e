/*
 * Builds small display-only Godot controls for NPC portraits and wallet loot. PortraitSprite and
 * LootSpriteTile each hold an asset key and a pixel size, reserve that square through
 * CustomMinimumSize, and in _Draw ask ArtStore to paint the catalog entry, drawing a tinted shape
 * when it reports false. PortraitCard and LootCard nest these tiles with labels inside bordered
 * panels, taking text colours and scaled font sizes from AccessibilityPalette for the given
 * settings. Each of the four classes sets its own MouseFilter to Ignore, so none of them handles
 * mouse input itself.
 */
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

// A generated portrait drawn at a fixed square size.
// Falls back to a tinted disc if the art did not load (the headless smoke check, or a missing
// asset) so the panel never shows an empty hole.
public partial class PortraitSprite : Control
{
    /// <summary>
    /// The role selects both the portrait asset and the fallback tint, so one value drives both
    /// draw paths.
    /// </summary>
    private readonly ArtCatalog.PortraitRole _role;
    /// <summary>
    /// Side length used for both the minimum size and the draw rectangle; the drawing never reads
    /// the control's actual Size.
    /// </summary>
    private readonly int _px;

    public PortraitSprite(ArtCatalog.PortraitRole role, int px = 64)
    {
        _role = role;
        _px = px;
        CustomMinimumSize = new Vector2(px, px);
        MouseFilter = MouseFilterEnum.Ignore;
        // ShrinkCenter keeps the control at its minimum square inside a larger cell, so the square
        // drawn from the origin matches its bounds.
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public override void _Draw()
    {
        var dest = new Rect2(0, 0, _px, _px);
        // pixelArt is false here, unlike the loot and status tiles, so portraits are not drawn as
        // pixel art.
        if (!ArtStore.Draw(this, ArtCatalog.Portrait(_role), dest, null, pixelArt: false))
        {
            // With the default 64 px the radius is 64 / 2.4 ≈ 26.7, a disc about 53 px wide
            // leaving roughly 5 px on each side.
            DrawCircle(dest.GetCenter(), _px / 2.4f, new Color(ArtCatalog.PortraitAccent(_role), 0.55f));
        }
    }
}

// A portrait card: the square picture beside the NPC's name, role and one line of notes.
public partial class PortraitCard : PanelContainer
{
    /// <summary>
    /// roleText is upper-cased and line is measured by Length, so neither may be null.
    /// </summary>
    public PortraitCard(ArtCatalog.PortraitRole role, string name, string roleText, string line, AccessibilitySettings settings)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("101820"),
            BorderColor = new Color("24344c"),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
            ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 6, ContentMarginBottom = 6
        });

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        // The portrait stays 64 px whatever the font scaling in the settings.
        row.AddChild(new PortraitSprite(role, 64));
        // ExpandFill gives the text column the remaining row width, which is what the WordSmart
        // labels wrap against.
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        text.AddThemeConstantOverride("separation", 2);
        row.AddChild(text);

        var nameLabel = new Label { Text = name, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        nameLabel.AddThemeColorOverride("font_color", AccessibilityPalette.Text(settings));
        nameLabel.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 13));
        text.AddChild(nameLabel);

        // Uses the same accent as the portrait's fallback disc, so the role caption and the disc
        // share a hue.
        string accent = ArtCatalog.PortraitAccent(role);
        var roleLabel = new Label { Text = roleText.ToUpperInvariant() };
        roleLabel.AddThemeColorOverride("font_color", AccessibilityPalette.Color(accent));
        roleLabel.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 11));
        text.AddChild(roleLabel);

        // An empty notes line skips the inner pane entirely instead of leaving an empty bordered
        // box.
        if (line.Length > 0)
        {
            var pane = new PanelContainer();
            pane.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color("101820"),
                BorderColor = new Color("24344c"),
                BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
                CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
                ContentMarginLeft = 6, ContentMarginRight = 6, ContentMarginTop = 4, ContentMarginBottom = 4
            });
            var lineLabel = new Label { Text = line, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            lineLabel.AddThemeColorOverride("font_color", AccessibilityPalette.Muted(settings));
            lineLabel.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 11));
            pane.AddChild(lineLabel);
            text.AddChild(pane);
        }
    }
}

// A wallet item as an image + name + price card. The value colour follows the item kind,
// so a tool, a backdoor and an exploit read differently at a glance.
public partial class LootCard : PanelContainer
{
    /// <summary>
    /// kind and name together pick both the sprite file and the value colour; imagePx sizes only
    /// the sprite.
    /// </summary>
    public LootCard(string kind, string name, string value, string word, AccessibilitySettings settings, int imagePx = 64)
    {
        // Width is held to at least 104 px while a height of 0 leaves height to the content.
        CustomMinimumSize = new Vector2(104, 0);
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("101820"),
            BorderColor = new Color("24344c"),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
            ContentMarginLeft = 6, ContentMarginRight = 6, ContentMarginTop = 6, ContentMarginBottom = 6
        });

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 4);
        AddChild(column);

        // A 72 px pane with 4 px margins leaves 64 px inside, exactly the default imagePx; a
        // larger imagePx makes the pane grow past 72.
        var imagePane = new PanelContainer { CustomMinimumSize = new Vector2(72, 72) };
        imagePane.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("101820"),
            BorderColor = new Color("24344c"),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
            ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = 4, ContentMarginBottom = 4
        });
        imagePane.AddChild(new LootSpriteTile(ArtCatalog.LootSprite(kind, name), imagePx));
        column.AddChild(imagePane);

        // ClipText cuts off text that does not fit rather than letting the label grow.
        var nameLabel = new Label { Text = name, AutowrapMode = TextServer.AutowrapMode.WordSmart, ClipText = true };
        nameLabel.AddThemeColorOverride("font_color", AccessibilityPalette.Text(settings));
        nameLabel.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 12));
        column.AddChild(nameLabel);

        string accent = ArtCatalog.LootAccent(kind, name);
        var valueLabel = new Label { Text = value };
        valueLabel.AddThemeColorOverride("font_color", AccessibilityPalette.Color(accent));
        valueLabel.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 12));
        column.AddChild(valueLabel);

        // word is upper-cased, so it must not be null.
        var wordLabel = new Label { Text = word.ToUpperInvariant() };
        wordLabel.AddThemeColorOverride("font_color", AccessibilityPalette.Muted(settings));
        wordLabel.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 11));
        column.AddChild(wordLabel);
    }
}

// A generated loot sprite at a fixed pixel size, drawn as pixel art. Falls back to a tinted
// square if the sprite did not load.
public partial class LootSpriteTile : Control
{
    /// <summary>
    /// Path already resolved by ArtCatalog.LootSprite and handed unchanged to ArtStore on every
    /// draw.
    /// </summary>
    private readonly string _file;
    private readonly int _px;

    public LootSpriteTile(string file, int px = 64)
    {
        _file = file;
        _px = px;
        CustomMinimumSize = new Vector2(px, px);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        var dest = new Rect2(0, 0, _px, _px);
        // Unlike PortraitSprite there are no ShrinkCenter flags here, so the tile depends on its
        // parent pane to keep it square; the fallback fills the whole square at 25% opacity.
        if (!ArtStore.Draw(this, _file, dest, null, pixelArt: true))
            DrawRect(dest, new Color("3ddc7a", 0.25f), true);
    }
}
