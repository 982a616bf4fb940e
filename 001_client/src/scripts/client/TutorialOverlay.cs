using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

// Einführung beim ersten Start: fünf Schritte, nach dem Bestätigen per Flag-Datei gemerkt.
public partial class TutorialOverlay : Control
{
    private static readonly (string head, string body)[] Steps =
    {
        ("1", "Öffne die Mail und nimm den ersten Auftrag an."),
        ("2", "Das alte Solo-Profil nutzt kurze Befehle im Fenster Terminal. guide zeigt den nächsten Schritt."),
        ("3", "Stelle die Verbindung her und untersuche das genannte Ziel."),
        ("4", "Sichere die Datei, lösche die Logs und trenne, bevor die Leiste voll ist."),
        ("5", "Im Browser rüstest du nach. Der Task-Manager zeigt die laufende Last."),
    };

    /// <summary>
    /// Only the file's existence counts; its content is never read back.
    /// </summary>
    const string FlagPath = "user://firstrun.flag";

    public static bool AlreadySeen => FileAccess.FileExists(FlagPath);

    /// <summary>
    /// If Godot cannot open the file, Open returns null and ?. skips the write. The flag is then
    /// missing, and the overlay shows again on the next start.
    /// </summary>
    public static void MarkSeen()
    {
        using var f = FileAccess.Open(FlagPath, FileAccess.ModeFlags.Write);
        f?.StoreString("1");
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop catches input on the whole rect, so nothing beneath is clickable while the overlay
        // is up.
        MouseFilter = MouseFilterEnum.Stop;

        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.62f) };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var box = new PanelContainer();
        box.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        // The width is fixed at 560, and the height comes from the content.
        box.CustomMinimumSize = new Vector2(560, 0);
        box.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("07090f"), BorderColor = new Color("a3e9c4"),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            ContentMarginLeft = 26, ContentMarginRight = 26, ContentMarginTop = 22, ContentMarginBottom = 22
        });
        AddChild(box);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 14);
        box.AddChild(col);

        var head = new Label { Text = "WILLKOMMEN IN HACKER CITY" };
        head.AddThemeColorOverride("font_color", new Color("a3e9c4"));
        head.AddThemeFontSizeOverride("font_size", 22);
        col.AddChild(head);

        foreach (var (n, text) in Steps)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 12);
            // The fixed 24-pixel number column keeps the step texts aligned.
            var num = new Label { Text = n, CustomMinimumSize = new Vector2(24, 0) };
            num.AddThemeColorOverride("font_color", new Color("e6a23c"));
            row.AddChild(num);
            var b = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            b.AddThemeColorOverride("font_color", new Color("e8eef4"));
            row.AddChild(b);
            col.AddChild(row);
        }

        var go = new Button { Text = "Los geht's" };
        UiChrome.ApplyButton(go, new AccessibilitySettings());
        // The flag is written before QueueFree, so the overlay is already marked as seen once it
        // leaves the tree.
        go.Pressed += () => { MarkSeen(); QueueFree(); };
        col.AddChild(go);
    }
}
