/*
 * Builds and updates a Godot panel for a two-sided rival match. The constructor stacks labels,
 * button rows and boxes inside a vertical scroll area and wires each button to send a text command
 * through the submit callback or to open another app by name. Refresh takes a game state snapshot
 * and sets every button's Disabled flag from the match phase, the viewer's participation and the
 * side data. It also picks a hop IP and an NPC IP from the node list and rewrites the labels. The
 * result, side, effect and host boxes are rebuilt only when a key built from the match data
 * changes. The host action buttons read the IPs stored by the last Refresh, so they send nothing
 * until a matching node has been found.
 */
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

public partial class PvpApp : Control {
	/// <summary>
	/// These labels are rewritten on every Refresh, whether or not the match key changed.
	/// </summary>
	private readonly Label _phase, _objective, _result, _rules, _banner, _card, _next;
	/// <summary>
	/// These containers are cleared and refilled only when the match key changes.
	/// </summary>
	private readonly VBoxContainer _teams, _effects, _hosts, _resultBox;
	/// <summary>
	/// Refresh sets the Disabled flag of each of these buttons on every call.
	/// </summary>
	private readonly Button _create, _joinAlpha, _joinBeta, _help, _acceptAlpha, _acceptBeta, _budget, _loadout, _ready, _quarantine, _deliver, _abort,
		_installRelay, _installCompute, _probe, _veil, _watch, _fallback, _seize, _scrap;
	private readonly ConflictHeader _header;
	private readonly System.Action<string> _submit;
	/// <summary>
	/// Holds the key from the last rebuild. With no match the computed key begins with "none", so
	/// the first Refresh after construction always rebuilds the boxes.
	/// </summary>
	private string _key = "";
	/// <summary>
	/// Refresh sets these, and an empty string means no eligible node was found. The button
	/// handlers check for empty before sending, so a click never sends a command without a target.
	/// </summary>
	private string _hopIp = "", _npcIp = "";

