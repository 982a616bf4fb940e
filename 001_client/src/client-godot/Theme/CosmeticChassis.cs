/*
 * Resolves which cosmetic theme id applies to the local player and maps it to UI colours, and
 * CarbonPlate draws a chassis plate in those colours. The worn id comes from the server-sent
 * loadout. The static SessionPreview is shared by every caller and overrides it until
 * RevertPreview clears it. Each colour lookup lower-cases the id before matching, so the match
 * ignores case. An empty or unknown id falls through to a default colour. The bool overloads map
 * true to the carbon id and false to the empty string, which always selects the default.
 */
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

public static class CosmeticTheme
{
    /// <summary>
    /// These ids must stay lower-case. The switches compare them with ToLowerInvariant output, so
    /// an upper-case constant could never match.
    /// </summary>
    public const string CarbonId = "gehaeuse-carbon";
    public const string NightId = "gehaeuse-nacht";
    public const string AmberId = "theme-bernstein";

    /// <summary>
    /// A null player, loadout or worn value gives the empty string, which every colour switch sends
    /// to its default arm.
    /// </summary>
    public static string Worn(PlayerViewDto me) => me?.Loadout?.WornCosmetic ?? "";

    /// <summary>Client-only wear preview. Identity still comes from the server;
    /// nothing here lists, buys, equips, persists or changes an item.</summary>
    public static string SessionPreview { get; set; } = "";

    /// <summary>
    /// Any non-empty preview wins, even when it equals the worn id. Visible never returns null
    /// because an empty preview falls back to Worn.
    /// </summary>
    public static string Visible(PlayerViewDto me) =>
        SessionPreview.Length > 0 ? SessionPreview : Worn(me);

    /// <summary>
    /// Counts as a preview only when the previewed id differs from the worn id, ignoring case. For
    /// example, worn "Gehaeuse-Carbon" with preview "gehaeuse-carbon" gives false, because nothing
    /// would change on screen.
    /// </summary>
    public static bool IsPreview(PlayerViewDto me) =>
        SessionPreview.Length > 0 && !SessionPreview.Equals(Worn(me), System.StringComparison.OrdinalIgnoreCase);

    public static void RevertPreview() => SessionPreview = "";
    /// <summary>
    /// Goes through Visible, so a carbon preview also counts as wearing carbon.
    /// </summary>
    public static bool WearsCarbon(PlayerViewDto me) => Is(me, CarbonId);

