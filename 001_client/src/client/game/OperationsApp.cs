/*
 * Builds and drives the operations screen: a guidance frame with one primary action button, a
 * header, a pre-start board, and a live view with a stage target picker, the scene, transfer, tool
 * and trace instruments, and connection actions. Refresh takes each new game state and switches
 * between board and live view. It then settles the stage context and target selection, rebuilds
 * the dropdown and process rows only when their key strings change, computes the primary cue and
 * updates labels, bars and button states. UpdateJetzt merges the guide card from ShowGuide and the
 * cue into the frame. Presses either open a view through the openApp callback or send command text
 * through submit.
 */
using Godot;
using System;
using System.Linq;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

public partial class OperationsApp : Control
{
    /// <summary>
    /// Receives command text built here, such as "wipe", "disconnect", "op abort" or "stop " plus a
    /// process id; _openApp receives a view name such as "Netzkarte", "Rig" or "Dateien".
    /// </summary>
    private readonly Action<string> _submit;
    private readonly Action<string> _openApp;
    private readonly AccessibilitySettings _accessibility;
    private readonly OptionButton _targets;
    /// <summary>
    /// The _jetzt labels form the guidance frame at the top (tag, title, body, review line); the
    /// rest are header, instrument and footer lines.
    /// </summary>
    private readonly Label _title, _phase, _brief, _status, _hardware, _next, _feedback, _transferMeta, _traceMeta, _jetztTag, _jetztTitle, _jetztBody, _jetztReview;
    private readonly ProgressBar _transferBar, _traceBar;
    private readonly Button _primary, _map, _files, _wipe, _disconnect, _abort, _crewToggle, _gSkip;
    private readonly OperationScene _scene;
    private readonly AlphaPanel _board, _crew;
    private readonly Control _live, _boardHost;
    private readonly VBoxContainer _processes;
    private readonly GuideStrip _guideBoard;
    private readonly GuideStrip _guideScene;
    private readonly GuideStrip _guideTrace;
    private readonly GuideStrip _guideAction;
    /// <summary>
    /// Last state given to Refresh, reused by OnTargetPicked and ToggleCrew to redraw without
    /// waiting for a new state.
    /// </summary>
    private GameStateDto? _state;
    /// <summary>
    /// IP of the node the stage shows: either the default from PlaySpace or the player's own
    /// dropdown pick.
    /// </summary>
    private string? _selectedIp;
    private string _targetKey = "";
    /// <summary>
    /// Key of the tool rows, built as id:progress:eta per process; the rows are rebuilt only when
    /// it differs.
    /// </summary>
    private string _processKey = "";
    /// <summary>
    /// Candidates in the same order as the dropdown items, so an item index maps directly to a
    /// node.
    /// </summary>
    private NodeDto[] _nodes = Array.Empty<NodeDto>();
    /// <summary>
    /// Stage context seen on the previous Refresh; when it changes, a manual pick is dropped.
    /// </summary>
    private string? _targetContext;
    /// <summary>
    /// Primary action computed once per Refresh; read by UpdateJetzt for the button and by
    /// OnPrimary when it is pressed.
    /// </summary>
    private PlayCue? _cue;
    private GuideCard? _guideCard; private Action? _guideSkip; private Action? _guideCont, _guideRepeat;
    /// <summary>
    /// Player's crew toggle, kept across refreshes; the panel only shows while the live view is
    /// visible.
    /// </summary>
    private bool _crewOpen;
    /// Eigener letzter Befehl — für das Einfrieren der Bühne beim Start.
    private string? _pendingCommand;

    /// Programmatische Zielwahl kein Ereignis (kein Rückwirken).
    private bool _ignoreTargetPick;
    /// Manuelle Zielwahl vom Servervorschlag trennen.
    private bool _userPickedTarget;
    private CollaborationDto? _collab;

