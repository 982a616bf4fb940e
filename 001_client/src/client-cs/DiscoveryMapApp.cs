/*
 * Builds the network-map panel: a header with the arena label and an app button, a row of view,
 * zoom and focus buttons, a legend, and the DiscoveryCanvas beside a sidebar of labels and cue
 * buttons. The canvas owns the selection and the game state. Refresh pushes new state into the
 * canvas and then redraws the sidebar, and each canvas selection change also calls UpdateDetail.
 * Cue buttons either open an app or submit a command through the two delegates given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>Netzkarte — the operator's senses.</summary>
public partial class DiscoveryMapApp : VBoxContainer
{
    readonly DiscoveryCanvas _canvas;
    readonly Label _briefing;
    readonly Label _detail;
    readonly Label _reason;
    readonly Label _fresh;
    readonly Label _arena;
    readonly VBoxContainer _actions;
    readonly Action<string> _submit;
    readonly Action<string> _open;
    readonly AccessibilitySettings _settings;
    MapNode? Selected => _canvas.Selected;
    /// <summary>
    /// Join of the cue list that was last turned into buttons; RebuildActions compares against it
    /// to skip work when nothing changed.
    /// </summary>
    string _actionKey = "";

    /// <summary>
    /// submit receives a command string and open receives an app name. The SelectionChanged
    /// subscription comes last, after every label exists, so UpdateDetail never runs against an
    /// unassigned field.
    /// </summary>
    public DiscoveryMapApp(Action<string> submit, Action<string> open, AccessibilitySettings settings)
    {
        _submit = submit;
        _open = open;
        _settings = settings;
        AddThemeConstantOverride("separation", 8);
        _canvas = new DiscoveryCanvas(settings)
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 220),
        };
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 8);
        var names = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        names.AddThemeConstantOverride("separation", 0);
        names.AddChild(UiChrome.Label("NETZKARTE", settings, "3ddc7a", 16));
        _arena = UiChrome.Label("ÖFFENTLICH / SICHER", settings, "a3e9c4", 13);
        names.AddChild(_arena);
        names.AddChild(UiChrome.Label("Öffentliche Firmen, eigener Rechner, privates Einsatznetz. Klick: Auswahl · Ziehen: Verschieben · Rad / + −: Zoom · F: Fokus · Home: Übersicht", settings, "8aa0b3", 11));
        header.AddChild(names);
        header.AddChild(OperationsApp.CompactButton("Einsatz", () => open("Einsatz")));
        AddChild(header);
        var layers = new HFlowContainer();
        layers.AddThemeConstantOverride("h_separation", 4);
        AddChild(layers);
        // Null shows all layers; the other strings are the same layer names that UpdateDetail maps
        // to captions.
        layers.AddChild(OperationsApp.Button("Alle", () => _canvas.SetView(null)));
        layers.AddChild(OperationsApp.Button("Öffentlich", () => _canvas.SetView("Public")));
        layers.AddChild(OperationsApp.Button("Eigen", () => _canvas.SetView("Own")));
        layers.AddChild(OperationsApp.Button("Einsatz", () => _canvas.SetView("Operation")));
        layers.AddChild(OperationsApp.Button("Revier", () => _canvas.SetView("Revier")));
        layers.AddChild(OperationsApp.Button("−", () => _canvas.Zoom(-0.15f)));
        layers.AddChild(OperationsApp.Button("+", () => _canvas.Zoom(0.15f)));
        layers.AddChild(OperationsApp.Button("Fokus", _canvas.FocusSelected));
        layers.AddChild(OperationsApp.Button("Übersicht", _canvas.ResetView));
        AddChild(new MapLegend(settings));
        var split = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        split.AddThemeConstantOverride("separation", 8);
        AddChild(split);
        split.AddChild(_canvas);
        var sidebar = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(268, 0),
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        sidebar.AddThemeConstantOverride("separation", 4);
        split.AddChild(sidebar);
        _detail = UiChrome.Label("", settings, "e8eef4", 11);
        _detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        sidebar.AddChild(_detail);
        sidebar.AddChild(UiChrome.Label("Handlung am ausgewählten System", settings, "e6a23c", 11));
        _reason = UiChrome.Label("", settings, "8aa0b3", 11);
        _reason.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        sidebar.AddChild(_reason);
        _actions = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _actions.AddThemeConstantOverride("separation", 4);
        sidebar.AddChild(_actions);
        _briefing = UiChrome.Label("", settings, "8aa0b3", 11);
        _briefing.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        sidebar.AddChild(_briefing);
        _fresh = UiChrome.Label("", settings, "3ddc7a", 11);
        _fresh.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        sidebar.AddChild(_fresh);
        _canvas.SelectionChanged += UpdateDetail;
    }

    public void FocusMap() => _canvas.GrabFocus();

    /// <summary>Fixture/agent control: the same action a floor chip runs.</summary>
    public void SetLayer(string layer) => _canvas.SetView(layer);

    /// <summary>
    /// One-line summary for callers: the selected name or a dash, zoom with two decimals (1.15
    /// shows as "1.15"), and whether the canvas is centred on a focus.
    /// </summary>
    public string MapState =>
        $"Auswahl: {Selected?.Name ?? "—"} · Zoom {_canvas.ZoomLevel:0.00} · Ansicht {(_canvas.Centered ? "fokussiert" : "Übersicht")}";

    public void Refresh(GameStateDto state, CollaborationDto? collab = null)
    {
        // The canvas is updated before UpdateDetail runs so the sidebar reads the new state,
        // player and collaboration data.
        _canvas.UpdateState(state, PlayerLocator.Me(state), collab);
        var arena = ConflictFx.Arena(state);
        var stripped = ConflictFx.Strip(state);
        // The stripped text wins when it is non-empty and differs from the arena label; otherwise
        // the label is shown with its detail appended.
        _arena.Text = stripped.Length > 0 && stripped != arena.Label
            ? stripped
            : arena.Label + "  ·  " + arena.Detail;
        _arena.AddThemeColorOverride("font_color", new Color(arena.Color));
        UpdateDetail();
    }

    void Run(MapCue cue)
    {
        // A disabled cue does nothing even when its button is triggered.
        if (!cue.Enabled)
        {
            return;
        }
        // OpenApp takes precedence over Command; a cue with neither set does nothing.
        if (!string.IsNullOrEmpty(cue.OpenApp))
        {
            _open(cue.OpenApp);
        }
        else if (!string.IsNullOrEmpty(cue.Command))
        {
            _submit(cue.Command);
        }
    }

    void UpdateDetail()
    {
        // Objective, path and risk each get their own line; with no briefing the label is cleared.
        _briefing.Text = _canvas.Briefing is { } brief
            ? $"{brief.Objective}\n{brief.Path}\n{brief.Risk}" : "";
        // Ports are fetched only for a selected node; with no selection an empty list is passed,
        // so the cues can still be computed.
        var actions = MapExploration.VisibleActions(
            _canvas.State, _canvas.Me, Selected, _canvas.Selected is { } cueNode ? _canvas.Ports(cueNode.Id) : []);
        if (Selected is not { } node)
        {
            _detail.Text = _canvas.Empty
                ? "Kein bekanntes System in dieser Ansicht."
                : "System auswählen. Öffentliche Website lesen, Auftrag annehmen oder im Einsatz den Einstieg scannen.";
            _fresh.Text = "";
            // With no selection the reason shown is that of the first cue, or empty when there are
            // no cues.
            _reason.Text = actions.FirstOrDefault()?.Reason ?? "";
            RebuildActions(actions);
            return;
        }
        var ports = _canvas.Ports(node.Id);
        // Any layer other than the three named ones, "Operation" included, is captioned EINSATZ.
        var mode = node.Layer switch
        {
            "Public" => "ÖFFENTLICH",
            "Own" => "EIGEN",
            "Revier" => "REVIER",
            _ => "EINSATZ",
        };
        var reach = MapExploration.ReachFrom(node, _canvas.Objective, _canvas.Links);
        // Built line by line: mode, glyph and role; name; address, level and access; company and
        // security level; reach to the objective; then either a scan hint or the ports, e.g.
        // "22/ssh verwundbar · 80/http".
        _detail.Text = $"{mode} · {MapExploration.GlyphText(node.Glyph)} · {DiscoveryCanvas.RoleText(node.Role)}\n"
            + $"{node.Name}\n"
            + $"{(node.Ip.Length > 0 ? node.Ip : "Adresse unbekannt")} · {MapExploration.LevelCaption(node.Level)} · "
            + $"{(node.Access ? "ZUGRIFF" : "kein eigener Zugang")}"
            + $"{(node.HasIds ? " · Sicherheit" : "")}"
            + $"\n{(node.Company.Length > 0 ? node.Company + " · " : "")}Sicherheitsstufe {node.Security}"
            + $"\nWeg zum Ziel: {reach}"
            + (ports.Count == 0 ? "\nDienste erst scannen" : "\n"
                + string.Join(" · ", ports.Select(p => $"{p.Number}/{p.Service}{(p.Vulnerable ? " verwundbar" : "")}")));
        // Marks and conflicts each add their own leading newline, so empty lists add nothing to
        // this text.
        _fresh.Text = $"Quelle: {MapExploration.SourceCaption(node.Source)}\n"
            + $"Gültig: {node.ScopeLabel}\n"
            + MapExploration.Freshness(node, _canvas.Tick)
            + (node.Shared ? "\nVon der Crew geteilt — kein eigener Zugriff." : "")
            + MarkLines(_canvas.MarksOn(node))
            + ConflictLines(_canvas.ConflictOn(node));
        // A disabled exploit, scan or job cue explains the blockage first; otherwise the first
        // enabled cue's reason is shown, else nothing.
        var blocked = actions.FirstOrDefault(c => !c.Enabled && c.Id is "exploit" or "scan" or "job");
        _reason.Text = blocked?.Reason ?? actions.FirstOrDefault(c => c.Enabled)?.Reason ?? "";
        RebuildActions(actions);
    }

    /// <summary>
    /// Each crew mark becomes its own line after the freshness text.
    /// </summary>
    static string MarkLines(IReadOnlyList<CrewMark> marks) =>
        marks.Count == 0 ? "" : "\n" + string.Join("\n", marks.Select(m => m.Caption));

    /// <summary>
    /// Each conflict becomes a line of the form "caption: cause — next step".
    /// </summary>
    static string ConflictLines(IReadOnlyList<ConflictMark> marks) =>
        marks.Count == 0 ? "" : "\n" + string.Join("\n", marks.Select(m => $"{m.Caption}: {m.Cause} — {m.Next}"));

    void RebuildActions(IReadOnlyList<MapCue> cues)
    {
        // The key covers id, enabled flag, command and label, but not the reason, so a change only
        // in reasons leaves the existing buttons and tooltips in place.
        var key = string.Join("|", cues.Select(c => $"{c.Id}:{c.Enabled}:{c.Command}:{c.Label}"));
        if (key == _actionKey)
        {
            return;
        }
        _actionKey = key;
        foreach (Node child in _actions.GetChildren())
        {
            // Removing first takes the button out of the container at once, while QueueFree only
            // frees it later in the frame.
            _actions.RemoveChild(child);
            child.QueueFree();
        }
        foreach (var cue in cues)
        {
            var captured = cue;
            // The button closure calls Run, which checks the cue's Enabled flag again before
            // acting.
            var button = OperationsApp.Button(cue.Label, () => Run(captured));
            button.Disabled = !cue.Enabled;
            button.TooltipText = cue.Reason;
            // TAB reaches every cue even when one is disabled — the greyed
            // ones keep their legible reason as their tooltip.
            button.FocusMode = Control.FocusModeEnum.All;
            _actions.AddChild(button);
        }
    }
}
