/*
 * Turns VisualStyle's hex colours into Godot colours, taking the accessibility-aware variant
 * wherever VisualStyle has one, and scales font sizes by the player's UI scale. A second class
 * gives the same choices as hex strings for rich text.
 */
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>The Godot colours and font sizes of <see cref="VisualStyle"/> under the player's accessibility settings.</summary>
public static class AccessibilityPalette
{
    public static Color Color(string hex) => new(hex);
    public static Color Link(AccessibilitySettings s) => Color(VisualStyle.LinkOf(s));
    public static Color Opportunity(AccessibilitySettings s) => Color(VisualStyle.OpportunityOf(s));
    public static Color Danger(AccessibilitySettings s) => Color(VisualStyle.DangerOf(s));
    public static Color Safe(AccessibilitySettings s) => Color(VisualStyle.SafeOf(s));
    public static Color Muted(AccessibilitySettings s) => Color(VisualStyle.MutedOf(s));
    public static Color Edge(AccessibilitySettings s) => Color(VisualStyle.EdgeOf(s));
    /// <summary>
    /// Text, Night, Graphite and Surface ignore the settings and always return the fixed
    /// VisualStyle colour; Focus uses the link colour.
    /// </summary>
    public static Color Text(AccessibilitySettings s) => Color(VisualStyle.Text);
    public static Color Night(AccessibilitySettings s) => Color(VisualStyle.Night);
    public static Color Graphite(AccessibilitySettings s) => Color(VisualStyle.Graphite);
    public static Color Surface(AccessibilitySettings s) => Color(VisualStyle.Panel);
    public static Color Focus(AccessibilitySettings s) => Color(VisualStyle.LinkOf(s));
    /// <summary>
    /// Integer scaling that never drops below 1: size 14 at 150 percent gives 21, and size 1 at 50
    /// percent gives 0, which is then raised to 1.
    /// </summary>
    public static int FontSize(AccessibilitySettings s, int size) => System.Math.Max(1, size * s.UiScalePercent / 100);
}

/// <summary>The same palette as hex strings, for texts built with <c>OperationsApp.Text</c>.</summary>
public static class AccessPalette
{
    /// <summary>
    /// With colour-blind or high-contrast mode on, the caller's hex is replaced by the safe colour;
    /// when the settings are null or both modes are off, the caller's hex is returned unchanged.
    /// </summary>
    public static string Safe(AccessibilitySettings? s, string hex) => s is { ColorBlindSafe: true } or { HighContrast: true } ? VisualStyle.SafeOf(s) : hex;
    public static string AssistiveMain(AccessibilitySettings? s) => VisualStyle.Text;
}