    /// <summary>
    /// Builds the whole control tree once; later code only changes text, visibility and enabled
    /// state. The order of AddChild calls on root fixes the vertical layout: frame, header, brief,
    /// board host, live view, feedback, status, hardware.
    /// </summary>
    public OperationsApp(Action<string> submit, Action<string> openApp, AccessibilitySettings accessibility)
    {
        _submit = submit;
        _openApp = openApp;
        _accessibility = accessibility;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);

        var jetztBox = new PanelContainer();
        jetztBox.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color("0c121c"), BorderColor = new Color("e6a23c"), BorderWidthLeft = 4, ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 8, ContentMarginBottom = 8, CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4 });
        var jetzt = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        jetzt.AddThemeConstantOverride("separation", 4);
        _jetztTag = Text("JETZT", "3ddc7a", 11, wrap:false); jetzt.AddChild(_jetztTag);
        _jetztTitle = Text("Dein nächster Zug.", "e8eef4", 24, wrap:false, clip:true); _jetztTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill; jetzt.AddChild(_jetztTitle);
        _jetztBody = Text("", "8aa0b3", 13); _jetztBody.SizeFlagsHorizontal = SizeFlags.ExpandFill; jetzt.AddChild(_jetztBody);
        var jetztReihe = new HBoxContainer(); jetztReihe.AddThemeConstantOverride("separation", 8);
        // The primary button stretches across the frame row at 46 px height; its label and action
        // come from the cue, not from "Weiter".
        _primary = Button("Weiter", OnPrimary, _accessibility);
        _primary.CustomMinimumSize = new Vector2(0, 46); _primary.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _primary.AddThemeFontSizeOverride("font_size", 16);
        jetztReihe.AddChild(_primary);
        // Hidden until a guide card is shown; calls the skip callback bound by BindGuide and does
        // nothing if none was bound.
        _gSkip = Button("Anleitung aus", () => _guideSkip?.Invoke(), _accessibility); _gSkip.Visible = false; jetztReihe.AddChild(_gSkip);
        jetzt.AddChild(jetztReihe);
        // Shown only when the current guide card has a non-empty review text.
        _jetztReview = Text("", "a3e9c4", 11, wrap:false, clip:true); _jetztReview.Visible = false; jetzt.AddChild(_jetztReview);
        jetztBox.AddChild(jetzt); root.AddChild(jetztBox);

        var header = new HBoxContainer(); root.AddChild(header);
        header.AddThemeConstantOverride("separation", 8);
        header.CustomMinimumSize = new Vector2(0, 48);
        header.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var headline = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        headline.AddThemeConstantOverride("separation", 0);
        headline.AddChild(Text("MERIDIAN / EINSATZ", "3ddc7a", 11, wrap:false));
        var headlineRow = new HBoxContainer(); headlineRow.AddThemeConstantOverride("separation", 12);
        _title = Text("Dein nächster Zug.", "e8eef4", 16, wrap:false, clip:true);
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        headlineRow.AddChild(_title);
        _phase = Text("BEREIT", "e6a23c", 13, wrap:false);
        _phase.VerticalAlignment = VerticalAlignment.Center;
        _phase.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _phase.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        _phase.CustomMinimumSize = new Vector2(120, 0);
        headlineRow.AddChild(_phase);
        headline.AddChild(headlineRow);
        header.AddChild(headline);
        // Header buttons open views by name; Crew instead toggles the panel inside the live view.
        _map = CompactButton("Netzkarte", () => openApp("Netzkarte"), _accessibility);
        header.AddChild(_map);
        _crewToggle = CompactButton("Crew", ToggleCrew, _accessibility);
        header.AddChild(_crewToggle);
        header.AddChild(CompactButton("Rig", () => openApp("Rig"), _accessibility));

        _brief = Text("Ziel wählen. Zugang finden. Daten sichern. Spuren verwischen.", "8aa0b3", 11);
        root.AddChild(_brief);

        // Vorstart: Interaktion zuerst (Kandidatenliste + Ansetzen in der Bühne).
        _boardHost = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        // The host disables horizontal scrolling, so the board lane only grows downward.
        var boardLane = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill }; boardLane.AddThemeConstantOverride("separation", 12);
        _boardHost.AddChild(boardLane);
        _guideBoard = new GuideStrip();
        _board = new AlphaPanel(submit, openApp);
        boardLane.AddChild(_board);
        root.AddChild(_boardHost);

        // Einsatz läuft: Vier-Zonen wie im Mockup — kein Scroll im Ernst.
        _live = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill, Visible = false }; _live.AddThemeConstantOverride("separation", 8); root.AddChild(_live);
        // Stage row: a fixed-width caption plus the target dropdown filled by Refresh.
        var stage = new HBoxContainer(); stage.AddThemeConstantOverride("separation", 8);
        var stageLbl = Text("BÜHNE", "8aa0b3", 11); stageLbl.CustomMinimumSize = new Vector2(64, 0); stage.AddChild(stageLbl);
        // Fitting to the longest item is off and the text is clipped, so long "role · name  /  ip"
        // entries do not widen the row.
        _targets = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, FitToLongestItem = false, ClipText = true, CustomMinimumSize = new Vector2(160, 32)};
        // Fires only on real picks, because Refresh blocks signals and sets _ignoreTargetPick
        // while it rebuilds and selects items.
        _targets.ItemSelected += OnTargetPicked;
        stage.AddChild(_targets); _live.AddChild(stage);
        _guideScene = new GuideStrip();
        _scene = new OperationScene(accessibility) { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 240) };
        _live.AddChild(_scene);
        var instrumente = new HBoxContainer(); instrumente.AddThemeConstantOverride("separation", 12);
        instrumente.CustomMinimumSize = new Vector2(0, 94); instrumente.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Box returns the framed panel and hands back its inner body through the out parameter for
        // the bar and meta line.
        var transferBox = Box("TRANSFER / LAST", out var transferBody, _accessibility);
        transferBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _transferBar = new ProgressBar { ShowPercentage = true, CustomMinimumSize = new Vector2(0, 14), MaxValue = 100 };
        transferBody.AddChild(_transferBar);
        _transferMeta = Text("Kein Transfer.", "8aa0b3", 11, wrap:false, clip:true);
        transferBody.AddChild(_transferMeta);
        instrumente.AddChild(transferBox);
        var toolBox = Box("LAUFENDE TOOLS", out _processes, _accessibility);
        toolBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        instrumente.AddChild(toolBox);
        var traceBox = Box("TRACE / RÜCKZUG", out var traceBody, _accessibility);
        traceBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Unlike the transfer bar this one hides its percentage; Refresh sets it to fixed levels
        // for some trace states rather than a measured share.
        _traceBar = new ProgressBar { ShowPercentage = false, CustomMinimumSize = new Vector2(0, 14), MaxValue = 100 };
        traceBody.AddChild(_traceBar);
        _traceMeta = Text("TRACE / KEINE RÜCKVERFOLGUNG", "8aa0b3", 11, wrap:false, clip:true);
        traceBody.AddChild(_traceMeta);
        instrumente.AddChild(traceBox);
        _guideTrace = new GuideStrip();
        _live.AddChild(instrumente);
        var actions = new HBoxContainer(); actions.AddThemeConstantOverride("separation", 8);
        actions.CustomMinimumSize = new Vector2(0, 40);
        // Files opens a view, the others submit commands; Refresh enables each one according to
        // connection and operation.
        _files = Button("Dateien", () => openApp("Dateien"), _accessibility); actions.AddChild(_files);
        _wipe = Button("Logs", () => submit("wipe"), _accessibility); actions.AddChild(_wipe);
        _disconnect = Button("Trennen", () => submit("disconnect"), _accessibility); actions.AddChild(_disconnect);
        _abort = Button("Rückzug", () => submit("op abort"), _accessibility); actions.AddChild(_abort);
        _guideAction = new GuideStrip();
        _live.AddChild(actions);
        _next = Text("", "e6a23c", 11, wrap:false);
        // Crew panel stays hidden until toggled and is only refreshed while open.
        _crew = new AlphaPanel(submit, openApp) { Visible = false }; _live.AddChild(_crew);
        // Feedback and status sit on root, so they show in both modes; Refresh hides only _brief
        // and _hardware while live.
        _feedback = Text("", "8aa0b3", 11);
        root.AddChild(_feedback); _status = Text("", "3ddc7a", 11); root.AddChild(_status);
        _hardware = Text("", "8aa0b3", 11); root.AddChild(_hardware);
    }

    /// <summary>
    /// Rescales the frame and header labels from the base sizes used at creation and reapplies
    /// button styling to the eight buttons.
    /// </summary>
    public void ApplyAccess(AccessibilitySettings settings)
    {
        _title.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 16));
        _phase.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 13));
        _brief.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 11));
        _status.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 11));
        _jetztTitle.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 24));
        _jetztBody.AddThemeFontSizeOverride("font_size", AccessibilityPalette.FontSize(settings, 13));
        foreach (var b in new[] { _primary, _map, _files, _wipe, _disconnect, _abort, _crewToggle, _gSkip })
            UiChrome.ApplyButton(b, settings);
    }

    /// Jede Ansicht hat eine sofort sichtbare Hauptaktion.
    public void FocusPrimary() => (!_primary.Disabled ? _primary : _map).GrabFocus();

    /// Anleitung: eine Karte statt mehrerer Prosatafeln; steuert nur die Anzeige.
    public void BindGuide(Action cont, Action skip, Action repeat) { _guideCont=cont; _guideSkip=skip; _guideRepeat=repeat; }
    /// <summary>
    /// Stores the card and redraws the frame at once instead of waiting for the next Refresh.
    /// </summary>
    public void ShowGuide(GuideCard card, bool reduced, bool muted)
    {
        _guideCard = card;
        UpdateJetzt();
    }

    /// Einzige geführte Hauptaktion: Titel, Handlung, Rückblick, aktive Taste — in einem
    /// Rahmen. Spielphasen speisen dieselbe Fläche über PlayCue.
    private void UpdateJetzt()
    {
        // The skip button is visible exactly while a guide card is set.
        _gSkip.Visible = _guideCard != null;
        // A card wins over the cue for title and body; with neither set, the frame keeps its
        // previous text.
        if (_guideCard is { } card)
        {
            _jetztTitle.Text = card.Title; _jetztBody.Text = card.Body;
            _jetztReview.Text = card.Review; _jetztReview.Visible = card.Review.Length > 0;
        }
        else if (_cue is { } cueAktuell)
        {
            _jetztTitle.Text = cueAktuell.Label; _jetztBody.Text = cueAktuell.Hint;
            _jetztReview.Visible = false;
        }
        // The button follows the cue even while a card is shown, so guidance never changes what
        // the button does; with no cue the button keeps its last label and state.
        if (_cue is { } aktuell)
        {
            _primary.Text = aktuell.Label; _primary.Disabled = aktuell.Disabled;
            // „Was fehlt"/„Warum" steht im Tooltip statt auf der Taste.
            _primary.TooltipText = aktuell.Hint;
            // The tag turns muted when the action is blocked and uses the opportunity color
            // otherwise.
            var tref = aktuell.Disabled ? VisualStyle.MutedOf(_accessibility) : VisualStyle.OpportunityOf(_accessibility);
            _jetztTag.AddThemeColorOverride("font_color", new Color(tref));
        }
    }

    /// Rückmeldung zu einem Befehl: merkt den eigenen Befehl für die Bühne und zeigt
    /// Einordnung und Text in der Rückmeldezeile.
    public void NoteFeedback(CommandFeedbackKind kind, string text)
    {
        // Bestätigter Befehl geht an die Bühne, Ablehnung verwirft die Merkzeile.
        if (kind == CommandFeedbackKind.Pending) _pendingCommand = text;
        // Pending stores the command text, Confirmed forwards that stored text once and clears it,
        // Rejected only clears it. Example: Pending "scan" then Confirmed "ok" sends "scan" to the
        // scene; a second Confirmed sends nothing.
        if (kind == CommandFeedbackKind.Confirmed && _pendingCommand is { Length: > 0 })
        {
            _scene.NoteConfirmed(_pendingCommand);
            _pendingCommand = null;
        }
        if (kind == CommandFeedbackKind.Rejected) _pendingCommand = null;

        // An empty label clears the line and leaves the last color in place.
        var label = PlaySpace.FeedbackLabel(kind);
        if (label.Length == 0) { _feedback.Text = ""; return; }
        // Lange Hinweise werden gekürzt, damit die Zeile keine Textwand wird.
        var trimmed = text.Length > 180 ? text.Substring(0, 177) + "…" : text;
        // Text over 180 characters is cut to 177 plus an ellipsis, so a 200-character hint becomes
        // 178 characters.
        _feedback.Text = label + "  /  " + trimmed;
        // The line color follows the feedback kind.
        _feedback.AddThemeColorOverride("font_color", new Color(PlaySpace.FeedbackColor(kind)));
    }

    /// <summary>
    /// Dropdown index equals _nodes index because both come from the same array in the same order.
    /// Marking the pick as manual makes the next Refresh keep it while the context is unchanged and
    /// the node is still listed; redrawing with the stored state shows it at once.
    /// </summary>
    private void OnTargetPicked(long index)
    {
        if (_ignoreTargetPick) return;
        if (index < 0 || index >= _nodes.Length) return;
        _userPickedTarget = true;
        _selectedIp = _nodes[index].Ip;
        Refresh(_state!);
    }

    /// <summary>
    /// Order matters: the selection must be settled before the dropdown is synced, and the selected
    /// node then feeds the scene, the cue, the transfer line and the hop count.
    /// </summary>
    public void Refresh(GameStateDto state, CollaborationDto? collab = null)
    {
        _state = state;
        _collab = collab;
        var me = PlayerLocator.Me(state);
        // Without a state or a local player nothing on screen changes.
        if (state == null || me == null) return;
        var op = state.Alpha?.Operation;
        // Live means an operation exists and its phase is not "Lobby"; without an operation the
        // board is shown.
        var live = op != null && op.Phase != "Lobby";
        _boardHost.Visible = !live; _live.Visible = live;
        _brief.Visible = !live; _hardware.Visible = !live;
        if (!live)
        {
            _board.Refresh(state, me);
        }
        if (op != null && op.Phase == "Lobby") _board.Refresh(state, me);
        // Kontext der Bühne: eigene Verbindung, sonst PvP-Ziel, sonst Einsatzziel oder Einstieg.
        var rivalMatch = PlaySpace.RivalMatch(state, me);
        var context = me.ConnectedTo ?? rivalMatch?.TargetId ?? op?.TargetIp ?? op?.RelayIp;
        // Auswahl gehört zum Kontext: wechselt er, gilt wieder der Vorschlag.
        if (context != _targetContext) { _targetContext = context; _userPickedTarget = false; }
        var cands = PlaySpace.StageTargets(state, me);
        var ids = string.Join("|", cands.Select(n => n.Ip));
        _nodes = cands;
        // Without a manual pick the default is taken; a manual pick survives only while its IP is
        // still among the candidates, otherwise the flag clears and the default is used.
        if (!_userPickedTarget)
            _selectedIp = PlaySpace.DefaultStageIp(state, me, _nodes);
        else if (_selectedIp == null || !_nodes.Any(n => n.Ip == _selectedIp))
        {
            _userPickedTarget = false;
            _selectedIp = PlaySpace.DefaultStageIp(state, me, _nodes);
        }
        // Clearing and selecting items could raise ItemSelected, which would re-enter Refresh and
        // count as a manual pick; the flag and the blocked signals prevent that, and finally
        // restores both even on an exception.
        _ignoreTargetPick = true;
        _targets.SetBlockSignals(true);
        try
        {
            if (ids != _targetKey)
            {
                _targetKey = ids;
                _targets.Clear();
                foreach (var node in _nodes)
                {
                    // The relay check comes first, so an IP that is both relay and target is
                    // labelled "Einstieg · ".
                    var rolle = op != null && node.Ip == op.RelayIp ? "Einstieg · " : op != null && node.Ip == op.TargetIp ? "Ziel · " : "";
                    _targets.AddItem(rolle + node.Name + "  /  " + node.Ip);
                }
            }
            // If the selected IP is not listed, for example when the default is null, the dropdown
            // selection is left as it is.
            var sel = Array.FindIndex(_nodes, n => n.Ip == _selectedIp);
            if (sel >= 0) _targets.Select(sel);
        }
        finally { _targets.SetBlockSignals(false); _ignoreTargetPick = false; }
        // Null when nothing matches; later calls receive that null node.
        var selIndex = Array.FindIndex(_nodes, n => n.Ip == _selectedIp);
        var selected = selIndex >= 0 ? _nodes[selIndex] : null;
        var alpha = state.Alpha;
        if (alpha != null)
        {
            // A result is shown only while no operation is running; an empty contract title falls
            // back to a fixed heading.
            if (alpha.Result != null && alpha.Operation == null)
            {
                var r = alpha.Result;
                _title.Text = r.ContractTitle.Length > 0 ? r.ContractTitle : "Nightschool / Ergebnis";
                _phase.Text = DebriefFx.OutcomeLabel(r.Outcome);
                // Brief priority: "already_paid" first, then incomplete history, then reward and
                // loss.
                _brief.Text = r.Outcome == "already_paid"
                    ? "Bereits ausgezahlt. Konto und Lager bleiben unverändert."
                    : r.HistoryIncomplete ? "Älterer Stand: Ereignisfolge unvollständig."
                    : $"Honorar {r.Reward} CR  ·  Verlust {r.Loss} CR  ·  Bestätigung und nächste Angebote im Postfach";
            }
            else
            {
                _title.Text = alpha.Operation?.Title ?? "Nightschool / Einsatzboard";
                // Seconds become a minutes:seconds countdown, e.g. SecondsLeft 125 gives "02:05".
                _phase.Text = alpha.Operation is { } o
                    ? $"{o.Phase.ToUpperInvariant()}  {o.SecondsLeft / 60:00}:{o.SecondsLeft % 60:00}" : "BEREIT";
                // Ohne lokalisiertes Ziel zeigt die Zeile den Einstieg.
                _brief.Text = alpha.Operation is { } aktiv
                    ? (string.IsNullOrEmpty(aktiv.TargetIp)
                        ? $"Einstieg {aktiv.RelayIp}  ·  Ziel noch nicht lokalisiert  ·  {aktiv.Reward} CR"
                        : $"{aktiv.Phase.ToUpperInvariant()}  ·  {aktiv.Reward} CR  ·  Ziel {aktiv.TargetIp}")
                    : "Auftrag annehmen oder die öffentliche Netzkarte öffnen.";
            }
        }
        else
        {
            // Without Alpha data the rival match comes first, then the first active job, then
            // fixed idle text.
            _title.Text = rivalMatch != null
                ? "Rival Ops / Exfiltration"
                : me.ActiveJobs.FirstOrDefault()?.Title ?? "Dein nächster Zug.";
            _phase.Text = rivalMatch != null
                ? "PVP"
                : me.ActiveJobs.Count > 0 ? "EINSATZ" : "BEREIT";
            _brief.Text = rivalMatch != null
                ? "Ziel " + rivalMatch.TargetId + " · Datei " + rivalMatch.ObjectiveFile
                : me.ActiveJobs.FirstOrDefault() is { } jobSummary
                    ? $"{jobSummary.Track.ToUpperInvariant()}  ·  {jobSummary.Reward:N0} CR  ·  {jobSummary.TargetName}"
                    : "Dein Rechner. Deine Route. Dein Risiko.";
        }
        // Im Einsatz: Bühne und Crew-Tafel.
        if (live)
        {
            // The scene is updated only while live, and the crew panel is refreshed only while
            // open.
            _scene.Update(state, me, selected, _collab);
            if (_crewOpen) _crew.Refresh(state, me);
            _crew.Visible = _crewOpen;
            _crewToggle.Text = _crewOpen ? "Crew ▴" : "Crew ▾";
        }
        else
        {
            _crew.Visible = false; _crewToggle.Text = "Crew";
        }
        // Hauptaktion wird einmal pro Aktualisierung gerechnet.
        _cue = PlaySpace.PrimaryAction(state, me, selected);
        UpdateJetzt();
        // The phase turns to the danger color while Hunt is set.
        _phase.AddThemeColorOverride("font_color", new Color(me.Hunt != null ? VisualStyle.DangerOf(_accessibility) : VisualStyle.OpportunityOf(_accessibility)));
        // Wipe, disconnect and files need a connection; abort needs an operation.
        _wipe.Disabled = me.ConnectedTo == null;
        _disconnect.Disabled = me.ConnectedTo == null;
        _abort.Disabled = op == null;
        // Rückzug bleibt möglich; der Tooltip nennt Grund und Preis.
        _abort.TooltipText = op == null ? "Kein laufender Einsatz." : "Aussteigen. Kostet nach dem Start bis zu 100 CR.";
        _files.Disabled = me.ConnectedTo == null;

        // Transfer for the selected node; the bar falls to 0 when there is none.
        var xfer = OperationFx.TransferOf(me, selected, state);
        _transferBar.Value = xfer?.Progress ?? 0;
        _transferMeta.Text = OperationFx.TransferLine(xfer);

        // Trace ohne Protokollwand: ein Balken und eine Zeile.
        var trace = OperationFx.TraceOf(me);
        // Progressing scales Progress by 100, so 0.3 gives 30; otherwise locating shows 45,
        // suspicion 18, and 0 for none.
        _traceBar.Value = trace.Progressing ? 100 * trace.Progress : (trace.Locating ? 45 : (trace.Suspicion ? 18 : 0));
        _traceMeta.Text = OperationFx.TraceMeter(trace);
        // Danger color while progressing or locating, opportunity color for suspicion, grey
        // otherwise.
        _traceMeta.AddThemeColorOverride("font_color", new Color(trace.Progressing || trace.Locating
            ? VisualStyle.DangerOf(_accessibility)
            : trace.Suspicion ? VisualStyle.OpportunityOf(_accessibility) : "8aa0b3"));

        // The hop list is only counted for the status line.
        var hops = OperationFx.Hops(state, me, selected);
        var plist = string.Join("|", me.Processes.Select(p => $"{p.Id}:{p.Progress}:{p.EtaTicks}"));
        // The key changes with any progress or ETA, so rows rebuild on each such change. On the
        // first call with no tools both keys are "", and the empty-container check still adds the
        // placeholder row.
        if (plist != _processKey || _processes.GetChildCount() == 0)
        {
            _processKey = plist;
            // Old rows are removed and freed before new ones are added.
            Clear(_processes);
            if (me.Processes.Count == 0)
                _processes.AddChild(Text("Keine laufenden Tools.", "8aa0b3", 11));
            foreach (var process in me.Processes)
            {
                var row = new HBoxContainer();
                // Art der Arbeit statt Programmname.
                var art = process.Kind switch { "Download" or "Upload" => "TRANSFER AKTIV", "Decrypt" => "ENTSCHLÜSSELUNG", "MonitorBypass" => "DECKUNG", _ => process.Kind };
                // CPU and RAM are appended only for MonitorBypass rows.
                var zusatz = process.Kind == "MonitorBypass" ? $"  ·  CPU {process.CpuLoad}  RAM {process.RamLoad} GB" : "";
                var label = Text(art + " · " + process.Label + zusatz, "e8eef4", 11);
                label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                row.AddChild(label);
                // Each Stop button captures its own process and sends "stop " plus that id; it is
                // built with default accessibility settings.
                row.AddChild(Button("Stop", () => _submit("stop " + process.Id)));
                _processes.AddChild(row);
            }
        }
        // Tool CPU sum against rig CPU, e.g. loads 10 and 15 with Cpu 40 give "25/40".
        var load = $"{me.Processes.Sum(p=>p.CpuLoad)}/{me.Cpu}";
        _status.Text = $"{(me.Uplink ? "UPLINK AKTIV" : "OFFLINE")}   /   {hops.Count} HOPS   /   {me.Processes.Count} TOOLS   /   {me.Money:N0} CR";
        _hardware.Text = $"DEIN RIG   CPU {load}   RAM {me.Processes.Sum(p=>p.RamLoad)}/{me.Ram} GB   DISK {me.DiskUsed}/{me.Storage} MB   LEITUNG ↓ {me.DownloadSpeed} MB/s";
    }

    /// <summary>
    /// Nothing happens without a cue or when it is disabled; OpenApp wins over Command, and a cue
    /// with neither does nothing.
    /// </summary>
    private void OnPrimary()
    {
        if (_cue == null || _cue.Disabled) return;
        if (_cue.OpenApp is { } view) { _openApp(view); return; }
        if (_cue.Command is { } wort) _submit(wort);
    }

    /// <summary>
    /// Opening refreshes the panel immediately if a state and player are known; visibility also
    /// requires the live view, the same rule Refresh applies.
    /// </summary>
    private void ToggleCrew()
    {
        _crewOpen = !_crewOpen;
        if (_state is { } s && PlayerLocator.Me(s) is { } me && _crewOpen) _crew.Refresh(s, me);
        _crew.Visible = _crewOpen && _live.Visible;
        _crewToggle.Text = _crewOpen ? "Crew ▴" : "Crew ▾";
    }

    /// <summary>
    /// RemoveChild detaches each child at once, so GetChildCount is 0 right after; QueueFree frees
    /// it later.
    /// </summary>
    internal static void Clear(Node parent)
    { foreach(var child in parent.GetChildren()){parent.RemoveChild(child);child.QueueFree();} }
    /// <summary>
    /// Wrapping labels use smart word wrap; non-wrapping labels shrink instead of expanding, and
    /// callers such as _jetztTitle override that to ExpandFill afterwards.
    /// </summary>
    internal static Label Text(string text,string color = VisualStyle.Text, int size = 12, bool wrap=true, bool clip=false)
    {
        var label = new Label{Text=text,AutowrapMode=wrap?TextServer.AutowrapMode.WordSmart:TextServer.AutowrapMode.Off,ClipText=clip};
        if (!wrap) { label.SizeFlagsHorizontal = SizeFlags.ShrinkBegin; label.SizeFlagsVertical = SizeFlags.ShrinkCenter; }
        label.AddThemeColorOverride("font_color", new Color(color)); label.AddThemeFontSizeOverride("font_size",size); return label;
    }
    /// <summary>
    /// Without settings, default accessibility styling is applied; the action is attached to
    /// Pressed.
    /// </summary>
    internal static Button Button(string text,Action action, AccessibilitySettings? settings = null)
    {
        var b=new Button{Text=text,SizeFlagsVertical=SizeFlags.ShrinkCenter};
        UiChrome.ApplyButton(b, settings ?? new AccessibilitySettings());
        b.Pressed+=action; return b;
    }
    /// Schlanke Taste (32 Px hoch) für die Kopfleiste.
    internal static Button CompactButton(string text, Action action, AccessibilitySettings? settings = null)
    { var b = Button(text, action, settings); b.CustomMinimumSize = new Vector2(0, 32); b.SizeFlagsVertical = SizeFlags.ShrinkCenter; return b; }
    /// <summary>
    /// The title uses the link color from the settings, and the caller fills the returned body.
    /// </summary>
    internal static PanelContainer Box(string title,out VBoxContainer body, AccessibilitySettings? settings = null)
    {
        settings ??= new AccessibilitySettings();
        var box=new PanelContainer();
        box.AddThemeStyleboxOverride("panel", UiChrome.PanelBox(settings, false));
        body=new VBoxContainer();body.AddThemeConstantOverride("separation",6);
        var outer=new VBoxContainer(); outer.AddChild(Text(title,VisualStyle.LinkOf(settings), 11)); outer.AddChild(body);
        box.AddChild(outer);return box;
    }
}
