/*
 * Builds the rig phone app: a header with buttons that open other apps, a warning banner, a guide
 * strip and a body holding workshop, bench and progress sections. Refresh updates the banner on
 * every call but rebuilds the body only when a signature string made from the player's money,
 * hardware, processes, hunt node, selected slot, pending command, preview theme and serialized rig
 * data differs from the last one. NoteFeedback, SelectSlot and Redraw clear that signature to
 * force the next rebuild. Commands and app-open requests go out through the two constructor
 * callbacks.
 */
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using BlackHatCity.Core;
namespace BlackHatCity.Client;
/// <summary>Rig phone app: workshop, loadout slots, bench and progress. The body is rebuilt only
/// when its state signature changes.</summary>
public partial class RigApp : Control
{
    private readonly Action<string> _submit;
    private readonly Action<string> _open;
    private readonly VBoxContainer _body;
    private readonly Label _danger;
    private readonly GuideStrip _guide;
    /// <summary>
    /// Signature of the last built body; an empty value makes the next Refresh rebuild.
    /// </summary>
    private string _key = "";
    /// <summary>
    /// Last state seen, kept so forced redraws can rerun Refresh without new input.
    /// </summary>
    private GameStateDto? _state;
    /// <summary>
    /// Workshop slot currently selected; it is part of the signature, so changing it rebuilds the
    /// body.
    /// </summary>
    private string _slot = "Cpu";
    /// <summary>
    /// Text of a command still awaiting an answer, passed to the workshop and bench until it is
    /// confirmed or rejected.
    /// </summary>
    private string? _pending;

    public RigApp(Action<string> submit, Action<string> open)
    {
        _submit = submit;
        _open = open;
        var outer = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        outer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(outer);
        var root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 12);
        outer.AddChild(root);

        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 12);
        top.AddChild(new Pictogram(VisualIcon.Computer, new AccessibilitySettings(), 26));
        var heading = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        heading.AddChild(OperationsApp.Text("EIGENES RIG", "3ddc7a", 11, true, false));
        heading.AddChild(OperationsApp.Text("Teile tauschen, Scanner bauen, Freigaben lesen.", "e8eef4", 16, true, false));
        top.AddChild(heading);
        top.AddChild(OperationsApp.Button("Einsatz", () => open("Einsatz")));
        top.AddChild(OperationsApp.Button("Netzkarte", () => open("Netzkarte")));
        top.AddChild(OperationsApp.Button("Rack", () => open("Rack")));
        root.AddChild(top);

        _danger = OperationsApp.Text("", "e4455f", 13, false, false);
        root.AddChild(_danger);
        _guide = new GuideStrip();
        root.AddChild(_guide);
        root.AddChild(OperationsApp.Text("Laufende Einsätze pausieren nicht. Trace und Transfer laufen weiter.", "8aa0b3", 11, true, false));

        // The workbench body is rebuilt only when its state key changes, so unrelated refreshes
        // leave this subtree intact.
        _body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _body.AddThemeConstantOverride("separation", 12);
        root.AddChild(_body);
    }

    /// <summary>Routes continue/skip/repeat from the guide strip.</summary>
    public void BindGuide(Action cont, Action skip, Action repeat)
    {
        _guide.Continue += cont; _guide.Skip += skip; _guide.Repeat += repeat;
    }
    /// <summary>Shows the current guide card only when it is anchored to the rig.</summary>
    public void ShowGuide(GuideCard? card, bool reduced, bool muted)
        => _guide.Present(card is { Anchor: GuideAnchor.Rig } ? card : null, reduced, muted);

    /// <summary>
    /// Pending stores the text, Confirmed or Rejected clear it, and other kinds leave it unchanged;
    /// every call then forces a rebuild if a state is known.
    /// </summary>
    public void NoteFeedback(CommandFeedbackKind kind, string text)
    {
        if (kind == CommandFeedbackKind.Pending) _pending = text;
        if (kind is CommandFeedbackKind.Confirmed or CommandFeedbackKind.Rejected) _pending = null;
        _key = "";
        if (_state is not null) Refresh(_state);
    }
    public void Refresh(GameStateDto state)
    {
        // The state is stored before the player lookup, so a later Redraw reuses it even when this
        // call draws nothing.
        _state = state;
        var me = PlayerLocator.Me(state);
        if (state is null || me is null) return;
        var hunt = me.Hunt;
        // Banner priority is jailed, then active trace, then any running Download process.
        _danger.Visible = hunt is not null || me.Jailed || me.Processes.Any(p => p.Kind == "Download");
        _danger.Text = me.Jailed ? "FESTGESETZT / Der Einsatz ist unterbrochen."
            : hunt is not null ? "TRACE / AKTIV  ·  Wechsel zurück in den Einsatz, bevor die Spur zuhause ankommt."
            : me.Processes.Any(p => p.Kind == "Download") ? "TRANSFER AKTIV  ·  Route und Last laufen weiter, auch in diesem Fenster." : "";
        // When the previewed theme equals the worn cosmetic, ignoring case, the preview is
        // reverted; an empty preview is never compared.
        var liveTheme = CosmeticTheme.SessionPreview;
        var worn = me.Loadout?.WornCosmetic;
        if (liveTheme.Length > 0 && liveTheme.Equals(worn, StringComparison.OrdinalIgnoreCase))
            CosmeticTheme.RevertPreview();
        // Serializing rig, loadout, rack, unlocks and licenses means any change inside them alters
        // the signature.
        var key = $"{me.Money}/{me.Cpu}/{me.DownloadSpeed}/{me.Storage}/{me.DiskUsed}/{me.Processes.Count}/" +
            $"{me.Hunt?.CurrentNode}/{_slot}/{_pending}/{liveTheme}/" +
            JsonSerializer.Serialize(me.Rig) + JsonSerializer.Serialize(me.Loadout) +
            JsonSerializer.Serialize(me.Rack) + JsonSerializer.Serialize(me.Unlocks) +
            JsonSerializer.Serialize(state.Licenses);
        // An unchanged signature returns early and leaves the existing body controls in place.
        if (key == _key) return;
        _key = key;
        OperationsApp.Clear(_body);
        _body.AddChild(AlphaEconomyUi.Workshop(me, _submit, _open, _slot, SelectSlot, _pending, Redraw));
        // The bench section is added only when a loadout exists.
        if (me.Loadout is not null) _body.AddChild(AlphaEconomyUi.Bench(me, _submit, _open, _pending));
        _body.AddChild(AlphaEconomyUi.Progress(me, _open));
    }

    /// <summary>
    /// Storing the slot and clearing the signature rebuilds the workshop with the new selection.
    /// </summary>
    private void SelectSlot(string slot) { _slot = slot; Redraw(); }
    private void Redraw() { _key = ""; if (_state is not null) Refresh(_state); }
}
