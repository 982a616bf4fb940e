/*
 * Builds a scrolling Godot pane for the Revier territory mode. Its buttons send text commands such
 * as "revier open harbor" through the submit callback, and Refresh repaints the pane from a
 * GameStateDto. The constructor creates every label, button and container once. Refresh sets
 * button states and label text on every call, but rebuilds the result, territory, host and quota
 * lists only when a change key differs from the previous one. Refresh also picks the focus
 * territory id and the NPC host IP that the participant and host buttons read when clicked, so
 * those buttons act on the state from the latest Refresh.
 */
using System;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>Revier hazard pane. Joining, closed windows and exposure are separate.</summary>
public partial class RevierApp : Control
{
    /// <summary>
    /// Labels whose text Refresh rewrites on every call, even when the change key is unchanged.
    /// </summary>
    private readonly Label _phase, _focus, _result, _banner, _card, _next;
    /// <summary>
    /// Containers that Refresh clears and refills only when the change key differs from _key.
    /// </summary>
    private readonly VBoxContainer _cards, _hosts, _caps, _resultBox;
    private readonly Button _openHarbor, _openGrid, _raidHarbor, _raidGrid, _expose, _conceal, _retreat, _close;
    private readonly Button _installRelay, _installCompute, _probe, _veil, _watch, _fallback, _harden, _quiet, _seize, _scrap;
    private readonly ConflictHeader _header;
    /// <summary>
    /// Same delegate as the constructor's submit argument; the click handlers use one or the other
    /// interchangeably.
    /// </summary>
    private readonly System.Action<string> _submit;
    /// <summary>
    /// _key holds the change key from the previous Refresh. _npcIp and _focusId stay empty until
    /// Refresh sets them, and while they are empty the handlers that depend on them send nothing.
    /// </summary>
    private string _key = "", _npcIp = "", _focusId = "";

