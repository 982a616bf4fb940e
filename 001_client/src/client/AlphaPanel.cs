/*
 * Renders a Godot panel that shows either the alpha contract board or the player's running crew
 * operation. It builds the view from a game state snapshot and the player's own view. Each choice
 * becomes either a text command passed to the submit callback or an app name passed to the open
 * callback. Refresh is the only public entry point. It hides the panel when the state has no alpha
 * view and rebuilds the children only when a change key differs from the last one. It then calls
 * BuildBoard when no operation is running and BuildCrew when one is.
 */
using System;
using System.Linq;
using System.Text.Json;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

public sealed partial class AlphaPanel : VBoxContainer
{
    private readonly Action<string> _submit;
    /// <summary>
    /// Receives the names of other apps to open: "Rig", "Mail" or "Crew".
    /// </summary>
    private readonly Action<string> _open;
    /// <summary>
    /// Key of the last build. Refresh compares against it to skip rebuilding when nothing shown has
    /// changed.
    /// </summary>
    private string _key = "";

    public AlphaPanel(Action<string> submit, Action<string> open)
    {
        _submit = submit;
        _open = open;
        // Ten pixels of spacing between the stacked sections.
        AddThemeConstantOverride("separation", 10);
    }

    public void Refresh(GameStateDto state, PlayerViewDto me)
    {
        Visible = state.Alpha != null;
        var alpha = state.Alpha;
        // Returning here leaves _key unchanged, so if the same alpha state comes back later the
        // old children are shown again without a rebuild.
        if (alpha == null) return;
        var op = alpha.Operation;
        // True only when there is an operation and the node with its target IP reports Access as
        // true; a missing node counts as no access.
        var hasAccess = op != null && state.Nodes.FirstOrDefault(n => n.Ip == op.TargetIp)?.Access == true;
        // The countdown is zeroed on a record copy so that a ticking SecondsLeft alone does not
        // change the key and force a rebuild every second.
        var state2 = alpha with { Operation = op == null ? null : op with { SecondsLeft = 0 } };
        // The key joins the serialized alpha view with the player fields this panel depends on.
        // For example, a second process starting changes the count from 1 to 2, so the key differs
        // and the panel is rebuilt.
        var key = JsonSerializer.Serialize(state2) + $"/{me.ConnectedTo}/{me.Processes.Count}/{me.Hunt?.CurrentNode}/{hasAccess}/{me.Id}";
        if (key == _key) return;
        _key = key;
        OperationsApp.Clear(this);
        if (op == null) BuildBoard(alpha, me);
        else BuildCrew(state, me, op, hasAccess);
        // Offene Freischaltung und kein laufender Einsatz: nächste Freischaltung zeigen.
        var pending = PlaySpace.NextUnlockLine(me);
        // Besides a non-empty unlock line and no running operation, this also requires that no
        // debrief result is shown.
        if (pending.Length > 0 && op == null && alpha.Result == null)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            row.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            var label = OperationsApp.Text($"NÄCHSTE FREIGABE  /  {pending}", "8aa0b3", 11, false, true);
            label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(label);
            row.AddChild(OperationsApp.Button("Zum Rig", () => _open.Invoke("Rig")));
            AddChild(row);
        }
    }

    /// <summary>
    /// Builds the board: the debrief or report, the header, one row per contract, and then a row of
    /// crew join cards.
    /// </summary>
    private void BuildBoard(AlphaViewDto alpha, PlayerViewDto me)
    {
        // Null messages are treated as empty, so no offer is found and a personal contract shows
        // "PERSÖNLICH" with an "Im Postfach" button.
        var messages = alpha.Messages ?? Array.Empty<AlphaMessageDto>();
        var accessibility = new AccessibilitySettings();
        // A result takes precedence over a report; at most one of them is shown.
        if (alpha.Result != null) AddChild(new DebriefBoard(alpha.Result, me, _open, _submit));
        else if (alpha.Report != null) AddChild(OperationsApp.Text(alpha.Report, "a3e9c4", 16));
        AddChild(OperationsApp.Text("AUFTRÄGE  /  AUFKLÄREN → EINDRINGEN → SICHERN → VERSCHWINDEN → ABGEBEN", "3ddc7a", 11));
        var contracts = new VBoxContainer();
        contracts.AddThemeConstantOverride("separation", 4);
        AddChild(contracts);
        foreach (var contract in alpha.Contracts)
        {
            // Picks the newest offer mail for this contract: highest Tick first, with ties broken
            // by Id in descending ordinal order. For two offers at tick 12 with Ids "a" and "b",
            // "b" wins.
            var mail = messages.Where(m => m.Kind == "offer" && m.ContractId == contract.Id).OrderByDescending(m => m.Tick)
                .ThenByDescending(m => m.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            // Locked while the player's finished jobs are below the requirement; for example, 0
            // done against 1 required is locked.
            var locked = me.JobsDone < contract.RequiredJobs;
            // Precedence is locked first, then crew, then the mail status. No mail or an unknown
            // status falls back to "PERSÖNLICH".
            var indicator = locked ? "NACH DEM ERSTEN ABSCHLUSS" :
                contract.Crew ? "CREW / 2–4 SPIELER" : mail?.Status switch
                {
                    "accepted" => "ANGENOMMEN",
                    "open" => "ANGEBOT IM POSTFACH",
                    "declined" => "ABGELEHNT",
                    "paid" => "BEZAHLT",
                    _ => "PERSÖNLICH",
                };
            var row = new PanelContainer();
            row.AddThemeStyleboxOverride("panel", UiChrome.PanelBox(accessibility));
            var line = new HBoxContainer();
            line.AddThemeConstantOverride("separation", 12);
            // Encrypted contracts get the archive file sprite; all others get the fragment sprite.
            line.AddChild(new LootSpriteTile(ArtCatalog.LootSprite("file", contract.Encrypted ? "archiv.bin" : "fragment_1.bin"), 40) { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
            var texts = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            texts.AddThemeConstantOverride("separation", 1);
            texts.AddChild(Hz($"{contract.Title}   ·   {indicator}", locked ? "8aa0b3" : "e8eef4", 13));
            var brief = Hz(contract.Brief, "8aa0b3", 11);
            brief.TooltipText = contract.Brief;
            texts.AddChild(brief);
            // Crew contracts state the reward per player.
            texts.AddChild(Hz($"Beleg {contract.SizeMb} MB{(contract.Encrypted ? ", verschlüsselt" : "")}  ·  Sicherheitsstufe {contract.Security}  ·  {contract.Reward} CR{(contract.Crew ? " je Spieler" : "")}", "e6a23c", 11));
            line.AddChild(texts);
            // Follows the same precedence as the indicator. Crew contracts and accepted personal
            // offers both send "op start". Open offers send "op accept". Declined, paid or missing
            // offers only open the Mail app.
            var action = locked ? OperationsApp.Button("Gesperrt", () => { }) :
                contract.Crew ? OperationsApp.Button("Crew-Lobby öffnen", () => _submit($"op start {contract.Id}")) :
                mail?.Status == "accepted" ? OperationsApp.Button("Einsatz starten", () => _submit($"op start {contract.Id}")) :
                mail?.Status == "open" ? OperationsApp.Button("Annehmen", () => _submit($"op accept {contract.Id}")) :
                OperationsApp.Button("Im Postfach", () => _open("Mail"));
            // Locked rows also get a do-nothing handler, so the disabled button sends nothing.
            action.Disabled = locked;
            action.TooltipText = locked ? "Schließe zuerst Das erste Signal ab." : contract.Brief;
            line.AddChild(action);
            row.AddChild(line);
            contracts.AddChild(row);
        }
        var crewRow = new HFlowContainer();
        crewRow.AddThemeConstantOverride("h_separation", 10);
        crewRow.AddChild(OperationsApp.Button("Crew gründen / beitreten", () => _open("Crew")));
        // Adds one panel per join card from CrewFx.JoinCards; its button submits the card's own
        // command.
        foreach (var card in CrewFx.JoinCards(alpha))
        {
            var panel = OperationsApp.Box($"{"PLATZ"} {card.SeatsLeft}/{card.SeatCap}  ·  {CrewFx.RoleTitle(card.Role).ToUpperInvariant()}", out var texts);
            panel.CustomMinimumSize = new Vector2(250, 0);
            // When a join offer exists, its title is repeated on every card.
            if (alpha.JoinOffer != null) texts.AddChild(OperationsApp.Text(alpha.JoinOffer.Title, "e8eef4", 16));
            texts.AddChild(OperationsApp.Text("BUDGET  /  " + card.Budget, "e6a23c", 12));
            texts.AddChild(OperationsApp.Text(card.Condition, "8aa0b3", 12));
            if (!card.PflichtFragment) texts.AddChild(OperationsApp.Text("KEIN PFLICHTFRAGMENT  ·  GLEICHES TRACE-RISIKO", "a3e9c4", 11));
            var button = OperationsApp.Button(card.Label, () => _submit(card.Command));
            button.TooltipText = card.Condition;
            texts.AddChild(button);
            crewRow.AddChild(panel);
        }
        AddChild(crewRow);
    }

    /// <summary>
    /// Builds the operation view. The player must be listed in op.Members, because First throws
    /// InvalidOperationException otherwise.
    /// </summary>
    private void BuildCrew(GameStateDto state, PlayerViewDto me, AlphaOperationDto op, bool hasAccess)
    {
        AddChild(OperationsApp.Text(op.Brief, "8aa0b3", 13));
        var self = op.Members.First(m => m.Id == me.Id);
        // May be null when the target IP is not among the known nodes. The encryption check
        // further down then treats every fragment as unencrypted.
        var node = state.Nodes.FirstOrDefault(n => n.Ip == op.TargetIp);
        var share = CrewFx.Share(self, op);
        if (op.Phase == "Lobby")
        {
            AddChild(OperationsApp.Text("BEREITSCHAFT / Die Crew tritt im Einsatz-Fenster bei. Mindestens zwei Zusagen sind erforderlich.", "e6a23c", 13));
            if (op.LateSupportSlots > 0)
            {
                var portrait = new HBoxContainer();
                portrait.AddThemeConstantOverride("separation", 8);
                portrait.AddChild(new PortraitSprite(ArtCatalog.PortraitRole.Crew, 64));
                portrait.AddChild(OperationsApp.Text($"Reservierte Support-Plätze nach dem Start: {op.LateSupportSlots}. Nachrücken nur als Support, ohne Pflichtfragment.", "3ddc7a", 12));
                AddChild(portrait);
            }
            var launch = OperationsApp.Button("Crew-Einsatz starten", () => _submit("op launch"));
            // Only the lobby owner can launch, and only with at least two members; an owner alone
            // in the lobby sees the button disabled.
            launch.Disabled = op.OwnerId != me.Id || op.Members.Count < 2;
            AddChild(launch);
            var reserveRow = new HFlowContainer();
            reserveRow.AddThemeConstantOverride("h_separation", 8);
            foreach (var reserve in AlphaSupportUi.ReserveActions(op, me.Id))
            {
                var reserveButton = OperationsApp.Button(reserve.Label, () => _submit(reserve.Command));
                reserveButton.TooltipText = reserve.Hint ?? "";
                reserveRow.AddChild(reserveButton);
            }
            // The reserve row is added only when it received at least one button.
            if (reserveRow.GetChildCount() > 0) AddChild(reserveRow);
        }
        AddChild(OperationsApp.Text(AlphaSupportUi.RoleBrief(self, hasAccess), self.Role == "support" ? "e6a23c" : "8aa0b3", 13));
        // The contribution line is dimmed when its text contains "Kein".
        AddChild(OperationsApp.Text("EIGENER BEITRAG  /  " + share.Own, share.Own.Contains("Kein") ? "8aa0b3" : "a3e9c4", 12));
        AddChild(OperationsApp.Text("GEMEINSAMES ZIEL  /  " + share.Shared, "3ddc7a", 12));
        if (share.SupportNoDownload) AddChild(OperationsApp.Text("KEIN PFLICHTFRAGMENT  ·  GLEICHES TRACE-RISIKO", "a3e9c4", 12));
        foreach (var member in op.Members)
        {
            var presence = CrewFx.Presence(true, member.Disconnected);
            // Members who contributed or downloaded are shown in green; all others use their
            // presence colour.
            AddChild(OperationsApp.Text(AlphaSupportUi.MemberLine(member, member.Id == me.Id), member.Contributed || member.Downloaded ? "a3e9c4" : CrewFx.PresenceColor(presence), 12));
            if (member.Covering)
                AddChild(OperationsApp.Text(CrewFx.CoverOf(member, OperationFx.TraceOf(me)).Caption, "e6a23c", 11));
            else if (member.Disconnected) AddChild(OperationsApp.Text("WIEDERVERBINDEN  /  Platz bleibt während der Frist. Danach wird Arbeit übernehmbar.", "e6a23c", 11));
        }
        // Any running Download or Decrypt disables the fragment buttons and is also passed on to
        // SupportTasks.
        var inNodeProcess = me.Processes.Any(p => p.Kind is "Download" or "Decrypt");
        foreach (var fragment in op.OpenFragments ?? Array.Empty<AlphaFragmentDto>())
        {
            var line = new HBoxContainer();
            line.AddThemeConstantOverride("separation", 8);
            line.AddChild(OperationsApp.Text(CrewFx.FragmentCaption(fragment), fragment.Secured ? "a3e9c4" : "e6a23c", 12));
            // Action buttons appear only for unsecured fragments, and only after the lobby phase.
            if (!fragment.Secured && op.Phase != "Lobby")
            {
                // The fragment counts as encrypted only when the target node lists a file with
                // that name flagged as encrypted. It is then cracked first; otherwise it is
                // downloaded directly.
                var encrypted = node?.Files.Any(f => f.Name == fragment.File && f.Encrypted) == true;
                var fragmentButton = OperationsApp.Button(encrypted ? $"Entschlüsseln / {fragment.File}" : $"Übernehmen / {fragment.File}", () => _submit(encrypted ? $"crack {fragment.File}" : $"download {fragment.File}"));
                // Requires a connection to the target IP and no running Download or Decrypt.
                fragmentButton.Disabled = me.ConnectedTo != op.TargetIp || inNodeProcess;
                fragmentButton.TooltipText = "Mit dem Ziel verbunden: verschlüsselte Fragmente zuerst entschlüsseln, dann sichern.";
                line.AddChild(fragmentButton);
            }
            AddChild(line);
        }
        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 8);
        // The row is added before it is filled, so in the lobby it holds only the leave button.
        AddChild(row);
        if (op.Phase != "Lobby")
        {
            row.AddChild(OperationsApp.Button("Relay zur Route", () => _submit($"route add {op.RelayIp}")));
            if (op.OwnRelayIp is { } ownRelay)
            {
                var ownRelayButton = OperationsApp.Button("Eigenes Relay zur Route", () => _submit($"route add {ownRelay}"));
                ownRelayButton.TooltipText = "Dein Rack als unauffälliger Hop: bremst die Rückverfolgung und verlängert die Kette. Vor dem Zugriff setzen.";
                row.AddChild(ownRelayButton);
            }
            if (op.CrewRelayIp is { } crewRelay)
            {
                var crewRelayButton = OperationsApp.Button("Crew-Relay zur Route", () => _submit($"route add {crewRelay}"));
                crewRelayButton.TooltipText = "Gemeinsames Crew-Rack: gleicher Hop für alle Mitglieder dieses Einsatzes.";
                row.AddChild(crewRelayButton);
            }
            foreach (var handoff in AlphaSupportUi.HandoffActions(op, me.Id, hasAccess))
            {
                var handoffButton = OperationsApp.Button(handoff.Label, () => _submit(handoff.Command));
                handoffButton.TooltipText = handoff.Hint ?? "";
                row.AddChild(handoffButton);
            }
            foreach (var task in AlphaSupportUi.SupportTasks(op, me, node, inNodeProcess))
            {
                var supportButton = OperationsApp.Button(task.Label, () => _submit(task.Command));
                supportButton.Disabled = task.Disabled;
                supportButton.TooltipText = task.Hint ?? "";
                row.AddChild(supportButton);
            }
        }
        // In the lobby the owner dissolves it and other members leave; after the start the label
        // is "Aussteigen". Every case submits "op abort".
        var leave = OperationsApp.Button(op.Phase == "Lobby" ? (op.OwnerId == me.Id ? "Lobby auflösen" : "Lobby verlassen") : "Aussteigen", () => _submit("op abort"));
        leave.TooltipText = op.Phase == "Lobby" ? "Vor dem Start kostenlos." : "Kostet bis zu 100 CR; die Ausrüstung bleibt. Dein Fragment bleibt am Ziel und kann von der Crew übernommen werden. Der letzte Teilnehmer beendet den Einsatz.";
        row.AddChild(leave);
    }

    /// <summary>
    /// Shared helper, also reachable within the assembly, that creates a text label stretched to
    /// fill the horizontal space.
    /// </summary>
    internal static Label Hz(string value, string color, int size)
    {
        var label = OperationsApp.Text(value, color, size, false, true);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return label;
    }
}
