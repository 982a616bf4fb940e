/*
 * Shows a bottom strip for one live operation and hides it when there is nothing to show. Present
 * recolors the shared panel style and the labels according to the accessibility settings and the
 * notice's TransferLive flag. It chooses at most one status mark by scanning the detail text for
 * trace words. The "Zum Einsatz" button calls the handler passed to the constructor directly.
 */
using System;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Untere Signalleiste des LiveOp-Slots. Zustand: BESTÄTIGT (Opportunity-Farbe)
/// oder TRACE (Link-Farbe), jeweils als Textwort mit Statuszeichen.
/// Reine Anzeige; der Sprung „Zum Einsatz" läuft über den übergebenen Handler.
/// </summary>
public partial class LiveOpStrip : PanelContainer
{
    private readonly Label _title;
    private readonly Label _detail;
    private readonly StatusMark _mark;
    /// <summary>
    /// The same StyleBoxFlat instance stays set as the panel style, so changes to its colors in
    /// Present take effect without re-applying it.
    /// </summary>
    private readonly StyleBoxFlat _chrome;

    public LiveOpStrip(Action openStage)
    {
        // The initial colors come from default settings; Present overwrites background and border
        // with the current settings.
        _chrome = new StyleBoxFlat
        {
            BgColor = AccessibilityPalette.Surface(new AccessibilitySettings()),
            BorderColor = AccessibilityPalette.Opportunity(new AccessibilitySettings()),
            BorderWidthBottom = 2,
            ContentMarginLeft = 12,
            ContentMarginRight = 8,
            ContentMarginTop = 4,
            ContentMarginBottom = 4,
        };
        AddThemeStyleboxOverride("panel", _chrome);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        // The mark stays hidden until Present chooses a state.
        _mark = new StatusMark("BESTÄTIGT", 16) { Visible = false };
        row.AddChild(_mark);
        _title = new Label { VerticalAlignment = VerticalAlignment.Center };
        row.AddChild(_title);
        _detail = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        row.AddChild(_detail);
        var go = new Button { Text = "Zum Einsatz" };
        go.Pressed += openStage;
        row.AddChild(go);
    }

    public void Present(LiveOpNotice.Face? face, AccessibilitySettings settings)
    {
        // When hidden, the strip also ignores the mouse, so it doesn't catch clicks.
        Visible = face is not null;
        MouseFilter = Visible ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        if (face is null) return;
        // A live transfer uses the opportunity color; anything else uses the link color.
        var color = face.TransferLive ? VisualStyle.OpportunityOf(settings) : VisualStyle.LinkOf(settings);
        _chrome.BgColor = AccessibilityPalette.Surface(settings);
        // Im Hochkontrast bleibt der Rahmen in Link-Farbe.
        _chrome.BorderColor = new Color(settings.HighContrast ? VisualStyle.LinkOf(settings) : color);
        _title.Text = face.Title;
        _title.AddThemeColorOverride("font_color", new Color(color));
        _title.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 13));
        _detail.Text = face.Detail;
        _detail.AddThemeColorOverride("font_color", AccessibilityPalette.Color(VisualStyle.MutedOf(settings)));
        _detail.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 11));
        // Höchstens ein Zeichen: BESTÄTIGT nur ohne Trace-Hinweis im Detail.
        if (face.TransferLive && !face.Detail.Contains("TRACE", StringComparison.Ordinal)
            && !face.Detail.Contains("ORTUNG", StringComparison.Ordinal)
            && !face.Detail.Contains("TRACE / FORTSCHREITEND", StringComparison.Ordinal))
        {
            _mark.Set("BESTÄTIGT");
            _mark.ApplySettings(settings);
            _mark.Visible = true;
        }
        else if (face.Detail.Contains("TRACE", StringComparison.Ordinal)
            || face.Detail.Contains("ORTUNG", StringComparison.Ordinal)
            || face.Detail.Contains("TRACE / FORTSCHREITEND", StringComparison.Ordinal)
            || face.Detail.Contains("TRACE / AKTIV", StringComparison.Ordinal))
        {
            _mark.Set("TRACE / AKTIV");
            _mark.ApplySettings(settings);
            _mark.Visible = true;
        }
        else _mark.Visible = false;
        // The row is the first child added in the constructor; the buttons in it are restyled on
        // every call so they follow changed settings.
        if (GetChild(0) is not HBoxContainer row) return;
        foreach (var button in row.GetChildren(false).OfType<Button>())
            UiChrome.ApplyButton(button, settings);
    }
}
