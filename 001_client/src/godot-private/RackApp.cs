/*
 * Builds the rack screen as a vertical scroll column with a label, a title, a hint and a boxed
 * body, then rebuilds that body from game state on each Refresh. Refresh finds the local player,
 * forms a change key, and only clears and repopulates the body when that key differs from the last
 * one. Each server adds a RackBoard drawing, stash take buttons, profile buttons and an upgrade
 * button, and each offer adds a buy button. Buttons send text commands through the submit
 * callback, while NoteFeedback tracks the one pending command and clears the key so the next
 * Refresh rebuilds.
 */
using System;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>Rack screen: purchase, three profiles, stash and upgrade.</summary>
public partial class RackApp : Control
{
    readonly Label _title, _hint;
    readonly VBoxContainer _body;
    readonly Action<string> _submit;
    /// <summary>
    /// Holds the text of the latest Pending feedback; buttons whose command matches it show
    /// AUSSTEHEND and are disabled until Confirmed or Rejected feedback sets it back to null.
    /// </summary>
    string? _pending;

    /// <summary>
    /// The submit callback receives plain command strings such as "rack take &lt;name&gt;" or "rack
    /// upgrade &lt;id&gt;".
    /// </summary>
    public RackApp(Action<string> submit)
    {
        _submit = submit;
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(scroll);
        var root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 12);
        scroll.AddChild(root);
        root.AddChild(OperationsApp.Text("RACK / EIGENER SERVER", "3ddc7a", 12, true));
        _title = OperationsApp.Text("Kauf, Profil, Ausbau.", "e8eef4", 24, true);
        root.AddChild(_title);
        _hint = OperationsApp.Text("", "8aa0b3", 13, true);
        root.AddChild(_hint);
        // Box hands back the inner container through the out parameter; only this body is cleared
        // and refilled on Refresh, while the title and hint stay in place.
        root.AddChild(OperationsApp.Box("DEIN RACK / GERÄT UND DIENST", out _body));
    }

    /// <summary>
    /// Fingerprint of the last rendered state; it starts empty, and every real key contains
    /// slashes, so the first Refresh always builds.
    /// </summary>
    string _key = "";

    public void NoteFeedback(CommandFeedbackKind kind, string text)
    {
        if (kind == CommandFeedbackKind.Pending) _pending = text;
        if (kind is CommandFeedbackKind.Confirmed or CommandFeedbackKind.Rejected) _pending = null;
        // Any feedback, including kinds that leave _pending unchanged, empties the key so the next
        // Refresh cannot take the early return.
        _key = "";
    }

    public void Refresh(GameStateDto state)
    {
        var me = PlayerLocator.Me(state);
        // Without a local player nothing is touched, so the screen keeps whatever it showed
        // before.
        if (me is null) return;
        var rack = me.Rack;
        // A null pending value interpolates as nothing, so a change from null to "rack upgrade h1"
        // alters the key and forces a rebuild, as do changes in money, crew or project.
        var key = System.Text.Json.JsonSerializer.Serialize(rack) + $"/{me.Money}/{me.CrewId}/{_pending}/{System.Text.Json.JsonSerializer.Serialize(state.Sammlung?.Project)}";
        if (key == _key) return;
        _key = key;
        // Example: one server gives "1 Rack im Betrieb.", two give "2 Racks im Betrieb."; a null
        // rack or server list compares as false and shows the no-server text.
        _title.Text = rack?.Servers?.Count > 0 ? $"{rack.Servers.Count} Rack{(rack.Servers.Count == 1 ? "" : "s")} im Betrieb." : "Noch kein eigener Server.";
        _hint.Text = "Ein Profil gleichzeitig: Relay, Rechnen oder Depot. Kapazität gilt nur für den gewählten Dienst, nicht als Laptop-Bonus. Miete ist zurückgestellt.";
        OperationsApp.Clear(_body);
        var project = CommerceFx.Project(state.Sammlung?.Project);
        var projectBoard = new ProjectStageBoard();
        projectBoard.Show(project);
        _body.AddChild(projectBoard);
        _body.AddChild(OperationsApp.Text(project.Decorate ? "Abschlussdekoration steht. Sie folgt nur dem bestätigten Projektabschluss." : "Keine Abschlussdekoration, solange das Projekt nicht bestätigt abgeschlossen ist.",
            project.Decorate ? "e6a23c" : "8aa0b3", 12, true));
        // Returning here skips servers and offers, so the closing no-purchase message only appears
        // for a rack that exists.
        if (rack is null) { _body.AddChild(OperationsApp.Text("Online-Alpha: Rack-Daten kommen mit dem nächsten Stand.", "8aa0b3", 12, true)); return; }
        foreach (var host in rack.Servers)
        {
            var view = new RackBoard();
            // The exposure flag is computed once from the whole state and passed identically to
            // every server's board.
            view.Update(host, _pending, ConflictFx.ExposureLive(state));
            _body.AddChild(view);
            _body.AddChild(OperationsApp.Text(OwnershipFx.ProfileEffect(host), "8aa0b3", 12, true));
            if (host.Stash.Count > 0)
            {
                var takeRow = new HFlowContainer();
                takeRow.AddThemeConstantOverride("h_separation", 8);
                _body.AddChild(takeRow);
                foreach (var file in host.Stash)
                    takeRow.AddChild(OperationsApp.Button("Holen " + file.Name, () => _submit("rack take " + file.Name)));
            }
            if (host.CanManage)
            {
                var actions = new HFlowContainer();
                actions.AddThemeConstantOverride("h_separation", 8);
                _body.AddChild(actions);
                foreach (var profile in new[] { ("relay", "RELAY"), ("compute", "RECHNEN"), ("dropzone", "DEPOT") })
                {
                    var isActive = host.Profile.Equals(profile.Item1, StringComparison.OrdinalIgnoreCase);
                    var pending = OwnershipFx.IsPendingCommand(_pending, "rack profile ", profile.Item1);
                    var pick = OperationsApp.Button(pending ? "AUSSTEHEND " + profile.Item2 : isActive ? "● " + profile.Item2 : profile.Item2,
                        () => _submit("rack profile " + profile.Item1 + " " + host.Id));
                    // A profile button is unusable when it is already active, while the host is
                    // reserved, or while its own command is pending.
                    pick.Disabled = isActive || host.Reserved || pending;
                    pick.TooltipText = host.Reserved ? "Erst den Einsatz beenden, dann umstellen." : "Genau ein Profil. Die anderen ruhen. Wirkung erst nach Bestätigung.";
                    actions.AddChild(pick);
                }
                if (host.CanUpgrade)
                {
                    var pendingUpgrade = OwnershipFx.IsPendingCommand(_pending, "rack upgrade ", host.Id);
                    // The label names the next tier: tier 2 with price 500 reads "Ausbau Stufe 3 ·
                    // 500 CR".
                    var upgrade = OperationsApp.Button(pendingUpgrade ? "AUSSTEHEND" : $"Ausbau Stufe {host.Tier + 1} · {host.UpgradePrice} CR",
                        () => _submit("rack upgrade " + host.Id));
                    // With 400 money and a price of 500 the button is disabled even though it is
                    // still shown.
                    upgrade.Disabled = me.Money < host.UpgradePrice || pendingUpgrade;
                    upgrade.TooltipText = "Mehr CPU, Depot und eine stärkere Relay-Bremse. Zahlen sind Playtest-Hypothesen.";
                    actions.AddChild(upgrade);
                }
            }
        }
        if (rack.Offers.Count > 0)
        {
            _body.AddChild(OperationsApp.Text("KAUFEN", "3ddc7a", 12, true));
            var offers = new HFlowContainer();
            offers.AddThemeConstantOverride("h_separation", 8);
            _body.AddChild(offers);
            foreach (var offer in rack.Offers)
            {
                var state2 = OwnershipFx.OfHostOffer(offer, rack, me, _pending);
                var model = offer.Model == "compact" ? " compact" : "";
                // Kind "crew" with model "compact" sends "rack buy crew compact"; any other kind
                // with another model sends "rack buy". The command carries no offer id.
                var command = offer.Kind == "crew" ? "rack buy crew" + model : "rack buy" + model;
                var buy = OperationsApp.Button(state2 == PossessionKind.Pending ? "AUSSTEHEND " + offer.Name :
                    state2 == PossessionKind.Locked ? "Gesperrt " + offer.Name : $"{offer.Name} · {offer.Price} CR",
                    () => _submit(command));
                // Lack of money disables the button but keeps its price label, unlike the locked
                // and pending states, which replace it.
                buy.Disabled = state2 is PossessionKind.Locked or PossessionKind.Pending || me.Money < offer.Price;
                buy.TooltipText = state2 == PossessionKind.Pending ? "Kauf unterwegs." : offer.Hint;
                offers.AddChild(buy);
                offers.AddChild(OperationsApp.Text(OwnershipFx.KindLabel(state2), OwnershipFx.KindColor(state2), 11));
            }
        }
        // Reached only when the rack exists but has neither servers nor offers.
        if (rack.Servers.Count == 0 && rack.Offers.Count == 0)
            _body.AddChild(OperationsApp.Text("Kein Kauf möglich. Ein persönliches Rack gibt es nur einmal; ein Crew-Rack braucht Owner oder Admin.", "8aa0b3", 12, true));
    }
}