	/// <summary>
	/// The order of the AddChild calls below is the top-to-bottom order on screen. submit receives
	/// command strings, and openApp receives an app name.
	/// </summary>
	public PvpApp(System.Action<string> submit, System.Action<string> openApp) {
		_submit = submit;
		// Horizontal scrolling is disabled, so the panel scrolls only vertically.
		var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(scroll);
		var root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		root.AddThemeConstantOverride("separation", 12);
		scroll.AddChild(root);
		_header = new ConflictHeader();
		root.AddChild(_header);
		root.AddChild(OperationsApp.Text("MERIDIAN / RIVAL OPERATIONS", "eac782", 12));
		root.AddChild(OperationsApp.Text("Zwei Seiten. Eine frische Karte. Ein Datenziel.", "edf4f6", 26));
		root.AddChild(OperationsApp.Text("Isoliertes Ranglisten-Match: gleiches Budget, gleicher Tool-Pool. Hilfe je Seite, höchstens vier. Zwei NPC-Hosts mit reservierter Grundlast.", "d8b277", 13));
		_banner = OperationsApp.Text("ÖFFENTLICH / SICHER", "a3e9c4", 16);
		root.AddChild(_banner);
		_card = OperationsApp.Text("", "e8eef4", 13);
		root.AddChild(_card);
		_next = OperationsApp.Text("Getrennt oder Fenster zu ändert die Exposition nicht. Sie endet nur, wenn der Server sie beendet.", "8aa0b3", 12);
		root.AddChild(_next);
		_resultBox = new VBoxContainer();
		root.AddChild(_resultBox);
		_phase = OperationsApp.Text("LOBBY / Kein Match", "62d9df", 16);
		root.AddChild(_phase);
		_objective = OperationsApp.Text("", "a4b6c7", 13);
		root.AddChild(_objective);
		var controls = new HFlowContainer();
		// These buttons send fixed commands. Whether they can be clicked is decided by Refresh,
		// not here.
		_create = OperationsApp.Button("Match eröffnen", () => submit("rival create")); controls.AddChild(_create);
		_joinAlpha = OperationsApp.Button("Seite Alpha", () => submit("rival join alpha")); controls.AddChild(_joinAlpha);
		_joinBeta = OperationsApp.Button("Seite Beta", () => submit("rival join beta")); controls.AddChild(_joinBeta);
		_help = OperationsApp.Button("Hilfe rufen", () => submit("rival help")); controls.AddChild(_help);
		_acceptAlpha = OperationsApp.Button("Hilfe Alpha annehmen", () => submit("rival accept alpha")); controls.AddChild(_acceptAlpha);
		_acceptBeta = OperationsApp.Button("Hilfe Beta annehmen", () => submit("rival accept beta")); controls.AddChild(_acceptBeta);
		root.AddChild(controls);
		var confirm = new HFlowContainer();
		_budget = OperationsApp.Button("Budget bestätigen", () => submit("rival confirm budget")); confirm.AddChild(_budget);
		_loadout = OperationsApp.Button("Loadout bestätigen", () => submit("rival confirm loadout")); confirm.AddChild(_loadout);
		_ready = OperationsApp.Button("Teilnahme bestätigen", () => submit("rival confirm ready")); confirm.AddChild(_ready);
		root.AddChild(confirm);
		root.AddChild(OperationsApp.Box("SEITEN", out _teams));
		root.AddChild(OperationsApp.Box("SICHTBARE GEGENMITTEL", out _effects));
		root.AddChild(OperationsApp.Box("NPC-HOSTS", out _hosts));
		var navigation = new HFlowContainer();
		navigation.AddChild(OperationsApp.Button("Zur Netzkarte", () => openApp("Netzkarte")));
		navigation.AddChild(OperationsApp.Button("Zum Einsatz", () => openApp("Einsatz")));
		// The lambda reads _hopIp when the button is clicked, not when it is built, so it uses the
		// latest value set by Refresh.
		_quarantine = OperationsApp.Button("Quarantäne vom Zugangsweg", () => { if (!string.IsNullOrEmpty(_hopIp)) _submit("rival quarantine " + _hopIp); });
		navigation.AddChild(_quarantine);
		// The host buttons below all target _npcIp. Seize and scrap always name the relay implant.
		_installRelay = OperationsApp.Button("Relay einrichten", () => { if (_npcIp.Length > 0) _submit("rival install " + _npcIp + " relay"); });
		navigation.AddChild(_installRelay);
		_installCompute = OperationsApp.Button("Rechnen einrichten", () => { if (_npcIp.Length > 0) _submit("rival install " + _npcIp + " compute"); });
		navigation.AddChild(_installCompute);
		_probe = OperationsApp.Button("Host untersuchen", () => { if (_npcIp.Length > 0) _submit("rival probe " + _npcIp); });
		navigation.AddChild(_probe);
		_veil = OperationsApp.Button("Tarnen", () => { if (_npcIp.Length > 0) _submit("rival veil " + _npcIp); });
		navigation.AddChild(_veil);
		_watch = OperationsApp.Button("Sensor", () => { if (_npcIp.Length > 0) _submit("rival watch " + _npcIp); });
		navigation.AddChild(_watch);
		_fallback = OperationsApp.Button("Fallback", () => { if (_npcIp.Length > 0) _submit("rival fallback " + _npcIp); });
		navigation.AddChild(_fallback);
		_seize = OperationsApp.Button("Dienst übernehmen", () => { if (_npcIp.Length > 0) _submit("rival seize " + _npcIp + " relay"); });
		navigation.AddChild(_seize);
		_scrap = OperationsApp.Button("Implantat entfernen", () => { if (_npcIp.Length > 0) _submit("rival scrap " + _npcIp + " relay"); });
		navigation.AddChild(_scrap);
		_deliver = OperationsApp.Button("Exfiltration bestätigen", () => submit("rival deliver")); navigation.AddChild(_deliver);
		_abort = OperationsApp.Button("Lobby verlassen", () => submit("rival abort")); navigation.AddChild(_abort);
		root.AddChild(navigation);
		_result = OperationsApp.Text("", "eac782", 18);
		root.AddChild(_result);
		_rules = OperationsApp.Text("SO GEWINNST DU", "62d9df", 12);
		root.AddChild(_rules);
		root.AddChild(OperationsApp.Text("Beide Seiten bestätigen Budget, Loadout und Teilnahme. Hilferuf öffnet einen freien Platz, Annahme bindet die Seite; höchstens vier, kein Wechsel. Ein Helfer geht gültige Wege und sieht nur Seitenwissen. Isolieren oder Quarantäne braucht einen Zugangsweg — Quarantäne sperrt den Transfer, ohne das Angreiferziel zu kopieren. Zwei neutrale NPC-Hosts tragen reservierte Grundlast; Relay- und Rechenimplantate sind akteurbezogen und verdeckt, bis sie untersucht werden. Sensor warnt, Tarnung dämpft Spuren, Fallback öffnet einen Ausweichweg. Timeout ohne Quarantäne ist Unentschieden; gehaltene Quarantäne wertet für die sperrende Seite. Alte gleichnamige Dateien zählen nicht.", "b2c8d5", 13));
	}