    /// <summary>
    /// openApp is only called with the app name "Netzkarte", from the map button.
    /// </summary>
    public RevierApp(System.Action<string> submit, System.Action<string> openApp)
    {
        _submit = submit;
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); AddChild(scroll);
        var root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 12); scroll.AddChild(root);

        _header = new ConflictHeader(); root.AddChild(_header);
        root.AddChild(OperationsApp.Text("MERIDIAN / NETZREVIERE", "eac782", 12, true));
        root.AddChild(OperationsApp.Text("Begrenzte Kartengebiete. Ausdrückliche Teilnahme.", "edf4f6", 26, true));
        root.AddChild(OperationsApp.Text("Persistente NPC-Hosts, Angriffsfenster, Schutzzeit, Leistungsbänder. Keine dauerhaft angreifbare Privatwelt.", "d8b277", 13, true));
        _banner = OperationsApp.Text("ÖFFENTLICH / SICHER", "a3e9c4", 16, true); root.AddChild(_banner);
        _card = OperationsApp.Text("", "e8eef4", 13, true); root.AddChild(_card);
        _next = OperationsApp.Text("Getrennt oder Fenster zu ändert die Exposition nicht. Sie endet nur, wenn der Server sie beendet.", "8aa0b3", 12, true); root.AddChild(_next);
        _resultBox = new VBoxContainer(); root.AddChild(_resultBox);
        _phase = OperationsApp.Text("RUHE / Kein Fenster", "62d9df", 16, true); root.AddChild(_phase);
        _focus = OperationsApp.Text("", "a4b6c7", 13, true); root.AddChild(_focus);

        var controls = new HFlowContainer();
        _openHarbor = OperationsApp.Button("Hafen öffnen", () => submit("revier open harbor")); controls.AddChild(_openHarbor);
        _openGrid = OperationsApp.Button("Leitung öffnen", () => submit("revier open gridlane")); controls.AddChild(_openGrid);
        _raidHarbor = OperationsApp.Button("Hafen angreifen", () => submit("revier raid harbor")); controls.AddChild(_raidHarbor);
        _raidGrid = OperationsApp.Button("Leitung angreifen", () => submit("revier raid gridlane")); controls.AddChild(_raidGrid);
        root.AddChild(controls);

        var participant = new HFlowContainer();
        // The focus id is read when the button is clicked, not when the handler is created, so it
        // always names the territory chosen by the most recent Refresh.
        _expose = OperationsApp.Button("Rack exponieren", () => { if (_focusId.Length > 0) _submit($"revier expose {_focusId} rack"); }); participant.AddChild(_expose);
        _conceal = OperationsApp.Button("Exposition zurück", () => { if (_focusId.Length > 0) _submit($"revier conceal {_focusId} rack"); }); participant.AddChild(_conceal);
        _retreat = OperationsApp.Button("Rückzug", () => submit("revier retreat")); participant.AddChild(_retreat);
        _close = OperationsApp.Button("Fenster schließen", () => { if (_focusId.Length > 0) _submit($"revier close {_focusId}"); }); participant.AddChild(_close);
        root.AddChild(participant);
        root.AddChild(OperationsApp.Box("REVIERE", out _cards));
        root.AddChild(OperationsApp.Box("HOSTS / IMPLANTATE", out _hosts));

        var hostActions = new HFlowContainer();
        hostActions.AddChild(OperationsApp.Button("Zur Netzkarte", () => openApp("Netzkarte")));
        // Every host action targets the single _npcIp picked in Refresh. Install passes the kind
        // clicked, while seize and scrap always pass the relay kind.
        _installRelay = OperationsApp.Button("Relay einrichten", () => { if (_npcIp.Length > 0) _submit($"revier install {_npcIp} relay"); }); hostActions.AddChild(_installRelay);
        _installCompute = OperationsApp.Button("Rechnen einrichten", () => { if (_npcIp.Length > 0) _submit($"revier install {_npcIp} compute"); }); hostActions.AddChild(_installCompute);
        _probe = OperationsApp.Button("Host untersuchen", () => { if (_npcIp.Length > 0) _submit($"revier probe {_npcIp}"); }); hostActions.AddChild(_probe);
        _veil = OperationsApp.Button("Tarnen", () => { if (_npcIp.Length > 0) _submit($"revier veil {_npcIp}"); }); hostActions.AddChild(_veil);
        _watch = OperationsApp.Button("Sensor", () => { if (_npcIp.Length > 0) _submit($"revier watch {_npcIp}"); }); hostActions.AddChild(_watch);
        _fallback = OperationsApp.Button("Fallback", () => { if (_npcIp.Length > 0) _submit($"revier fallback {_npcIp}"); }); hostActions.AddChild(_fallback);
        _harden = OperationsApp.Button("Härten", () => { if (_npcIp.Length > 0) _submit($"revier harden {_npcIp}"); }); hostActions.AddChild(_harden);
        _quiet = OperationsApp.Button("Langtarn", () => { if (_npcIp.Length > 0) _submit($"revier quiet {_npcIp}"); }); hostActions.AddChild(_quiet);
        _seize = OperationsApp.Button("Dienst übernehmen", () => { if (_npcIp.Length > 0) _submit($"revier seize {_npcIp} relay"); }); hostActions.AddChild(_seize);
        _scrap = OperationsApp.Button("Implantat entfernen", () => { if (_npcIp.Length > 0) _submit($"revier scrap {_npcIp} relay"); }); hostActions.AddChild(_scrap);
        root.AddChild(hostActions);
        root.AddChild(OperationsApp.Box("KONTINGENTE", out _caps));
        _result = OperationsApp.Text("", "eac782", 16, true); root.AddChild(_result);
        root.AddChild(OperationsApp.Text("Ein Revier braucht Fenster, Rückzug und Wiederherstellung. Verlust einer Installation löscht keine Kauf-Assets. Sichere Shops und Seiten hängen nicht an Implantaten.", "b2c8d5", 13, true));
    }

    public void Refresh(GameStateDto state)
    {
        var r = state.Revier;
        // The server's focus is preferred. Otherwise the first territory's id is used, and the
        // same fallback is repeated for _focusId.
        _header.Show(state, r?.Focus ?? r?.Territories.FirstOrDefault()?.Id);
        _focusId = r?.Focus ?? r?.Territories.FirstOrDefault()?.Id ?? "";
        // Takes the first node in the Revier layer whose role is logistics or grid, that has
        // Access, and that has a non-empty IP. If none matches, the empty string disables all host
        // actions below.
        _npcIp = state.Nodes.FirstOrDefault(n => n.Layer == "Revier" && n.Role is "logistics" or "grid" && n.Access && n.Ip.Length > 0)?.Ip ?? "";
        bool holder = r?.Role == "holder";
        bool raider = r?.Role == "raider";
        bool active = r?.Incident?.Phase == "Active";
        // An open button is disabled only while its territory is Open or Protected. If Revier data
        // or that territory is missing, the pattern does not match and the button stays enabled.
        _openHarbor.Disabled = r?.Territories.FirstOrDefault(t => t.Id == "harbor")?.Phase is "Open" or "Protected";
        _openGrid.Disabled = r?.Territories.FirstOrDefault(t => t.Id == "gridlane")?.Phase is "Open" or "Protected";
        // A raid needs the territory in phase Open and a role other than holder. With missing data
        // the null phase differs from "Open", so the button is disabled. For example, phase "Open"
        // with role "raider" enables it.
        _raidHarbor.Disabled = r?.Territories.FirstOrDefault(t => t.Id == "harbor")?.Phase != "Open" || holder;
        _raidGrid.Disabled = r?.Territories.FirstOrDefault(t => t.Id == "gridlane")?.Phase != "Open" || holder;
        // Expose needs the holder role and a focus id. Conceal and close need the holder role
        // outside an Active incident, and retreat is enabled only during an Active incident.
        _expose.Disabled = !holder || _focusId.Length == 0; _conceal.Disabled = !holder || active; _retreat.Disabled = !active;
        _close.Disabled = !holder || active;
        // All ten host buttons share this one condition: a host IP exists and the role is holder
        // or raider.
        bool host = _npcIp.Length > 0 && (holder || raider);
        _installRelay.Disabled = !host; _installCompute.Disabled = !host; _probe.Disabled = !host; _veil.Disabled = !host;
        _watch.Disabled = !host; _fallback.Disabled = !host; _harden.Disabled = !host; _quiet.Disabled = !host;
        _seize.Disabled = !host; _scrap.Disabled = !host;
        // If the focus id matches no territory, the first territory is shown instead. If there are
        // none, the phase label falls back to its idle text.
        var focus = r?.Territories.FirstOrDefault(t => t.Id == _focusId) ?? r?.Territories.FirstOrDefault();
        var arena = ConflictFx.Arena(state); var participation = ConflictFx.Participation(state);
        _banner.Text = arena.Label + "  ·  " + arena.Detail; _banner.AddThemeColorOverride("font_color", new Color(arena.Color));
        _card.Text = participation == null ? "Kein Fenster. Öffentliche Tore sind sichtbar, interne Hosts nicht."
            : $"{participation.Window}\n{participation.Exposed}\n{participation.Budget}\n{participation.LossCap}";
        _next.Text = (participation?.Next ?? "Öffne ein Fenster oder greife nur im gültigen Angriffsfenster an.")
            + "  ·  Getrennt oder Fenster zu ändert die Exposition nicht. Sie endet nur, wenn der Server sie beendet.";
        // For example, a territory named Hafen with 42 seconds left and alarm 3 reads "<PHASE
        // WORD> / Hafen · 42s · Alarm 3".
        _phase.Text = focus == null ? "RUHE / Kein Fenster" : $"{ConflictFx.PhaseWord(focus.Phase).ToUpperInvariant()} / {focus.Name} · {focus.SecondsLeft}s · Alarm {focus.Alarm}";
        // A role line appears only when the role string is non-empty; a null or empty role shows
        // the instructional text instead.
        _focus.Text = r?.Role is { Length: > 0 } rolle ? $"Rolle {rolle} · Tor {focus?.GateIp} · Band {focus?.Band}." : "Öffne ein Fenster oder greife während eines gültigen Angriffsfensters an. Private Rigs bleiben geschlossen.";
        _result.Text = r?.Report ?? "";
        // The key joins every territory field, the role, the report, the chosen host IP, each
        // host's role, IP, CPU use and implant fields, the alerts and the incident phase.
        // SecondsLeft is part of it, so each countdown tick changes the key and rebuilds the
        // lists.
        string key = string.Join("|", r?.Territories.Select(t => $"{t.Id}:{t.Phase}:{t.SecondsLeft}:{t.Holders}:{t.Exposed}:{t.Alarm}:{t.Band}") ?? Array.Empty<string>()) + r?.Role + r?.Report + _npcIp + string.Join("|", r?.Hosts.Select(h => h.Role + h.Ip + h.CpuUsed + string.Join(",", h.Implants.Select(i => i.Kind + i.Mine + i.Load + i.Band))) ?? Array.Empty<string>()) + string.Join("|", r?.Alerts ?? Array.Empty<string>()) + r?.Incident?.Phase;
        // Everything above runs on every call. The list rebuilds below are skipped while the key
        // is unchanged, so existing child nodes are not recreated needlessly.
        if (_key == key) return; _key = key;
        OperationsApp.Clear(_resultBox);
        // The outcome board appears only when ConflictFx reports an outcome; otherwise the result
        // box stays empty after clearing.
        if (ConflictFx.Outcome(state) is { } outcome) _resultBox.AddChild(ConflictBoards.Result(outcome));
        OperationsApp.Clear(_cards);
        foreach (var t in r?.Territories ?? Array.Empty<RevierCardDto>()) _cards.AddChild(OperationsApp.Text($"{t.Name}  /  {t.Phase}  /  Tor {t.GateIp}  /  Halter {t.Holders}  /  exponiert {t.Exposed}  /  Band {t.Band}  /  Alarm {t.Alarm}  /  {t.SecondsLeft}s", "dce8ed", 14, true));
        // Placeholder shown when there are no territories or no Revier data at all.
        if (_cards.GetChildCount() == 0) _cards.AddChild(OperationsApp.Text("Zwei Reviere im Katalog: Hafen und Leitung.", "8197a9", 13, true));
        OperationsApp.Clear(_hosts);
        // Alerts are added to the host container before the host boards, so they appear above the
        // hosts.
        foreach (var a in r?.Alerts ?? Array.Empty<string>()) _hosts.AddChild(OperationsApp.Text(a, "eac782", 13, true));
        foreach (var npc in ConflictFx.RevierHosts(state)) _hosts.AddChild(ConflictBoards.Host(npc));
        // RevierHosts is evaluated a second time to decide whether to show the placeholder. The
        // placeholder explains that hidden foreign implants are left out until probed.
        if (ConflictFx.RevierHosts(state).Count == 0) _hosts.AddChild(OperationsApp.Text("NPC-Hosts erscheinen nach Öffnen oder Raid. Verdeckte fremde Implantate fehlen in dieser Sicht, bis sie untersucht sind.", "8197a9", 13, true));
        OperationsApp.Clear(_caps);
        foreach (var c in r?.Caps ?? Array.Empty<string>()) _caps.AddChild(OperationsApp.Text(c, "8197a9", 12, true));
        // Placeholder shown when the server lists no quota lines.
        if (_caps.GetChildCount() == 0) _caps.AddChild(OperationsApp.Text("Kontingente gelten serverseitig, bevor größere Teilnehmerzahlen frei sind.", "8197a9", 12, true));
    }
}
