/*
 * Holds the UI's fixed layout sizes, spacing, type sizes and hex colours. Helpers pick the
 * colour-blind or high-contrast colour variant per call from AccessibilitySettings and map app
 * names to icons. Others parse and check window sizes and clamp a window rectangle inside its
 * parent.
 */
namespace BlackHatCity.Core;

public static class VisualStyle
{
    /// <summary>
    /// Only these two resolutions, 1280×720 and 1600×900, count as target sizes in IsTargetSize.
    /// </summary>
    public const int TargetWidth720 = 1280, TargetHeight720 = 720, TargetWidth900 = 1600, TargetHeight900 = 900;
    public const int TopBarHeight = 34, LauncherWidth = 104, HeaderHeight = 32;
    public const int SpaceXs = 4, SpaceSm = 8, SpaceMd = 12, SpaceLg = 16, WindowMargin = 10, FocusWidth = 2;
    public const int CaptionSize = 11, BodySize = 13, TitleSize = 16, DisplaySize = 24;
    public const int IconNav = 26, IconHeader = 16;
    /// <summary>
    /// Colours are six-digit hex strings without a leading '#'.
    /// </summary>
    public const string Night = "07090f", NightRaised = "0c121c", Graphite = "121826", GraphiteEdge = "2a3a55";
    public const string Panel = "101820", PanelEdge = "24344c";
    public const string Link = "3ddc7a", LinkBlind = "5bbcff", LinkDeep = "1d8a4a", LinkSoft = "0f2e1c";
    public const string Opportunity = "e6a23c", OpportunityBlind = "e8c547";
    public const string Danger = "e4455f", DangerBlind = "c86bff";
    public const string Safe = "a3e9c4", SafeBlind = "b8d4ff";
    public const string Text = "e8eef4", Muted = "8aa0b3";
    public const string Glass = "081a10", EdgeKnown = "2f8a55", EdgeKnownHalo = "10261a", EdgeRoute = "1f6b57";

    /// <summary>
    /// With ColorBlindSafe on, link, opportunity, danger and safe switch to their Blind variants.
    /// </summary>
    public static string LinkOf(AccessibilitySettings settings) => settings.ColorBlindSafe ? LinkBlind : Link;
    public static string OpportunityOf(AccessibilitySettings settings) => settings.ColorBlindSafe ? OpportunityBlind : Opportunity;
    public static string DangerOf(AccessibilitySettings settings) => settings.ColorBlindSafe ? DangerBlind : Danger;
    public static string SafeOf(AccessibilitySettings settings) => settings.ColorBlindSafe ? SafeBlind : Safe;
    /// <summary>
    /// High contrast draws edges in the link colour, which itself follows the colour-blind setting,
    /// instead of the graphite edge.
    /// </summary>
    public static string EdgeOf(AccessibilitySettings settings) => settings.HighContrast ? LinkOf(settings) : GraphiteEdge;
    /// <summary>
    /// High contrast raises muted text to the full text colour.
    /// </summary>
    public static string MutedOf(AccessibilitySettings settings) => settings.HighContrast ? Text : Muted;
    /// <summary>Einheitliches Symbol je App — nie nur ein Fachkürzel.</summary>
    public static VisualIcon IconForApp(string app) => app switch
    {
        "Einsatz" => VisualIcon.Operations, "Netzkarte" => VisualIcon.Map, "Rig" => VisualIcon.Computer, "Mail" => VisualIcon.Mail,
        "Jobs" => VisualIcon.Jobs, "Browser" => VisualIcon.Browser, "Dateien" => VisualIcon.File, "Bank" => VisualIcon.Ownership,
        "Notepad" => VisualIcon.Notepad, "Terminal" => VisualIcon.Computer, "Netzwerk" => VisualIcon.Relay, "Stadt" => VisualIcon.City,
        "Gebäude" => VisualIcon.Building, "Kontakte" => VisualIcon.Contacts, "Fraktionen" => VisualIcon.Faction, "Crew" => VisualIcon.Crew,
        "Rack" => VisualIcon.Server, "Markt" => VisualIcon.Market, "Lizenzen" => VisualIcon.License, "PvP" => VisualIcon.Pvp,
        "Revier" => VisualIcon.Territory, "Risiko" => VisualIcon.Danger, "Sammlung" => VisualIcon.Collection, "Mods" => VisualIcon.Mods,
        _ => VisualIcon.Knowledge,
    };

    /// <summary>Einheitliche Launcher-Leiste — gleiche Apps und Reihenfolge wie das Play-Hub.</summary>
    public static readonly IReadOnlyList<string> LauncherOrder = PlaySpace.LauncherApps;

    public static bool TryParseSize(string raw, out int width, out int height)
    {
        width = height = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Accepts x, ×, X or * as separator. "1280x720" gives true with 1280 and 720, while
        // "1280x720x1" splits into three parts and gives false. int.TryParse allows surrounding
        // spaces, so "1280 x 720" also passes. On false, width may already hold the first number,
        // as with "1280xabc".
        var parts = raw.Split('x', '×', 'X', '*');
        return parts.Length == 2 && int.TryParse(parts[0], out width) && width > 0 && int.TryParse(parts[1], out height) && height > 0;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each width is paired with its own height.
    /// </summary>
    public static bool IsTargetSize(int width, int height) => width == TargetWidth720 && height == TargetHeight720 || width == TargetWidth900 && height == TargetHeight900;

    public static void ClampWindow(float x, float y, float width, float height, float parentW, float parentH, float minW, float minH, out float nx, out float ny, out float nw, out float nh)
    {
        // Parent sizes are raised to at least 1 so the clamps below have a valid range.
        parentW = Math.Max(1, parentW); parentH = Math.Max(1, parentH);
        nw = Math.Clamp(width, 1, parentW); nh = Math.Clamp(height, 1, parentH);
        // The minimum size applies only when the parent can hold it. In an 800×600 parent with
        // minimum 1000×400, a 1200×300 request becomes 800 wide, the width minimum is ignored, and
        // the height rises to 400.
        if (parentW >= minW) nw = Math.Max(nw, minW);
        if (parentH >= minH) nh = Math.Max(nh, minH);
        nw = Math.Min(nw, parentW); nh = Math.Min(nh, parentH);
        // Position is clamped so the window stays inside the parent. With the upper bound at least
        // 0, Math.Clamp never gets a minimum above its maximum, which would make it throw.
        nx = Math.Clamp(x, 0, Math.Max(0, parentW - nw));
        ny = Math.Clamp(y, 0, Math.Max(0, parentH - nh));
    }
}