	/// <summary>
	/// Call this with each new state. Button states and labels update every time, and the boxes
	/// below the early return update only on a key change.
	/// </summary>
	public void Refresh(GameStateDto state) {
		var me = PlayerLocator.Me(state);
		_header.Show(state);
		var match = state.Rival;
		// This is false both for spectators and when no match exists.
		bool participant = match is { Spectator: false };
		// The phase sets overlap. For example, "Confirm" makes both lobby and confirm true, so
		// joining, confirming and accepting help can all be available at once.
		bool lobby = match?.Phase is "Lobby" or "Confirm";
		bool confirm = match?.Phase is "Confirm" or "Prepare" or "Active";
		bool active = match?.Phase == "Active";
		// This is the viewer's own side. It is null when match.Side matches no listed side.
		var side = match?.Sides.FirstOrDefault(s => s.Id == match.Side);
		int openAlpha = match?.Sides.FirstOrDefault(s => s.Id == "alpha")?.OpenSlots ?? 0;
		int openBeta = match?.Sides.FirstOrDefault(s => s.Id == "beta")?.OpenSlots ?? 0;
		// "or" binds inside the pattern and && applies to the whole test. The node must be in the
		// Operation layer, have role service or maintenance, have access and have a non-empty IP.
		// The first such node wins.
		_hopIp = state.Nodes.FirstOrDefault(n => n.Layer == "Operation" && n.Role is "service" or "maintenance" && n.Access && n.Ip.Length > 0)?.Ip ?? "";
		_npcIp = state.Nodes.FirstOrDefault(n => n.Layer == "Operation" && n.Role is "logistics" or "grid" && n.Access && n.Ip.Length > 0)?.Ip ?? "";
		// Creating a match is allowed when there is no match or the current one is in Closed or
		// Resolve.
		_create.Disabled = match is { Phase: not ("Closed" or "Resolve") };
		_joinAlpha.Disabled = !lobby || participant;
		_joinBeta.Disabled = !lobby || participant;
		// Members and open slots together are capped at 4. For example, 3 members plus 1 open slot
		// makes 4, which blocks another help call.
		_help.Disabled = !participant || !confirm || side is null || side.Members + side.OpenSlots >= 4;
		// Only non-participants may accept help, and only for a side that has open slots.
		_acceptAlpha.Disabled = participant || !confirm || openAlpha <= 0;
		_acceptBeta.Disabled = participant || !confirm || openBeta <= 0;
		// The ! is safe here because the || chain only reaches match when lobby is true, and lobby
		// is true only if match is non-null.
		_budget.Disabled = !lobby || !participant || match!.OwnBudget;
		_loadout.Disabled = !lobby || !participant || match!.OwnLoadout;
		_ready.Disabled = !lobby || !participant || match!.OwnReady;
		_quarantine.Disabled = !active || !participant || string.IsNullOrEmpty(_hopIp);
		bool hostReady = active && participant && _npcIp.Length > 0;
		_installRelay.Disabled = !hostReady;
		_installCompute.Disabled = !hostReady;
		_probe.Disabled = !hostReady;
		_veil.Disabled = !hostReady;
		_watch.Disabled = !hostReady;
		_fallback.Disabled = !hostReady;
		_seize.Disabled = !hostReady;
		_scrap.Disabled = !hostReady;
		// Delivery is blocked while the viewer's player is connected to something. If
		// PlayerLocator finds no player, this condition does not block.
		_deliver.Disabled = !active || !participant || me?.ConnectedTo is not null;
		// Leaving is blocked with no match and during Active, Prepare and Resolve.
		_abort.Disabled = match is null or { Phase: "Active" or "Prepare" or "Resolve" };
		var arena = ConflictFx.Arena(state);
		var participation = ConflictFx.Participation(state);
		_banner.Text = arena.Label + "  ·  " + arena.Detail;
		_banner.AddThemeColorOverride("font_color", new Color(arena.Color));
		_card.Text = participation is null
			? "Kein Teilnahmefenster. Öffentliche Ebene bleibt sicher, bis beide Seiten bestätigen."
			: $"{participation.Window}\n{participation.Exposed}\n{participation.Budget}\n{participation.LossCap}";
		// When participation is null, the null Next value concatenates as empty, leaving only the
		// separator and the fixed sentence.
		_next.Text = participation?.Next + "  ·  Getrennt oder Fenster zu ändert die Exposition nicht. Sie endet nur, wenn der Server sie beendet.";
		// The match id is shortened to at most 8 characters. For example, "a1b2c3d4e5" becomes
		// "a1b2c3d4", and a 5-character id stays whole.
		_phase.Text = match is null
			? "LOBBY / Kein Match"
			: ConflictFx.PhaseWord(match.Phase).ToUpperInvariant() + " / " + match.Id[..System.Math.Min(8, match.Id.Length)] + " · " + match.SecondsLeft + "s";
		// Participants see their confirmations until an entry IP exists, and after that the entry
		// IP and their role. The no-match and spectator texts come next.
		_objective.Text = match is { Spectator: false }
			? (string.IsNullOrEmpty(match.EntryIp)
				? $"Seite {match.Side}. Bestätigungen: Budget {(match.OwnBudget ? "ja" : "nein")}, Loadout {(match.OwnLoadout ? "ja" : "nein")}, Ready {(match.OwnReady ? "ja" : "nein")}."
				: $"EINSTIEG {match.EntryIp} · Seite {match.Side}{(match.OwnRole == "support" ? " / Verstärkung" : "")} · Ziel hinter Service-PC oder Wartungsrelay.")
			: match is null ? "Zwei Seiten, gleiches Budget 0 CR, gleicher Tool-Pool. Hilfe nach Hilferuf, höchstens vier je Seite."
			: "Zuschauer: Phase, Timer, Plätze und sichtbare Gegenmittel — keine internen Endpunkte.";
		// Outside Resolve this shows the match report, or nothing when there is no match.
		_result.Text = match?.Phase == "Resolve" ? (match.Outcome == "win" ? "EXFILTRIERT / " + match.Winner + " gewinnt" : match.Outcome == "held" ? "GEHALTEN / " + match.Winner + " sperrt das Datenziel" : "UNENTSCHIEDEN / Timeout") : match?.Report ?? "";
		// A change in any of these values forces a rebuild. Null parts concatenate as empty.
		// Effect countdowns are part of the key, so active effects trigger a rebuild whenever
		// their seconds change, but match.SecondsLeft is not part of the key.
		string key = string.Concat(new[] {
			match?.Id ?? "none", match?.Phase, match?.Outcome, match?.EntryIp, match?.OwnReady.ToString(), _hopIp, _npcIp,
			string.Join("|", match?.Sides.Select(s => $"{s.Id}:{s.Members}:{s.OpenSlots}:{s.Ready}") ?? []),
			string.Join("|", match?.Effects.Select(e => e.Path + e.Kind + e.SecondsLeft) ?? []),
			string.Join("|", match?.Hosts?.Select(h => h.Role + h.Ip + h.CpuUsed + string.Join(",", h.Implants.Select(i => i.Kind + i.Mine + i.Load))) ?? []),
			string.Join("|", match?.Alerts ?? []) });
		// The early return skips only the box rebuilds. All work above it has already run.
		if (_key == key) return; _key = key;
		OperationsApp.Clear(_resultBox);
		var verdict = ConflictFx.Outcome(state);
		// The verdict card appears only when ConflictFx.Outcome returns one.
		if (verdict is not null) _resultBox.AddChild(ConflictBoards.Result(verdict));
		OperationsApp.Clear(_teams);
		// Each side gets a summary line and an alias line, and the own side is marked.
		foreach (var item in match?.Sides ?? []) {
			string own = item.Id == match?.Side ? "  /  DEINE SEITE" : "";
			_teams.AddChild(OperationsApp.Text($"{item.Name}  /  {item.Members} OPERATORS  /  {item.OpenSlots} HILFE  /  {item.Helpers} VERSTÄRKUNG  /  Budget {(item.Budget ? "ok" : "offen")} · Loadout {(item.Loadout ? "ok" : "offen")} · Ready {(item.Ready ? "ok" : "offen")}{own}", "dce8ed", 15));
			_teams.AddChild(OperationsApp.Text(item.Aliases.Count == 0 ? "Noch niemand gemeldet." : string.Join(", ", item.Aliases), "8197a9", 12));
			// During an active match, a participant sees a hint under each opposing side but no
			// action buttons.
			if (active && participant && item.Id != match?.Side) {
				var actions = new HBoxContainer();
				actions.AddChild(OperationsApp.Text("Gegnerweg: isolate / restore / quarantine nur mit Zugangsweg auf der Netzkarte.", "8197a9", 12));
				_teams.AddChild(actions);
			}
		}
		// The placeholder appears only if the side loop added nothing.
		if (_teams.GetChildCount() == 0) _teams.AddChild(OperationsApp.Text("Noch keine Seiten gemeldet.", "8197a9", 13));
		OperationsApp.Clear(_effects);
		// Each active effect is listed with its path, kind and remaining seconds.
		foreach (var effect in match?.Effects ?? []) _effects.AddChild(OperationsApp.Text($"{effect.Path}  /  {effect.Kind}  /  {effect.SecondsLeft}s", "d8b277", 14));
		if (_effects.GetChildCount() == 0) _effects.AddChild(OperationsApp.Text("Keine Isolierung oder Quarantäne aktiv.", "8197a9", 13));
		OperationsApp.Clear(_hosts);
		// Alerts are listed above the host cards.
		foreach (var alert in match?.Alerts ?? []) _hosts.AddChild(OperationsApp.Text(alert, "eac782", 13));
		foreach (var host in ConflictFx.RivalHosts(state)) _hosts.AddChild(ConflictBoards.Host(host));
		// This test counts match.Hosts, not the cards from ConflictFx.RivalHosts, so the
		// placeholder and host cards can appear together.
		if ((match?.Hosts?.Count ?? 0) == 0) _hosts.AddChild(OperationsApp.Text("NPC-Hosts erscheinen nach dem Matchstart. Verdeckte fremde Implantate fehlen in dieser Sicht, bis sie untersucht sind.", "8197a9", 13));
	}
}
