/*
 * Renders the player's license desk from a game state snapshot and turns every user action into a
 * text command passed to the submit callback. The constructor builds a fixed layout: headers,
 * alias and price inputs, and three boxes for held licenses, sale listings and open swaps. Refresh
 * rebuilds the three boxes, but only when a fingerprint of the desk, the player's money and the
 * loadout has changed. Buttons that need a counterparty alias or a price read the two input fields
 * when clicked. If an input is missing, they write a prompt into the hint line instead of
 * submitting.
 */
using System;
using System.Linq;
using System.Text.Json;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Lizenz-Desk: eigener Bestand, verkäufliche Angebote, offene Tausche. Die
/// Facetten- und Tauschanzeigen liefert CommerceFx.
/// </summary>
public partial class LicenseApp : Control
{
    private readonly Label _title;
    private readonly Label _hint;
    private readonly Label _rule;
    private readonly VBoxContainer _held;
    private readonly VBoxContainer _offers;
    private readonly VBoxContainer _swaps;
    private readonly LineEdit _alias;
    private readonly LineEdit _price;
    /// <summary>
    /// The panel changes no game state itself; each button builds a command string such as "lizenz
    /// kaufen &lt;id&gt;" and hands it to this callback.
    /// </summary>
    private readonly Action<string> _submit;
    /// <summary>
    /// Fingerprint of the last rendered input; it starts empty, so the first Refresh with a located
    /// player always builds the lists.
    /// </summary>
    private string _key = "";

    public LicenseApp(Action<string> submit)
    {
        _submit = submit;
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(scroll);
        var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 12);
        scroll.AddChild(column);

        column.AddChild(OperationsApp.Text("LIZENZEN / NUTZUNG UND TAUSCH", "62d9df", 12, true));
        _title = OperationsApp.Text("Persönlich, Crew, freigegeben oder herstellbar.", "edf4f6", 24, true);
        column.AddChild(_title);
        _hint = OperationsApp.Text("", "a4b6c7", 13, true);
        column.AddChild(_hint);
        _rule = OperationsApp.Text("", "8197a9", 12, true);
        column.AddChild(_rule);

        var inputs = new HBoxContainer();
        inputs.AddThemeConstantOverride("h_separation", 8);
        column.AddChild(inputs);
        _alias = new LineEdit { PlaceholderText = "Alias der Gegenpartei", CustomMinimumSize = new Vector2(180, 32) };
        _price = new LineEdit { PlaceholderText = "Preis in CR", CustomMinimumSize = new Vector2(120, 32) };
        inputs.AddChild(_alias);
        inputs.AddChild(_price);
        inputs.AddChild(OperationsApp.Button("Scan-Hinweis holen", () => _submit("lizenz holen hinweis-scan")));

