/*
 * Builds a map legend once, in the constructor. It is a wrapping row of icon-and-label chips plus
 * two text status marks, all styled from the same accessibility settings.
 */
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

public partial class MapLegend : HFlowContainer
{
    public MapLegend(AccessibilitySettings settings)
    {
        AddThemeConstantOverride("h_separation", 12);
        AddThemeConstantOverride("v_separation", 4);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // A zero width leaves the width to the flow layout, so only the minimum height is fixed.
        CustomMinimumSize = new Vector2(0, 22);

        // Children are shown in insertion order and wrap to a new line when the row runs out of
        // width.
        AddChild(Chip(settings, VisualIcon.Computer, "Rechner / PC"));
        AddChild(Chip(settings, VisualIcon.Server, "Server"));
        AddChild(Chip(settings, VisualIcon.Relay, "Relay"));
        AddChild(Chip(settings, VisualIcon.Security, "Sicherheit"));
        AddChild(Chip(settings, VisualIcon.Browser, "Öffentlicher Dienst"));
        AddChild(Chip(settings, VisualIcon.Link, "Netznachbar / Relay-Hop / Uplink"));
        AddChild(Chip(settings, VisualIcon.Selected, "Auswahl · Ziel · Zugriff"));
        // The settings are applied to the status marks by a separate call after construction,
        // while each Pictogram receives them through its constructor.
        var offered = new StatusMark("ANGEBOT", 16);
        offered.ApplySettings(settings);
        AddChild(offered);
        AddChild(Chip(settings, VisualIcon.Crew, "Crew / Hilfe"));
        AddChild(Chip(settings, VisualIcon.Traced, "Trace"));
        var danger = new StatusMark("GEFAHR", 16);
        danger.ApplySettings(settings);
        AddChild(danger);
    }

    /// <summary>
    /// Pairs a pictogram with a label in a small horizontal box, and every label gets the same
    /// fixed colour and size.
    /// </summary>
    private static Control Chip(AccessibilitySettings settings, VisualIcon icon, string label)
    {
        var box = new HBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        box.AddThemeConstantOverride("separation", 4);
        box.AddChild(new Pictogram(icon, settings));
        box.AddChild(UiChrome.Label(label, settings, "8aa0b3", 11));
        return box;
    }
}
