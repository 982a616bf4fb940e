/*
 * Builds the shared style boxes, Theme and small status widgets used by the desktop, each derived
 * from an AccessibilitySettings value. Every factory makes a new object per call, so a settings
 * change takes effect only when callers build and apply fresh ones. DesktopTheme sets one focus
 * box for four control types plus label, button and container defaults, while ApplyButton sets
 * matching overrides directly on a single button. StatusChip maps a state word to a border and
 * text colour and pairs it with a StatusMark, which draws the catalog pictogram or a coloured
 * disc. The chip and the mark keep separate word lists, so a word such as EINGEBAUT gets the
 * chip's first colour but the mark's Muted fallback.
 */
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

// Shared visual chrome: one focus treatment, consistent panels, status chips. Every control uses
// the theme colours; nothing draws a single hard-coded terminal green except as an accent.
public static class UiChrome
{
    /// <summary>
    /// The background is fully transparent so the ring overlays content; HighContrast thickens
    /// every border from 2 to 3 px.
    /// </summary>
    public static StyleBoxFlat FocusBox(AccessibilitySettings settings) => new()
    {
        BgColor = new Color(0, 0, 0, 0),
        BorderColor = AccessibilityPalette.Focus(settings),
        BorderWidthTop = settings.HighContrast ? 3 : 2,
        BorderWidthBottom = settings.HighContrast ? 3 : 2,
        BorderWidthLeft = settings.HighContrast ? 3 : 2,
        BorderWidthRight = settings.HighContrast ? 3 : 2,
        CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
        ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 4, ContentMarginBottom = 4
    };

    /// <summary>
    /// raised switches the fill from Surface to Graphite; the border comes from a hex string given
    /// by VisualStyle.EdgeOf.
    /// </summary>
    public static StyleBoxFlat PanelBox(AccessibilitySettings settings, bool raised = false) => new()
    {
        BgColor = raised ? AccessibilityPalette.Graphite(settings) : AccessibilityPalette.Surface(settings),
        BorderColor = new Color(VisualStyle.EdgeOf(settings)),
        BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
        CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
        ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 8, ContentMarginBottom = 8
    };

    /// <summary>
    /// Under HighContrast the border is Link in both states, so normal and hover then differ only
    /// by background.
    /// </summary>
    public static StyleBoxFlat ButtonBox(AccessibilitySettings settings, bool hover = false) => new()
    {
        BgColor = hover ? AccessibilityPalette.Graphite(settings) : AccessibilityPalette.Surface(settings),
        BorderColor = hover || settings.HighContrast ? AccessibilityPalette.Link(settings) : new Color(VisualStyle.EdgeOf(settings)),
        BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
        CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
        ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 5, ContentMarginBottom = 5
    };

    // One theme for the whole desktop, so a focus ring and a button look the same everywhere.
    public static Theme DesktopTheme(AccessibilitySettings settings)
    {
        var theme = new Theme();
        var focus = FocusBox(settings);
        // The same focus box instance is registered for all four control types within this theme.
        foreach (string type in new[] { "Button", "OptionButton", "LineEdit", "CheckBox" })
            theme.SetStylebox("focus", type, focus);

        theme.SetColor("font_color", "Label", AccessibilityPalette.Text(settings));
        theme.SetFontSize("font_size", "Label", AccessibilityPalette.FontSize(settings, 13));
        theme.SetFontSize("font_size", "Button", AccessibilityPalette.FontSize(settings, 12));
        // These separations apply only where a container has no override of its own.
        theme.SetConstant("separation", "VBoxContainer", 12);
        theme.SetConstant("separation", "HBoxContainer", 8);
        theme.SetConstant("h_separation", "HFlowContainer", 8);
        return theme;
    }