        // Box hands back its inner container through the out parameter, which is how the readonly
        // list fields get assigned inside the constructor.
        column.AddChild(OperationsApp.Box("DEINE LIZENZEN", out _held));
        column.AddChild(OperationsApp.Box("VERKÄUFLICHE ANGEBOTE", out _offers));
        column.AddChild(OperationsApp.Box("OFFENE TAUSCHE", out _swaps));
    }

    public void Refresh(GameStateDto state)
    {
        var me = PlayerLocator.Me(state);
        // With no local player found, the previous render stays untouched and _key is not updated.
        if (me is null) return;
        var desk = state.Licenses;
        // Money and loadout are part of the key because the buy and craft buttons' enabled state
        // and the craft button's presence depend on them, not only on the desk.
        var key = JsonSerializer.Serialize(desk) + "/" + me.Money + "/" + JsonSerializer.Serialize(me.Loadout);
        if (key == _key) return;
        _key = key;
        // A null desk counts as zero; for example, 1 held license gives "1 Lizenz." and 3 give "3
        // Lizenzen.".
        _title.Text = (desk?.Held.Count ?? 0) is 0
            ? "Keine Lizenzen."
            : $"{desk?.Held.Count} Lizenz{(desk?.Held.Count == 1 ? "" : "en")}.";
        // Without a desk, the signature count shows 0 and the craft cost falls back to 150 CR.
        _hint.Text = $"Signatur {desk?.Signature ?? 0}× · fertigen {desk?.CraftCost ?? 150} CR + 1 Signatur. "
            + "Autor, Vertrieb, Version und Prüfbefund sind getrennte Felder. Nur saubere Pakete — Risikopakete gehören nicht hierher.";
        _rule.Text = desk?.LeaveRule ?? "";
        // The boxes are emptied before rebuilding so that entries from the previous state don't
        // pile up.
        OperationsApp.Clear(_held);
        OperationsApp.Clear(_offers);
        OperationsApp.Clear(_swaps);
        // A missing desk leaves only a placeholder in the held box, while offers and swaps stay
        // empty.
        if (desk is null)
        {
            _held.AddChild(OperationsApp.Text("Online-Alpha: Lizenzdaten kommen mit dem nächsten Stand.", "8197a9", 12, true));
            return;
        }

        if (desk.Held.Count == 0)
            _held.AddChild(OperationsApp.Text(
                "Werkbank baut die persönliche Scanner-Lizenz. Freigegebenes Paket: Scan-Hinweis holen.",
                "8197a9", 12, true));
        foreach (var grant in desk.Held)
        {
            _held.AddChild(OperationsApp.Text(
                $"{grant.PackageName}   v{grant.Version}   {grant.Audit}", "e8eef4", 14, true));
            _held.AddChild(OperationsApp.Text($"Autor {grant.Author}   ·   Vertrieb {grant.Publisher}", "8aa0b3", 12, true));
            _held.AddChild(CommerceBoards.Facets(CommerceFx.Facets(grant)));
            var row = new HFlowContainer();
            row.AddThemeConstantOverride("h_separation", 8);
            _held.AddChild(row);
            // The id is copied into a local so each button's lambda sends its own grant's id.
            var id = grant.Id;
            // The prefix ends with a space because NeedAlias appends the alias directly to it.
            if (grant.Mine && grant.Transferable && grant.Status == "Active")
                row.AddChild(OperationsApp.Button("Übertragen", () => NeedAlias($"lizenz uebertragen {id} ")));
            if (grant.Mine && (grant.Model == "persönlich" || grant.Model == "herstellbar"))
                row.AddChild(OperationsApp.Button("An Crew", () => _submit($"lizenz crew {id} 2")));
            // For crew licenses Seated picks exactly one of these two buttons, take seat or
            // release seat.
            if (grant.Model == "Crew" && !grant.Seated)
                row.AddChild(OperationsApp.Button("Sitz nehmen", () => _submit($"lizenz nutzen {id}")));
            if (grant.Model == "Crew" && grant.Seated)
                row.AddChild(OperationsApp.Button("Sitz abgeben", () => _submit($"lizenz abgeben {id}")));
            if (grant.Copyable)
                row.AddChild(OperationsApp.Button("Kopieren", () => NeedAlias($"lizenz kopieren {id} ")));
            if (grant.Mine && grant.Sellable)
                row.AddChild(OperationsApp.Button("Anbieten", () => Offer(id)));
        }

        // The craft button is considered only if a signature is available or the player personally
        // holds a scan-rausch license.
        var personalRush = desk.Held.Any(g => g.PackageId == "scan-rausch" && g.Mine);
        if (desk.Signature > 0 || personalRush)
        {
            // Crafting additionally needs the scan-rausch recipe marked as owned in the loadout;
            // without a loadout no button appears.
            var canCraft = me.Loadout is { } routine
                && routine.Recipes.Any(r => r.Id == "scan-rausch" && r.Owned);
            if (canCraft)
            {
                var craft = OperationsApp.Button(
                    $"Verkäufliche Rausch-Lizenz fertigen · {desk.CraftCost} CR",
                    () => _submit("lizenz fertigen scan-rausch"));
                // The button can show but stay disabled; for example, with Signature 0, Money 200
                // and CraftCost 150 it is shown because of a held personal license, but is
                // disabled for lack of a signature.
                craft.Disabled = desk.Signature < 1 || me.Money < desk.CraftCost;
                _held.AddChild(craft);
            }
        }

        if (desk.Listings.Count == 0)
            _offers.AddChild(OperationsApp.Text(
                "Keine verkäuflichen Lizenzen angeboten. Persönliche Rechte werden nicht geklont.",
                "8197a9", 12, true));
        foreach (var listing in desk.Listings)
        {
            _offers.AddChild(OperationsApp.Text(
                $"{listing.PackageName}   {listing.Model}   Autor {listing.Author}   v{listing.Version}   {listing.Audit}   "
                + $"{listing.Price} CR   {listing.SellerAlias}", "edf4f6", 14, true));
            var row = new HFlowContainer();
            row.AddThemeConstantOverride("h_separation", 8);
            _offers.AddChild(row);
            // Own listings can only be withdrawn; foreign ones offer a buy button, disabled when
            // money is short, e.g. 90 CR against a price of 100.
            if (listing.Mine)
                row.AddChild(OperationsApp.Button("Zurückziehen", () => _submit($"lizenz abbrechen {listing.Id}")));
            else
            {
                var buy = OperationsApp.Button($"Kaufen · {listing.Price} CR",
                    () => _submit($"lizenz kaufen {listing.Id}"));
                buy.Disabled = me.Money < listing.Price;
                row.AddChild(buy);
            }
        }

        if (desk.Swaps.Count == 0)
            _swaps.AddChild(OperationsApp.Text(
                "Kein offener Tausch. Terminal: tausch an [Alias] [meine-Id] gegen [deren-Id]. "
                + "Änderung verlangt neue Bestätigung.", "8197a9", 12, true));
        foreach (var swap in desk.Swaps)
        {
            var face = CommerceFx.Swap(swap);
            _swaps.AddChild(CommerceBoards.SwapBoard(face));
            var row = new HFlowContainer();
            row.AddThemeConstantOverride("h_separation", 8);
            _swaps.AddChild(row);
            // Every open swap gets both confirm and cancel, whatever its state.
            row.AddChild(OperationsApp.Button("Bestätigen", () => _submit($"tausch bestaetigen {swap.Id}")));
            row.AddChild(OperationsApp.Button("Abbrechen", () => _submit($"tausch abbrechen {swap.Id}")));
        }
    }

    private void NeedAlias(string prefix)
    {
        // The alias is trimmed, so input consisting only of spaces counts as empty.
        var alias = _alias.Text.Trim();
        // The prompt overwrites the hint line and stays until the next Refresh that finds a
        // changed key.
        if (alias.Length == 0) { _hint.Text = "Zuerst den Alias der Gegenpartei eintragen."; return; }
        _submit(prefix + alias);
    }

    private void Offer(string licenseId)
    {
        // Only a whole number of at least 1 is accepted; "0", "abc" or "12.5" only set the prompt.
        if (!int.TryParse(_price.Text.Trim(), out var price) || price < 1)
        { _hint.Text = "Zuerst einen Preis in CR eintragen."; return; }
        _submit($"lizenz anbieten {licenseId} {price}");
    }
}
