/*
 * A horizontal legend that pairs each palette color with its icon and a German label. Each chip
 * builds a fixed-size Pictogram tinted with that color. Two StatusMark items are inserted after
 * the opportunity and danger chips. The settings are read once during construction.
 */
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Swatch key for the link, opportunity and danger colors, rendered as
/// pictogram + label chips next to the matching status marks.
/// </summary>
public partial class StyleLegend : HBoxContainer
{
    public StyleLegend(AccessibilitySettings settings)
    {
        AddThemeConstantOverride("separation", 12);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Children appear in the order they are added: link, opportunity, offer mark, danger chip,
        // danger mark.
        AddChild(Chip(settings, VisualIcon.Link, AccessibilityPalette.Link(settings), "Verbindung"));
        AddChild(Chip(settings, VisualIcon.Opportunity, AccessibilityPalette.Opportunity(settings), "Chance"));
        var offer = new StatusMark("ANGEBOT", 16);
        offer.ApplySettings(settings);
        AddChild(offer);
        AddChild(Chip(settings, VisualIcon.WarningTriangle, AccessibilityPalette.Danger(settings), "Gefahr"));
        var danger = new StatusMark("GEFAHR", 16);
        danger.ApplySettings(settings);
        AddChild(danger);
    }

    private static Control Chip(
        AccessibilitySettings settings,
        VisualIcon icon,
        Color tint,
        string label)
    {
        var box = new HBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        box.AddThemeConstantOverride("separation", 4);
        // The explicit tint makes the icon use exactly the color this chip stands for, not the
        // default link color.
        box.AddChild(new Pictogram(icon, settings, size: 16, tint: tint));
        var text = new Label { Text = label, AutowrapMode = TextServer.AutowrapMode.Off, VerticalAlignment = VerticalAlignment.Center };
        // The label color and 11 px font size come from overrides, so they do not depend on the
        // inherited theme.
        text.AddThemeColorOverride("font_color", AccessibilityPalette.Text(settings));
        text.AddThemeFontSizeOverride("font_size", 11);
        box.AddChild(text);
        return box;
    }
}
