/*
 * Holds accessibility preferences and changes them from terminal-style token arrays, returning a
 * one-line summary or an error text.
 */
namespace BlackHatCity.Core;

public sealed class AccessibilitySettings
{
    public bool HighContrast { get; set; }
    public bool ColorBlindSafe { get; set; }
    public string ColorBlindMode { get; set; } = "none";
    public bool ReducedMotion { get; set; }
    public int UiScalePercent { get; set; } = 100;
    public int LineSpacingPercent { get; set; } = 100;
    /// <summary>
    /// Action-name keys ignore case, so "Bind" and "bind" reach one entry.
    /// </summary>
    public Dictionary<string, string> KeyBindings { get; } = new(StringComparer.OrdinalIgnoreCase) { ["terminal_focus"] = "Escape", ["submit_command"] = "Enter", ["history_up"] = "Up", ["history_down"] = "Down", ["autocomplete"] = "Tab" };

    /// <summary>
    /// tokens[0] is never read; tokens[1] names the setting in any case, and tokens[2] is its value
    /// or empty. Invalid input leaves all settings unchanged.
    /// </summary>
    public string Apply(string[] tokens)
    {
        if (tokens.Length < 2) return Summary();
        var setting = tokens[1].ToLowerInvariant();
        var value = tokens.Length > 2 ? tokens[2] : string.Empty;
        switch (setting)
        {
            case "contrast": HighContrast = ParseBool(value, HighContrast); break;
            // An empty value keeps the mode; any other is stored lowercased, but only the three
            // listed modes set ColorBlindSafe, so "none" or a typo clears it.
            case "colorblind": ColorBlindMode = value.Length == 0 ? ColorBlindMode : value.ToLowerInvariant(); ColorBlindSafe = ColorBlindMode is "protanopia" or "deuteranopia" or "tritanopia"; break;
            case "motion": ReducedMotion = ParseBool(value, ReducedMotion); break;
            // Out-of-range numbers are clamped rather than rejected: "300" gives 200, "50" gives
            // 75.
            case "scale": if (!int.TryParse(value, out var scale)) return Invalid(setting); UiScalePercent = Math.Clamp(scale, 75, 200); break;
            case "spacing": if (!int.TryParse(value, out var spacing)) return Invalid(setting); LineSpacingPercent = Math.Clamp(spacing, 100, 200); break;
            // tokens[2] is the action and tokens[3] the key; unknown actions are added, not
            // rejected.
            case "bind": if (tokens.Length < 4) return Invalid(setting); KeyBindings[value] = tokens[3]; break;
            default: return Invalid(setting);
        }
        return Summary();
    }

    /// <summary>A UI hex colour under high contrast: muted grey steps up to the text colour.</summary>
    public string High(string hex) => HighContrast && hex == VisualStyle.Muted ? VisualStyle.Text : hex;

    public string Summary() => $"Kontrast {(HighContrast ? "an" : "aus")} · Farbenblind {ColorBlindMode} · Bewegung {(ReducedMotion ? "reduziert" : "voll")} · UI {UiScalePercent}% · Zeilen {LineSpacingPercent}%";
    private static string Invalid(string setting) => "Unbekannte Einstellung: " + setting + ". Optionen: contrast, colorblind, motion, scale, spacing, bind.";
    /// <summary>
    /// Unrecognised text, including a missing value, flips the current setting, so a bare
    /// "contrast" toggles it.
    /// </summary>
    private static bool ParseBool(string value, bool fallback) => value.ToLowerInvariant() switch { "on" or "an" or "true" or "1" or "yes" or "ja" => true, "off" or "aus" or "false" or "0" or "no" or "nein" => false, _ => !fallback };
}