    public static bool Is(PlayerViewDto me, string id) =>
        Visible(me).Equals(id, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Expects a non-null id; Worn and Visible supply an empty string when nothing is worn.
    /// </summary>
    public static Color DesktopBack(string worn) => worn.ToLowerInvariant() switch
    {
        NightId => new Color("07080e"),
        AmberId => new Color("120c06"),
        CarbonId => new Color("0c0a08"),
        _ => new Color("07090f")
    };

    /// <summary>
    /// False maps to the empty string, so it reaches the default arm and never the night or amber
    /// palette.
    /// </summary>
    public static Color DesktopBack(bool carbon) => DesktopBack(carbon ? CarbonId : "");

    public static Color TopBar(string worn) => worn.ToLowerInvariant() switch
    {
        NightId => new Color("0b0d16"),
        AmberId => new Color("1a1208"),
        CarbonId => new Color("16110d"),
        _ => new Color("121826")
    };

    public static Color TopBar(bool carbon) => TopBar(carbon ? CarbonId : "");

    public static Color TopBorder(string worn) => worn.ToLowerInvariant() switch
    {
        NightId => new Color("2a3560"),
        AmberId => new Color("8a5a18"),
        CarbonId => new Color("6a4a28"),
        _ => new Color("2a3a55")
    };

    public static Color TopBorder(bool carbon) => TopBorder(carbon ? CarbonId : "");

    public static Color WindowBack(string worn) => worn.ToLowerInvariant() switch
    {
        NightId => new Color("090b12"),
        AmberId => new Color("140e08"),
        CarbonId => new Color("120e0b"),
        _ => new Color("0c121c")
    };

    public static Color WindowBack(bool carbon) => WindowBack(carbon ? CarbonId : "");

    public static Color WindowBorder(string worn) => worn.ToLowerInvariant() switch
    {
        NightId => new Color("3a4a88"),
        AmberId => new Color("c48a2a"),
        CarbonId => new Color("8a6234"),
        _ => new Color("2a3a55")
    };

    public static Color WindowBorder(bool carbon) => WindowBorder(carbon ? CarbonId : "");

    public static Color WindowHeader(string worn) => worn.ToLowerInvariant() switch
    {
        NightId => new Color("12162a"),
        AmberId => new Color("2a1c0c"),
        CarbonId => new Color("2a1c12"),
        _ => new Color("121826")
    };

    public static Color WindowHeader(bool carbon) => WindowHeader(carbon ? CarbonId : "");

    /// <summary>
    /// Settings matter only for the default arm, which takes the accessibility link colour. The
    /// amber and carbon ids share one fixed title colour.
    /// </summary>
    public static Color Title(string worn, AccessibilitySettings settings)
    {
        return worn.ToLowerInvariant() switch
        {
            NightId => new Color("c8d4ff"),
            AmberId => new Color("f3d7a2"),
            CarbonId => new Color("f3d7a2"),
            _ => AccessibilityPalette.Link(settings)
        };
    }

    public static Color Title(bool carbon, AccessibilitySettings settings) =>
        Title(carbon ? CarbonId : "", settings);

    /// <summary>
    /// These build a new Color on each read. The carbon arms of ChassisFill and ChassisWeave reuse
    /// them, so the plate and other carbon case drawing share one definition.
    /// </summary>
    public static Color CasePlate => new Color("2a2118");
    public static Color CaseWeave => new Color("4a3824");
    public static Color CaseEdge => new Color("c9a26a");

    public static Color ChassisFill(string worn) => worn.ToLowerInvariant() switch
    {
        NightId => new Color("12162a"),
        AmberId => new Color("2a1c0c"),
        CarbonId => CasePlate,
        _ => new Color("121826")
    };

    /// <summary>
    /// Reuses WindowBorder so a plate's edge always matches the window border of the same theme.
    /// </summary>
    public static Color ChassisEdge(string worn) => WindowBorder(worn);

    public static Color ChassisWeave(string worn) => worn.ToLowerInvariant() switch
    {
        NightId => new Color("2a3560"),
        AmberId => new Color("8a5a18"),
        CarbonId => CaseWeave,
        _ => new Color("2a3a55")
    };
}

/// <summary>Drawn chassis plate in the colours of a cosmetic theme.</summary>
public partial class CarbonPlate : Control
{
    /// <summary>
    /// Fixed at construction, so a plate keeps the theme it was created with. It does not follow
    /// later preview or loadout changes.
    /// </summary>
    private readonly string _themeId;
    private readonly string _label;

    public CarbonPlate(string label = "CARBON-GEHÄUSE", string themeId = null)
    {
        _label = label;
        // A null theme id falls back to carbon, matching the default label.
        _themeId = themeId ?? CosmeticTheme.CarbonId;
        CustomMinimumSize = new Vector2(220, 52);
        // The plate ignores the mouse, so clicks pass through to the controls beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), CosmeticTheme.ChassisFill(_themeId), true);
        DrawRect(new Rect2(1, 1, Size.X - 2, Size.Y - 2), CosmeticTheme.ChassisEdge(_themeId), false, 2);
        // Horizontal weave lines are spaced 7 pixels apart inside a 6-pixel band. At the minimum
        // height of 52 they fall at y = 6, 13, 20, 27, 34 and 41.
        for (int y = 6; y < Size.Y - 6; y += 7)
            DrawLine(new Vector2(8, y), new Vector2(Size.X - 8, y),
                CosmeticTheme.ChassisWeave(_themeId), 1);
        // Diagonal strokes start every 14 pixels and each slants 8 pixels to the right over the
        // height. They are drawn in the weave colour at alpha 0.55 so they sit under the
        // horizontal lines.
        for (int x = 10; x < Size.X - 8; x += 14)
            DrawLine(new Vector2(x, 6), new Vector2(x + 8, Size.Y - 6),
                CosmeticTheme.ChassisWeave(_themeId) with { A = 0.55f }, 1);
        // The baseline sits at 62 percent of the height, which is 32.24 pixels on a 52-pixel
        // plate.
        DrawString(ThemeDB.FallbackFont, new Vector2(12, Size.Y * 0.62f), _label, HorizontalAlignment.Left, -1, 12, new Color("f0d8a8"));
    }
}
