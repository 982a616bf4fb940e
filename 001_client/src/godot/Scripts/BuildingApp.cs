/*
 * Builds a phone-style panel listing the buildings at the current player's location, with a line
 * of owned gear counts and one row per security layer. Refresh rebuilds the whole list from a game
 * state snapshot. A row offers a mini puzzle only when the matching gear count reaches the layer
 * level. StartPuzzle lays a MiniPuzzle over the list, and while it is open Refresh only stores the
 * incoming state. Success sends "breach <id> <class>" through the submit delegate, and closing the
 * puzzle either way redraws from the stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// Phone app listing the buildings at the player's location. Each security layer can be
/// cracked in a mini puzzle once enough matching gear is equipped; a fully breached
/// building that grants an uplink offers a secure uplink.
public partial class BuildingApp : Control
{
    /// Layer class -> gear item needed to attempt it.
    private static readonly Dictionary<string, string> ClassGear = new()
    { ["Lock"] = "Lockpick", ["Keypad"] = "Decoder", ["Camera"] = "CameraLoop", ["Guard"] = "Bribe", ["Biometric"] = "BioSpoof" };

    /// <summary>
    /// Receives the text commands this panel produces, "breach …" and "uplink".
    /// </summary>
    private readonly Action<string> _submit;
    private readonly VBoxContainer _list;
    private readonly Label _gearLabel;
    /// <summary>
    /// Latest snapshot given to Refresh; ClosePuzzle and DebugStartFirstPuzzle reuse it with the
    /// null-forgiving operator, so Refresh must have run first.
    /// </summary>
    private GameStateDto? _state;
    /// <summary>
    /// Non-null while a puzzle overlay is shown; Refresh checks it so the list is not rebuilt under
    /// the overlay.
    /// </summary>
    private MiniPuzzle? _puzzle;

    public BuildingApp(Action<string> submit)
    {
        _submit = submit;

        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        var header = new Label { Text = "GEBÄUDE VOR ORT" };
        header.AddThemeColorOverride("font_color", new Color("57e0a8"));
        header.AddThemeFontSizeOverride("font_size", 15);
        root.AddChild(header);

        _gearLabel = new Label { Text = "" };
        _gearLabel.AddThemeColorOverride("font_color", new Color("9fc7ba"));
        _gearLabel.AddThemeFontSizeOverride("font_size", 11);
        _gearLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        root.AddChild(_gearLabel);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_list);
        root.AddChild(scroll);
    }

    public void Refresh(GameStateDto state)
    {
        _state = state;
        // Keeps the new state but leaves the list alone; ClosePuzzle calls Refresh again with
        // whatever state was stored last.
        if (_puzzle != null)
            return;

        var me = PlayerLocator.Me(state);
        if (me == null)
            return;

        var gear = ParseGear(me.Equipment);
        // Example: equipment ["Lockpick:2", "Decoder:1"] gives "Ausrüstung: Lockpick 2  Decoder
        // 1".
        _gearLabel.Text = "Ausrüstung: " + (gear.Count == 0
            ? "keine — bei der Hehlerei (gear.onion / Hafen) kaufen."
            : string.Join("  ", gear.Select(kv => $"{kv.Key} {kv.Value}")));

        // QueueFree removes the old cards at the end of the frame, while the new cards are
        // appended below.
        foreach (var child in _list.GetChildren())
            child.QueueFree();

        var here = (state?.Buildings ?? Enumerable.Empty<BuildingDto>())
            .Where(b => b.LocationId == me.LocationId)
            .ToArray();

        if (here.Length == 0)
        {
            var empty = new Label { Text = "Hier gibt es keine Gebäude. Reise in einen anderen Bezirk." };
            empty.AddThemeColorOverride("font_color", new Color("5f7d74"));
            _list.AddChild(empty);
            return;
        }

        foreach (var building in here)
        {
            var card = new PanelContainer();
            card.AddThemeStyleboxOverride("panel", Card());
            var body = new VBoxContainer();

            var title = new Label { Text = building.Name + (building.FullyBreached ? "  ✓ offen" : "") };
            title.AddThemeColorOverride("font_color", new Color(building.FullyBreached ? "9fe0c0" : "e8f6ef"));
            title.AddThemeFontSizeOverride("font_size", 14);
            body.AddChild(title);

            body.AddChild(new BuildingArtView(building) { SizeFlagsHorizontal = SizeFlags.ExpandFill });

            var description = new Label { Text = building.Description };
            description.AddThemeColorOverride("font_color", new Color("7f9a92"));
            description.AddThemeFontSizeOverride("font_size", 11);
            description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            body.AddChild(description);

            foreach (var layer in building.Layers)
            {
                var row = new HBoxContainer();
                string gearName = ClassGear.GetValueOrDefault(layer.Class, "");
                // Gear the player does not hold counts as 0.
                int owned = gear.GetValueOrDefault(gearName);

                var layerLabel = new Label
                {
                    Text = $"{layer.Class} Stufe {layer.Level}",
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                };
                layerLabel.AddThemeColorOverride("font_color", new Color(layer.Defeated ? "9fe0c0" : "cfe8df"));
                row.AddChild(layerLabel);

                if (layer.Defeated)
                {
                    var done = new Label { Text = "überwunden" };
                    done.AddThemeColorOverride("font_color", new Color("9fe0c0"));
                    row.AddChild(done);
                }
                else if (owned >= layer.Level)
                {
                    var start = new Button { Text = "Puzzle starten" };
                    var targetBuilding = building;
                    var targetLayer = layer;
                    start.Pressed += () => StartPuzzle(targetBuilding, targetLayer);
                    row.AddChild(start);
                }
                else
                {
                    var missing = new Label { Text = $"Ausrüstung {owned}/{layer.Level}" };
                    missing.AddThemeColorOverride("font_color", new Color("ff9a8a"));
                    row.AddChild(missing);
                }

                body.AddChild(row);
            }

            // The uplink button appears only when both flags are set, after every layer row.
            if (building.FullyBreached && building.GrantsUplink)
            {
                var uplink = new Button { Text = "Sicheren Uplink hier herstellen" };
                uplink.Pressed += () => _submit("uplink");
                body.AddChild(uplink);
            }

            card.AddChild(body);
            _list.AddChild(card);
        }
    }

    /// <summary>
    /// Opens the first puzzle the player could start by the same gear rule as Refresh, scanning
    /// buildings and then their undefeated layers in order, and does nothing if none qualifies.
    /// </summary>
    public void DebugStartFirstPuzzle()
    {
        var me = PlayerLocator.Me(_state!);
        if (me == null)
            return;

        var gear = ParseGear(me.Equipment);
        foreach (var building in (_state?.Buildings ?? Enumerable.Empty<BuildingDto>()).Where(b => b.LocationId == me.LocationId))
        {
            foreach (var layer in building.Layers.Where(l => !l.Defeated))
            {
                if (gear.GetValueOrDefault(ClassGear.GetValueOrDefault(layer.Class, "")) >= layer.Level)
                {
                    StartPuzzle(building, layer);
                    return;
                }
            }
        }
    }

    private void StartPuzzle(BuildingDto building, LayerDto layer)
    {
        // Keypad and Biometric layers get a "code" puzzle, and every other class gets "timing";
        // the layer level is passed to MiniPuzzle alongside it.
        string kind = layer.Class is "Keypad" or "Biometric" ? "code" : "timing";
        _puzzle = new MiniPuzzle(
            kind,
            layer.Level,
            $"{building.Name}: {layer.Class} Stufe {layer.Level}",
            () =>
            {
                // Closing runs first, so the list is rebuilt from the stored pre-breach state, and
                // the breach only shows once Refresh receives newer state.
                ClosePuzzle();
                _submit("breach " + building.Id + " " + layer.Class);
            },
            ClosePuzzle);
        _puzzle.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop makes the full-rect overlay take mouse input itself, so clicks do not reach the
        // list buttons underneath.
        _puzzle.MouseFilter = MouseFilterEnum.Stop;
        AddChild(_puzzle);
    }

    private void ClosePuzzle()
    {
        _puzzle?.QueueFree();
        // Cleared before Refresh, otherwise Refresh would return early and leave the old list.
        _puzzle = null;
        Refresh(_state!);
    }

    /// <summary>
    /// Reads "Name:count" entries: "Decoder:2" gives Decoder = 2, while "Bribe" or "X:a" are
    /// skipped. A repeated name keeps its last count.
    /// </summary>
    private static Dictionary<string, int> ParseGear(IReadOnlyList<string> equipment)
    {
        var gear = new Dictionary<string, int>();
        foreach (var entry in equipment)
        {
            var parts = entry.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[1], out var count))
                gear[parts[0]] = count;
        }
        return gear;
    }

    /// <summary>
    /// Each card gets its own style box, built fresh per call.
    /// </summary>
    private static StyleBoxFlat Card()
    {
        var box = new StyleBoxFlat
        {
            BgColor = new Color("0c141c"),
            BorderColor = new Color("183a30"),
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
        };
        box.ContentMarginLeft = 8f;
        box.ContentMarginRight = 8f;
        box.ContentMarginTop = 6f;
        box.ContentMarginBottom = 6f;
        return box;
    }
}