    /// <summary>
    /// Pressed reuses the hover box and disabled reuses the normal box, so a disabled button is set
    /// apart only by its Muted font colour.
    /// </summary>
    public static void ApplyButton(Button button, AccessibilitySettings settings)
    {
        button.FocusMode = Control.FocusModeEnum.All;
        button.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        button.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 12));
        button.AddThemeColorOverride("font_color", AccessibilityPalette.Text(settings));
        button.AddThemeStyleboxOverride("normal", ButtonBox(settings, false));
        button.AddThemeStyleboxOverride("hover", ButtonBox(settings, true));
        button.AddThemeStyleboxOverride("pressed", ButtonBox(settings, true));
        button.AddThemeStyleboxOverride("focus", FocusBox(settings));
        button.AddThemeStyleboxOverride("disabled", ButtonBox(settings, false));
        button.AddThemeColorOverride("font_disabled_color", AccessibilityPalette.Muted(settings));
    }

    /// <summary>
    /// A null hex uses the settings' text colour; size is a base value passed through FontSize
    /// scaling, and wrapping is off so the label stays on one line.
    /// </summary>
    public static Label Label(string text, AccessibilitySettings settings, string? hex = null, int size = 13)
    {
        var label = new Label
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.Off
        };
        label.AddThemeColorOverride("font_color", hex is null ? AccessibilityPalette.Text(settings) : AccessibilityPalette.Color(hex));
        label.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, size));
        return label;
    }

    // State words (SECURED / WARNING / RESERVED) alongside a mark, so no colour alone carries it.
    public static Control StatusChip(string word, AccessibilitySettings settings, string? detail = null)
    {
        // Matching is exact, including case and umlauts; any other word falls to the last colour.
        string badge = word switch
        {
            "GESICHERT" or "BESTÄTIGT" or "EINGEBAUT" => "a3e9c4",
            "GEFAHR" or "GESPERRT" or "ABGELEHNT" or "FEHLSCHLAG" => "e4455f",
            "VORSCHAU" or "ANGEBOT" or "AUSSTEHEND" or "RESERVIERT / IM EINSATZ" => "e6a23c",
            _ => "3ddc7a"
        };
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("0c121c"),
            BorderColor = new Color(badge),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            CornerRadiusTopLeft = 2, CornerRadiusTopRight = 2, CornerRadiusBottomLeft = 2, CornerRadiusBottomRight = 2,
            ContentMarginLeft = 4, ContentMarginRight = 6, ContentMarginTop = 2, ContentMarginBottom = 2
        });
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        // Passes 16, one of the two sizes StatusMark accepts.
        var mark = new StatusMark(word, 16);
        mark.ApplySettings(settings);
        row.AddChild(mark);
        // Detail is appended only when non-empty, so word GEFAHR with detail Port 22 reads "GEFAHR
        // /  Port 22" in the badge colour.
        row.AddChild(Label(detail is { Length: > 0 } ? $"{word}  /  {detail}" : word, settings, badge, 11));
        panel.AddChild(row);
        return panel;
    }
}

// A generated status pictogram drawn as pixel art so it stays crisp.
// Falls back to a simple shape if the mark texture is missing.
public partial class StatusMark : Control
{
    private string _word;
    private readonly int _size;
    /// <summary>
    /// Default settings apply until ApplySettings is called, which StatusChip does before adding
    /// the mark to its row.
    /// </summary>
    private AccessibilitySettings _settings = new();

    public StatusMark(string word, int size = 16)
    {
        _word = word;
        // Any size other than 24 becomes 16, e.g. 20 gives 16; the extra 2 px leave a 1 px margin
        // on each side for the rectangle drawn at (1, 1).
        _size = size == 24 ? 24 : 16;
        CustomMinimumSize = new Vector2(_size + 2, _size + 2);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Set(string word)
    {
        _word = word;
        QueueRedraw();
    }

    public void ApplySettings(AccessibilitySettings settings)
    {
        _settings = settings;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // A null or empty word draws nothing, not even the fallback.
        if (string.IsNullOrEmpty(_word)) return;
        string path = ArtCatalog.StatusMark(_word);
        var dest = new Rect2(1, 1, _size, _size);
        if (!ArtStore.Draw(this, path, dest, null, pixelArt: true))
        {
            Color c = _word switch
            {
                "GESICHERT" or "BESTÄTIGT" => AccessibilityPalette.Safe(_settings),
                "GEFAHR" or "FEHLSCHLAG" or "ABGELEHNT" => AccessibilityPalette.Danger(_settings),
                "VORSCHAU" or "ANGEBOT" or "AUSSTEHEND" => AccessibilityPalette.Opportunity(_settings),
                _ => AccessibilityPalette.Muted(_settings)
            };
            // For the 16 px mark the radius is 16 / 3 ≈ 5.3, a disc about 11 px wide centred in
            // the square.
            DrawCircle(dest.GetCenter(), _size / 3f, c);
            // High contrast adds a 2 px Link outline around the square.
            if (_settings.HighContrast) DrawRect(dest, AccessibilityPalette.Link(_settings), false, 2f);
        }
    }
}
