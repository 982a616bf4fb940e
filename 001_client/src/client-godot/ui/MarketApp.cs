/*
 * Renders the used-parts market window from a game state snapshot and turns every button press
 * into a text command passed to the submit callback. The constructor builds the fixed layout once:
 * header labels, a shared price field and five section containers. Refresh does nothing while a
 * serialized key of market, licenses, money, rig and pickup stays unchanged. Otherwise it clears
 * all five sections and refills them from the state. Offer reads the shared price field, so a
 * price has to be typed before pressing an offer button on any stock row.
 */
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using BlackHatCity.Core;
namespace BlackHatCity.Client;

/// Gebrauchtmarkt. Angebote führt der Server personenbezogen; der Client
/// zeigt nur, was jede Rolle auch nach dem Join sieht.
public partial class MarketApp : Control
{
    readonly Label _title;
    readonly Label _hint;
    readonly Label _kasse;
    /// <summary>
    /// Section containers handed out by OperationsApp.Box in the constructor; Refresh clears and
    /// refills each of them on every rebuild.
    /// </summary>
    readonly VBoxContainer _offers, _deliveries, _licenses, _stock, _pickup;
    /// <summary>
    /// One price field serves all stock rows; Offer reads it at click time, not when the row is
    /// built.
    /// </summary>
    readonly LineEdit _price;
    /// <summary>
    /// Receives plain command strings such as "markt kaufen &lt;id&gt;"; this class never changes
    /// state itself.
    /// </summary>
    readonly Action<string> _submit;
    /// <summary>
    /// Snapshot of the last rendered state. It starts empty, and a built key always contains "/"
    /// separators, so the first Refresh with a known player always rebuilds.
    /// </summary>
    string _key = "";
    public MarketApp(Action<string> submit)
    {
        _submit = submit;
        // Horizontal scrolling is off so long rows stay inside the width and only the vertical
        // list scrolls.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(scroll);
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 12);
        scroll.AddChild(box);
        box.AddChild(OperationsApp.Text("GEBRAUCHTMARKT / RESERVIERTE WARE", "62d9df", 12, true));
        _title = OperationsApp.Text("Konkrete Teile, einmaliger Eigentümer.", "edf4f6", 24, true);
        box.AddChild(_title);
        _hint = OperationsApp.Text("", "a4b6c7", 13, true);
        box.AddChild(_hint);
        _kasse = OperationsApp.Text("", "edc783", 13, true); box.AddChild(_kasse);
        var offerRow = new HBoxContainer();
        _price = new LineEdit { PlaceholderText = "Preis in CR", CustomMinimumSize = new Vector2(120, 32) };
        offerRow.AddChild(_price);
        offerRow.AddChild(OperationsApp.Text("Mindestpreis liegt über dem Händler-Rückkauf.", "8197a9", 12, true));
        box.AddChild(offerRow);
        box.AddChild(OperationsApp.Box("OFFENE ANGEBOTE · RESERVIERT", out _offers));
        box.AddChild(OperationsApp.Box("KAUF · ZUGESTELLT · ABGEHOLT", out _deliveries));
        box.AddChild(OperationsApp.Box("VERKÄUFLICHE LIZENZEN", out _licenses));
        box.AddChild(OperationsApp.Box("DEIN LAGER / ANBIETEN ODER RÜCKKAUF", out _stock));
        box.AddChild(OperationsApp.Box("ABHOLFACH", out _pickup));
    }
    public void Refresh(GameStateDto state)
    {
        // Without a local player there is nothing personal to show, and the previous contents stay
        // on screen.
        var me = PlayerLocator.Me(state);
        if (me is null) return;
        var market = state.UsedMarket;
        // Serializing the relevant parts into one string makes unchanged polls cheap and avoids
        // tearing down and recreating every button each frame.
        var key = JsonSerializer.Serialize(market) + "/" + JsonSerializer.Serialize(state.Licenses) + "/" + me.Money + "/" + JsonSerializer.Serialize(me.Rig) + "/" + JsonSerializer.Serialize(me.Pickup);
        if (key == _key) return;
        _key = key;
        var offers = market?.Listings.Count ?? 0;
        // Plural example: 0 gives "Keine offenen Angebote.", 1 gives "1 Angebot.", 3 gives "3
        // Angebote.".
        _title.Text = offers == 0 ? "Keine offenen Angebote." : $"{offers} Angebot{(offers == 1 ? "" : "e")}.";
        _hint.Text = "Nur ausgebaute Exemplare. Beim Einstellen wird die Ware reserviert. Zwei Käufer können dasselbe Teil nicht bekommen. Gebühr vom Verkäufererlös; der Händler zahlt sofort weniger.";
        // Without a crew id the label only explains personal sales. With one it shows the crew
        // balance, treating a missing market as 0, and the trade right taken from CanTrade.
        _kasse.Text = string.IsNullOrEmpty(me.CrewId) ? "Persönlicher Verkauf. Crew-Kasse mit Handelsrecht (Owner/Admin)." : $"Crew-Kasse {market?.Kasse ?? 0} CR · Handel {(market is { CanTrade: true } ? "Owner/Admin" : "kein Recht (Member)")}";
        OperationsApp.Clear(_offers); OperationsApp.Clear(_deliveries); OperationsApp.Clear(_licenses); OperationsApp.Clear(_stock); OperationsApp.Clear(_pickup);
        // With no market data only this notice is shown, and the remaining four sections stay
        // empty because the method returns here.
        if (market is null) { _offers.AddChild(OperationsApp.Text("Online-Alpha: Marktdaten kommen mit dem nächsten Stand.", "8197a9", 12, true)); return; }
        if (market.Listings.Count == 0) _offers.AddChild(OperationsApp.Text("Keine reservierte Ware.", "8aa0b3", 12, true));
        foreach (var listing in market.Listings)
        {
            var row = CommerceFx.Offer(listing, me.Rig);
            _offers.AddChild(CommerceBoards.WareRow(row));
            if (listing.ToKasse) _offers.AddChild(OperationsApp.Text("Erlös geht an die Crew-Kasse.", "e6a23c", 12, true));
            var actions = new HFlowContainer(); actions.AddThemeConstantOverride("h_separation", 8); _offers.AddChild(actions);
            // Own listings get only a withdraw action, so a seller can never buy their own offer.
            if (listing.Mine) actions.AddChild(OperationsApp.Button("Zurückziehen", () => _submit("markt abbrechen " + listing.Id)));
            else
            {
                var buy = OperationsApp.Button($"Kaufen · {listing.Price} CR", () => _submit("markt kaufen " + listing.Id));
                // Disabled only for lack of money; a full stock and pickup is reported through the
                // tooltip, not by disabling.
                buy.Disabled = me.Money < listing.Price;
                // Live-Hilfe statt Textliste: warum der Kauf-Button still blockiert sein kann.
                buy.TooltipText = market.StockFree != 0 || (me.Pickup?.Count ?? 0) < market.PickupCapacity ? "Zahlung, Eigentum und Zustellung in einem Schritt. Das Exemplar gibt es nur einmal." : "Lager und Abholfach voll.";
                actions.AddChild(buy);
            }
        }
        var deliveries = CommerceFx.Deliveries(market);
        if (deliveries.Count == 0) _deliveries.AddChild(OperationsApp.Text("Kein abgeschlossener Kauf mit Exemplar bei dir.", "8aa0b3", 12, true));
        foreach (var row in deliveries)
        {
            // Vergleich gegen die aktuell eingebaute Komponente, nicht den Tauschpartner-Wert.
            var live = row with { Compare = CommerceFx.CompareInstall(me.Rig, row.Slot, row.Value, row.Unit) };
            _deliveries.AddChild(CommerceBoards.WareRow(live));
            // Parts delivered to stock can be installed directly. The id is copied to a local so
            // each button's lambda keeps its own part.
            if (live.Place == WarePlace.BoughtDeliveredStock) { var id = live.ItemId; _deliveries.AddChild(OperationsApp.Button("Einbauen", () => _submit("rig install " + id))); }
            // Fetching needs a free stock slot. Example: 6 stored parts with capacity 6 disables
            // it. If the rig is missing the count is 0 against a default of 6, so the button stays
            // enabled.
            if (live.Place == WarePlace.BoughtDeliveredPickup) { var id = live.ItemId; var fetch = OperationsApp.Button("Abholen", () => _submit("markt abholen " + id)); fetch.Disabled = (me.Rig?.Stock.Count ?? 0) >= (me.Rig?.StockCapacity ?? 6); _deliveries.AddChild(fetch); }
        }
        // A missing license list is treated as empty, so only the notice below appears.
        var licenses = state.Licenses?.Listings ?? Array.Empty<LicenseListingDto>();
        if (licenses.Count == 0) _licenses.AddChild(OperationsApp.Text("Keine verkäuflichen Software-Lizenzen. Persönliche Builds werden nicht geklont. Fenster „Lizenzen“.", "8197a9", 12, true));
        foreach (var listing in licenses)
        {
            _licenses.AddChild(OperationsApp.Text($"{listing.PackageName}   Autor {listing.Author}   v{listing.Version}   {listing.Audit}   {listing.Price} CR   {listing.SellerAlias}", "edf4f6", 14, true));
            var row = new HFlowContainer(); row.AddThemeConstantOverride("h_separation", 8); _licenses.AddChild(row);
            if (listing.Mine) row.AddChild(OperationsApp.Button("Zurückziehen", () => _submit("lizenz abbrechen " + listing.Id)));
            else { var buy = OperationsApp.Button($"Kaufen · {listing.Price} CR", () => _submit("lizenz kaufen " + listing.Id)); buy.Disabled = me.Money < listing.Price; row.AddChild(buy); }
        }
        var stock = me.Rig?.Stock ?? Array.Empty<RigPartDto>();
        if (stock.Count == 0) _stock.AddChild(OperationsApp.Text($"Lager leer (0/{me.Rig?.StockCapacity ?? 6}). Eingebautes zuerst austauschen.", "8197a9", 12, true));
        foreach (var part in stock)
        {
            // Buyback is computed locally from a PartItem rebuilt from the DTO. Enum.Parse throws
            // if the slot string names no PartSlot member.
            var buyback = UsedExchange.BuybackPrice(new PartItem { Id = part.Id, Model = part.Model, Slot = Enum.Parse<PartSlot>(part.Slot), Name = part.Name, Value = part.Value });
            // Herkunft aus der Zustellung: Verkäufer, Preis und Standort.
            var delivery = market.Deliveries?.FirstOrDefault(d => d.ItemId == part.Id);
            if (delivery is null)
                _stock.AddChild(OperationsApp.Text($"{part.Name}   LAGER   {CommerceFx.Condition(part.Model, part.Value, part.Unit)}   Rückkauf {buyback} CR", "a3e9c4", 13, true));
            else
            {
                // The ware card's place and label come from the delivery's delivery kind and
                // location.
                var place = CommerceFx.PlaceOf(delivery.Delivery, delivery.Location);
                _stock.AddChild(CommerceBoards.WareRow(new WareCard(part.Id, part.Id, part.Name, part.Model,
                    part.Slot, part.Value, part.Unit, delivery.SellerAlias, delivery.Price, 0,
                    CommerceFx.Condition(part.Model, part.Value, part.Unit),
                    CommerceFx.CompareInstall(me.Rig, part.Slot, part.Value, part.Unit),
                    place, CommerceFx.PlaceLabel(place), true)));
            }
            var actions = new HFlowContainer(); actions.AddThemeConstantOverride("h_separation", 8); _stock.AddChild(actions);
            // Local copy so the three lambdas below capture this part's id and not a later one.
            var id = part.Id;
            actions.AddChild(OperationsApp.Button("Anbieten", () => Offer(id)));
            actions.AddChild(OperationsApp.Button($"An Händler · {buyback} CR", () => _submit("markt rueckkauf " + id)));
            // The crew-cash variant appears only when the market grants trade rights.
            if (market.CanTrade) actions.AddChild(OperationsApp.Button("Anbieten, Erlös Kasse", () => Offer(id, true)));
        }
        var pickup = me.Pickup ?? Array.Empty<RigPartDto>();
        if (pickup.Count == 0) _pickup.AddChild(OperationsApp.Text($"Abholfach leer (0/{market.PickupCapacity}).", "8197a9", 12, true));
        foreach (var part in pickup)
        {
            var part0 = part;
            // Pickup cards have no real seller or price, so "Zustellung" and 0 fill those fields.
            var ware = new WareCard(part0.Id, part0.Id, part0.Name, part0.Model, part0.Slot, part0.Value,
                part0.Unit, "Zustellung", 0, 0, CommerceFx.Condition(part0.Model, part0.Value, part0.Unit),
                CommerceFx.CompareInstall(me.Rig, part0.Slot, part0.Value, part0.Unit),
                WarePlace.BoughtDeliveredPickup, CommerceFx.PlaceLabel(WarePlace.BoughtDeliveredPickup), true);
            _pickup.AddChild(CommerceBoards.WareRow(ware));
            var row = new HFlowContainer(); row.AddThemeConstantOverride("h_separation", 8); _pickup.AddChild(row);
            var id = part0.Id;
            var hol = OperationsApp.Button("Ins Lager holen", () => _submit("markt abholen " + id));
            // Same stock-full rule as the fetch button in the purchase section.
            hol.Disabled = (me.Rig?.Stock.Count ?? 0) >= (me.Rig?.StockCapacity ?? 6);
            row.AddChild(hol);
        }
    }
    /// <summary>
    /// Sends an offer for one stored item at the price typed in the shared field; kasse appends the
    /// crew-cash flag.
    /// </summary>
    void Offer(string itemId, bool kasse = false)
    {
        // Whitespace is trimmed, and non-numbers, 0 and negatives are rejected. Example: " 250 "
        // passes as 250, while "abc" or "0" only shows the hint.
        if (!int.TryParse(_price.Text.Trim(), out var price) || price < 1)
        {
            // This hint lasts until the next Refresh that sees a changed key and rewrites the
            // text.
            _hint.Text = "Zuerst einen Preis in CR eintragen (über dem Händler-Rückkauf).";
            return;
        }
        // Example: item "p7" at 250 with kasse gives "markt anbieten p7 250 kasse".
        _submit(kasse ? $"markt anbieten {itemId} {price} kasse" : $"markt anbieten {itemId} {price}");
    }
}
