/*
 * Collapsible overlay that lists processes in a six-column grid with fixed widths. The constructor
 * builds the node tree once: a head row with a toggle button, a title and a RAM label, then a body
 * with a header grid and a row grid. Refresh empties the row grid and refills it with one fixed
 * system row followed by one row per ProcRow. Row and Cell append controls in column order, and
 * the GridContainer wraps them into lines.
 */
using System.Collections.Generic;
using Godot;

namespace BlackHatCity.Client;

public partial class TaskManagerOverlay : PanelContainer
{
    // Echtes Spalten-Raster (GridContainer) — feste Breiten, passend zu den Headern.
    private static readonly string[] Cols = ["#", "Task Name", "Priorität", "CPU", "ETA", ""];
    /// <summary>
    /// Index-matched to Cols. Each row must add exactly Cols.Length controls, or every later row
    /// shifts by a column.
    /// </summary>
    private static readonly int[] Widths = [26, 250, 104, 52, 66, 24];
    /// <summary>
    /// Shown and hidden as a whole by SetExpanded; the head row always stays visible.
    /// </summary>
    private readonly VBoxContainer _body;     // aufklappbarer Bereich
    private readonly GridContainer _rows;
    private readonly Button _toggle;
    private readonly Label _ram;

    public TaskManagerOverlay()
    {
        MouseFilter = MouseFilterEnum.Pass;
        // With all anchors at 0 the panel is pinned to the top-left corner. The zero right and
        // bottom offsets leave its size to the content's minimum size.
        AnchorLeft = 0f; AnchorRight = 0f; AnchorTop = 0f; AnchorBottom = 0f;
        OffsetLeft = 110f; OffsetRight = 0f; OffsetTop = 38f; OffsetBottom = 0f;
        AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("0a1622", 0.6f),
            BorderColor = new Color("2a6b58", 0.7f),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
            ContentMarginLeft = 6, ContentMarginRight = 8, ContentMarginTop = 3, ContentMarginBottom = 4,
        });

        var outer = new VBoxContainer { MouseFilter = MouseFilterEnum.Pass };
        outer.AddThemeConstantOverride("separation", 2);
        AddChild(outer);

        // --- Klick-Kopfzeile (klappt ein/aus) ---
        var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Pass };
        head.AddThemeConstantOverride("separation", 8);
        // Starts with the expanded arrow because _body is visible by default.
        _toggle = new Button { Text = "▾", Flat = true, CustomMinimumSize = new Vector2(20, 0) };
        _toggle.AddThemeColorOverride("font_color", new Color("57e0a8"));
        _toggle.TooltipText = "Task-Manager ein-/ausklappen";
        _toggle.Pressed += ToggleBody;
        head.AddChild(_toggle);
        var title = new Label { Text = "TASK-MANAGER", VerticalAlignment = VerticalAlignment.Center };
        title.AddThemeColorOverride("font_color", new Color("57e0a8"));
        title.AddThemeFontSizeOverride("font_size", 12);
        head.AddChild(title);
        // The expanding spacer pushes the RAM label to the right edge.
        head.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _ram = new Label { VerticalAlignment = VerticalAlignment.Center };
        _ram.AddThemeColorOverride("font_color", new Color("9fc7ba"));
        _ram.AddThemeFontSizeOverride("font_size", 12);
        head.AddChild(_ram);
        outer.AddChild(head);

        // --- Aufklappbarer Bereich: Header-Leiste + Zeilen ---
        _body = new VBoxContainer { MouseFilter = MouseFilterEnum.Pass };
        _body.AddThemeConstantOverride("separation", 1);
        outer.AddChild(_body);
        // The header and the rows are separate grids with the same column count and widths, so
        // their columns line up.
        var header = Grid();
        for (var i = 0; i < Cols.Length; i++)
        {
            var h = new Label { Text = Cols[i], CustomMinimumSize = new Vector2(Widths[i], 0) };
            h.AddThemeColorOverride("font_color", new Color("57e0a8"));
            h.AddThemeFontSizeOverride("font_size", 11);
            header.AddChild(h);
        }
        _body.AddChild(header);
        _rows = Grid();
        _body.AddChild(_rows);
    }

    /// <summary>
    /// The expanded state is kept only in _body.Visible; there is no separate flag.
    /// </summary>
    private void ToggleBody() => SetExpanded(!_body.Visible);

    private void SetExpanded(bool expanded)
    {
        _body.Visible = expanded;
        _toggle.Text = expanded ? "▾" : "▸";
    }

    /// <summary>Sichtbar machen und aufklappen.</summary>
    public void Expand() { Visible = true; SetExpanded(true); }

    /// <summary>
    /// Baut die vollständige Prozessliste neu auf; die Kopfzeile zeigt den RAM-Verbrauch
    /// oder den übergebenen Text.
    /// </summary>
    public void Refresh(IReadOnlyList<ProcRow> procs, int usedMb, int budgetMb, string? headerText = null)
    {
        // A given headerText replaces the RAM text entirely.
        _ram.Text = headerText ?? $"RAM {usedMb}/{budgetMb} MB";
        // QueueFree defers deletion, so the old cells are freed later rather than at this point.
        foreach (var child in _rows.GetChildren()) child.QueueFree();
        // Numbering starts at 0 for the system row, so the first process is shown as 1.
        var n = 0;
        // System-Tasks: nicht klickbares Grundrauschen (geschlossenes OS)
        Row(n++, "system tasks", "Sehr niedrig", 2, "—", "8fb3a8", false, null);

        foreach (var p in procs)
        {
            // Kind is matched as an exact string, and any other kind is neither an alert nor
            // active.
            var alert = p.Kind == "Malware";
            var aktiv = p.Kind == "Proc";
            // A negative CpuPct means the value is derived from the RAM share. Example: 256 MB of
            // a 1024 MB budget gives 25, malware adds 14 to make 39, and the result is clamped to
            // 1..99. Max(1, budgetMb) avoids dividing by zero.
            var cpu = p.CpuPct >= 0 ? p.CpuPct : System.Math.Clamp((int)System.Math.Round((double)p.RamMb / System.Math.Max(1, budgetMb) * 100d) + (alert ? 14 : 0), 1, 99);
            // Precedence: Malware gets "Hoch", then Proc gets "Aktiv", then the name "Terminal"
            // gets "System", and everything else is "Normal".
            var prio = alert ? "Hoch" : aktiv ? "Aktiv" : p.Name == "Terminal" ? "System" : "Normal";
            Row(n++, p.Name + (alert ? "  ⚠" : ""), prio, cpu, p.Eta, alert ? "ff8a6a" : (aktiv ? "8fd0ff" : "cfe8df"), alert, p.Kill);
        }
    }

    private void Row(int number, string name, string prio, int cpu, string eta, string color, bool alert, System.Action? kill)
    {
        Cell(number.ToString(), Widths[0], "5f7d74");
        Cell(name, Widths[1], color);
        Cell(prio, Widths[2], alert ? "ff8a6a" : (prio == "Normal" ? "9fbcb2" : "7f9a92"));
        // CPU values above 40 % are highlighted.
        Cell($"{cpu}%", Widths[3], cpu > 40 ? "ffd478" : "9fbcb2");
        Cell(eta, Widths[4], alert ? "ff8a6a" : "7f9a92");
        // Spalte 6: ✕ wenn der Prozess beendet werden kann, sonst leer
        if (kill != null)
        {
            var b = new Button { Text = "✕", Flat = true, CustomMinimumSize = new Vector2(Widths[5], 0) };
            b.AddThemeColorOverride("font_color", new Color(alert ? "ff8a6a" : "ff9a8a"));
            b.AddThemeFontSizeOverride("font_size", 12);
            b.TooltipText = "Prozess beenden";
            // The kill delegate is wired straight to the button; the button is freed at the next
            // Refresh.
            b.Pressed += kill;
            _rows.AddChild(b);
        }
        else Cell("", Widths[5], "5f7d74");
    }

    private void Cell(string text, int width, string color)
    {
        // ClipText keeps long names from widening the column beyond its fixed minimum width.
        var l = new Label { Text = text, CustomMinimumSize = new Vector2(width, 0), ClipText = true };
        l.AddThemeColorOverride("font_color", new Color(color));
        l.AddThemeFontSizeOverride("font_size", 12);
        _rows.AddChild(l);
    }

    private static GridContainer Grid()
    {
        // Columns equals Cols.Length, so the grid wraps after every six children.
        var g = new GridContainer { Columns = Cols.Length, MouseFilter = MouseFilterEnum.Pass };
        g.AddThemeConstantOverride("h_separation", 10);
        g.AddThemeConstantOverride("v_separation", 2);
        return g;
    }
}
