/*
 * Runs a market for used rig parts that players trade with each other. A part is taken out of the
 * seller's stock and held in the market's Reserved map while its listing is open. A sale or a
 * cancel removes it from Reserved and places it with the buyer or the seller, in stock first and
 * in the pickup room when stock is full. Sale proceeds, minus a fee, go either to the seller or to
 * the crew treasury. Sellers who are not present in the player table are paid later through
 * Settle, which also hands back held returns. The NPC buyback price sets the lowest asking price,
 * and _gate serialises listing, buying, cancelling and buyback on this instance.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Used parts market: player↔player offers with sale fee, pickup room, NPC buyback and crew kasse.
/// </summary>
public sealed class UsedExchange(GameState state)
{
    /// <summary>
    /// Number of extra slots that take deliveries once the six-slot stock is full.
    /// </summary>
    public const int PickupCapacity = 2;
    /// <summary>
    /// Fee share of the sale price. It is deducted from what the seller gets, not added to what the
    /// buyer pays.
    /// </summary>
    public const int FeePercent = 10;
    /// <summary>NPC buyback percent of the shop price.</summary>
    public const int BuybackPercent = 40;
    /// <summary>
    /// Fallback shop price for parts whose catalog model is missing or not for sale. It gives such
    /// a part a buyback of 10 CR and a minimum ask of 11 CR.
    /// </summary>
    public const int ScrapPrice = 25;

    private readonly GameState _state = state;
    /// <summary>
    /// Optional event sink taking an event name, the acting player and key/value details. When it
    /// is null, the market operations run without emitting anything.
    /// </summary>
    public System.Action<string, Player, (string, object)[]>? Emit { get; set; }
    /// <summary>
    /// Lock object for the operations that move parts and money between stock, Reserved, listings
    /// and balances.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Shop price of the part's catalog model; scrap price when it is not for sale.</summary>
    public static int ShopPrice(PartItem item)
    {
        var def = RigCatalog.Find(item.Model);
        // A catalog entry that exists but has ForSale false is valued the same as an unknown
        // model.
        return def is not null && def.ForSale ? def.Price : ScrapPrice;
    }

    /// <summary>
    /// Integer division rounds down, with a floor of 1. A shop price of 200 gives 200*40/100 = 80,
    /// and a price of 2 gives 0, which is lifted to 1.
    /// </summary>
    public static int BuybackPrice(PartItem item) => Math.Max(1, ShopPrice(item) * BuybackPercent / 100);
    /// <summary>
    /// Rounds down with a floor of 1. A price of 81 gives a fee of 8 and 73 for the seller; prices
    /// from 1 to 19 all pay a fee of 1.
    /// </summary>
    public static int SaleFee(int price) => Math.Max(1, price * FeePercent / 100);

    /// <summary>Asking price must exceed NPC buyback; otherwise resell is self-defeating (rebound abuse).</summary>
    public static int MinAsk(PartItem item) => BuybackPrice(item) + 1;

    /// <summary>
    /// tokens[0] is the command word and is ignored here; tokens[1] selects the action. German and
    /// English aliases lead to the same handler.
    /// </summary>
    public CommandResult Execute(Player player, string[] tokens)
    {
        // A missing subcommand defaults to "show". Any unrecognised word also falls through to the
        // overview below.
        var sub = (tokens.ElementAtOrDefault(1) ?? "show").ToLowerInvariant();
        return sub switch
        {
            "anbieten" or "list" or "offer" => ListItem(player, tokens),
            "kaufen" or "buy" => Buy(player, tokens.ElementAtOrDefault(2) ?? ""),
            "abbrechen" or "cancel" or "zurueck" or "zurück" => Cancel(player, tokens.ElementAtOrDefault(2) ?? ""),
            "abholen" or "claim" => Claim(player, tokens.ElementAtOrDefault(2)),
            "rueckkauf" or "rückkauf" or "buyback" => Buyback(player, tokens.ElementAtOrDefault(2) ?? ""),
            "kasse" => Kasse(player, tokens),
            _ => new CommandResult(true, Describe(player), ++_state.Revision),
        };
    }

    /// <summary>
    /// Builds the text overview: open listings, the player's stock with buyback prices, the pickup
    /// room and crew treasury details. Settle runs first so pending credits and returns already
    /// show up.
    /// </summary>
    public IReadOnlyList<string> Describe(Player player)
    {
        Ensure(player);
        Settle(player);
        var out_ = new List<string>
        {
            "GEBRAUCHTMARKT / markt anbieten [Id] [Preis] [kasse] · kaufen · abbrechen · abholen · rückkauf",
        };
        var listings = OpenListings().ToArray();
        if (listings.Length == 0) out_.Add("Keine offenen Angebote.");
        else foreach (var listing in listings)
        {
            // A listing whose part is no longer in Reserved cannot be bought, so it is left out of
            // the list.
            if (!Reserved(listing, out var item))
            {
                continue;
            }

            var where = listing.ToKasse ? " · Erlös Crew-Kasse" : "";
            // The first eight characters of the 32-character GUID serve as the short id. Buyers
            // can type this, because FindListing accepts a unique prefix.
            out_.Add($"{listing.Id[..8]} · {item.Name} [{item.Model}] · {listing.Price} CR (Gebühr {listing.Fee}, Verkäufer {listing.Price - listing.Fee}) · {listing.SellerAlias}{where}");
        }

        var stock = player.Rig.Stock;
        out_.Add(stock.Count == 0
            ? "Dein Lager leer (0/6). Nur ausgebaute Teile sind anbietbar."
            : $"Lager ({stock.Count}/6): " + string.Join(", ", stock.Select(i => $"{i.Name} {i.Id[..8]} · Rückkauf {BuybackPrice(i)} CR")));
        out_.Add(player.Pickup.Count == 0
            ? $"Abholfach leer (0/{PickupCapacity})."
            : $"Abholfach ({player.Pickup.Count}/{PickupCapacity}): " + string.Join(", ", player.Pickup.Select(i => i.Name + " " + i.Id[..8])));

        // The crew line appears only while the player's crew id still resolves to a crew. It shows
        // whether this player holds trade rights there.
        if (player.CrewId is not null && _state.Crews.TryGetValue(player.CrewId, out var crew))
        {
            out_.Add($"Crew-Kasse {CrewTreasury.Balance(_state, player.CrewId)} CR · Handel: {(crew.CanTrade(player.Id) ? "Owner/Admin" : "kein Recht")}");
        }

        return out_;
    }

    /// <summary>
    /// Checks run in this order: price of at least 1, not an installed part, present in stock, at
    /// least MinAsk, and crew trade rights when the proceeds should go to the treasury. Only when
    /// all of them pass is the part moved from stock into Reserved and the listing created.
    /// </summary>
    public (bool Ok, string Message) TryList(Player player, string itemToken, int price, bool toKasse)
    {
        lock (_gate)
        {
            Ensure(player);
            if (price < 1) return (false, "Preis muss mindestens 1 CR sein.");
            // Installed parts are checked before stock, so the player gets the specific message
            // about installed parts rather than "not found".
            if (FindInstalled(player, itemToken) is not null)
                return (false, "Eingebaute Teile sind nicht anbietbar. Baue zuerst ein anderes Teil ein; das ausgebaute wandert ins Lager.");
            var item = FindStock(player, itemToken);
            if (item is null) return (false, "Kein solches Teil im Lager. markt zeigt lagernde Exemplare.");

            // For example, a part with a shop price of 200 has a buyback of 80, so any price below
            // 81 is refused here.
            var minAsk = MinAsk(item);
            if (price < minAsk)
                return (false, $"Mindestpreis {minAsk} CR (über dem NPC-Rückkauf von {BuybackPrice(item)} CR). Sonst entsteht ein Rückkaufkreis.");

            Crew? crew = null;
            if (toKasse)
            {
                // crew is assigned only by this TryGetValue. The null-forgiving use further down
                // relies on toKasse having passed this branch.
                if (player.CrewId is null || !_state.Crews.TryGetValue(player.CrewId, out crew))
                    return (false, "Keine Crew für die Kasse. Ohne 'kasse' geht der Erlös an dich.");
                if (!crew.CanTrade(player.Id))
                    return (false, "Crew-Verkauf braucht Handelsrecht (Owner/Admin). Mitglieder können die Kasse nicht füllen, indem sie fremde Ware abladen — nur eigene Teile ohne kasse.");
            }

            // The fee is fixed at listing time and stored on the listing, so the payout shown now
            // is the payout at sale.
            var fee = SaleFee(price);
            player.Rig.Stock.Remove(item); // ownership stays with the player until sale
            var listing = new UsedListing
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = item.Id,
                SellerId = player.Id,
                SellerAlias = player.Alias,
                CrewId = toKasse ? crew!.Id : null,
                ToKasse = toKasse,
                Price = price,
                Fee = fee,
                ListedAtTick = _state.World.Tick,
            };
            // From here until a sale or cancel, Reserved is the only place this part is held. The
            // listing refers to it only by ItemId.
            _state.Market.Reserved[item.Id] = item;
            _state.Market.Listings[listing.Id] = listing;
            Emit?.Invoke("markt_list", player, [
                ("listing", listing.Id), ("item", item.Id), ("price", price), ("fee", fee), ("kasse", toKasse),
            ]);
            var payout = toKasse ? $"Erlös {price - fee} CR an die Crew-Kasse" : $"Erlös {price - fee} CR an dich";
            return (true, $"{item.Name} angeboten für {price} CR (Gebühr {fee} CR, {payout}). Angebot {listing.Id[..8]} — die Ware ist reserviert.");
        }
    }

    /// <summary>
    /// Within the lock, the buyer's pending credits are settled first, which can raise their money
    /// before the balance check. Each failure return happens before any state change, except the
    /// stale-listing case, which marks the listing Cancelled.
    /// </summary>
    public (bool Ok, string Message) TryBuy(Player buyer, string listingToken)
    {
        lock (_gate)
        {
            Ensure(buyer);
            Settle(buyer);
            var listing = FindListing(listingToken);
            if (listing is null || listing.Status != UsedListingStatus.Open)
                return (false, "Angebot nicht mehr verfügbar.");
            // Buying your own listing is refused, which keeps a seller from moving a part back to
            // themselves through the market.
            if (listing.SellerId == buyer.Id)
                return (false, "Das ist dein eigenes Angebot. Abbrechen: markt abbrechen [Id].");
            // A listing that is still open but whose part is gone from Reserved is closed here, so
            // it no longer appears as open.
            if (!Reserved(listing, out var item))
            {
                listing.Status = UsedListingStatus.Cancelled;
                return (false, "Angebot nicht mehr verfügbar.");
            }

            if (buyer.Money < listing.Price)
                return (false, $"Du brauchst {listing.Price} CR.");
            // Delivery capacity BEFORE any money moves. With both rooms full the purchase fails
            // cleanly — the seller's item stays reserved on the same listing, the buyer keeps
            // their CR, and a later cancel or retry is still possible (no ownerless item).
            if (!CanDeliver(buyer))
                return (false, $"Lager ({buyer.Rig.Stock.Count}/6) und Abholfach ({buyer.Pickup.Count}/{PickupCapacity}) sind voll. Erst Platz schaffen (einbauen oder abholen), dann kaufen.");

            // The listing is marked Sold before money moves; the lock keeps a second buyer from
            // passing the Open check in the meantime.
            listing.Status = UsedListingStatus.Sold;
            buyer.Money -= listing.Price;
            buyer.Bank.Record("An", "Gebrauchtmarkt", buyer.AccountNumber.ToString(), -listing.Price, _state.World.Tick);
            var proceeds = listing.Price - listing.Fee;
            // Both the flag and a crew id are required. OnCrewDissolved clears both, so listings
            // of a dissolved crew pay the seller instead.
            var sellerKasse = listing.ToKasse && !string.IsNullOrEmpty(listing.CrewId);
            if (sellerKasse)
                CrewTreasury.Credit(_state, listing.CrewId!, proceeds);
            else
                CreditSeller(listing.SellerId, proceeds);

            // The reservation is removed before delivery, so the part ends up in exactly one
            // place: the buyer's stock or pickup room.
            _state.Market.Reserved.Remove(item.Id);
            var delivery = Deliver(buyer, item);
            var trade = new UsedTrade
            {
                Id = Guid.NewGuid().ToString("N"),
                ListingId = listing.Id,
                ItemId = item.Id,
                SellerId = listing.SellerId,
                BuyerId = buyer.Id,
                Price = listing.Price,
                Fee = listing.Fee,
                SellerProceeds = proceeds,
                ToKasse = sellerKasse,
                CrewId = listing.CrewId,
                Tick = _state.World.Tick,
                Delivery = delivery,
            };
            // The listing points to its trade record, and the ledger entry keeps price, fee,
            // proceeds and delivery route for the delivery view in Project.
            listing.TradeId = trade.Id;
            _state.Market.Ledger.Add(trade);
            Emit?.Invoke("markt_buy", buyer, [
                ("listing", listing.Id), ("trade", trade.Id), ("item", item.Id), ("price", listing.Price), ("fee", listing.Fee), ("delivery", delivery),
            ]);
            var where = delivery == "pickup" ? $"Liegt im Abholfach ({buyer.Pickup.Count}/{PickupCapacity}); markt abholen holt es ins Lager." : $"Liegt im Lager ({buyer.Rig.Stock.Count}/6).";
            // This check only changes the message. The purchase itself does not depend on the
            // buyer's unlocks.
            var gate = Unlocks.MayUsePerformance(buyer, item) ? "" : " Einbau prüft weiterhin deine persönlichen Freigaben.";
            return (true, $"{item.Name} gekauft (−{listing.Price} CR, Handel {trade.Id[..8]}). {where}{gate}");
        }
    }

    /// <summary>
    /// Sold, already-closed and foreign listings are refused before anything changes. A listing
    /// whose part is no longer reserved is closed without delivering anything.
    /// </summary>
    public (bool Ok, string Message) TryCancel(Player player, string listingToken)
    {
        lock (_gate)
        {
            Ensure(player);
            var listing = FindListing(listingToken);
            if (listing is null) return (false, "Kein solches Angebot.");
            // A completed purchase leaves ownership with the buyer — never re-deliver from here.
            if (listing.Status == UsedListingStatus.Sold)
                return (false, "Der Kauf ist bereits abgeschlossen. Abbrechen ändert nichts mehr.");
            if (listing.Status != UsedListingStatus.Open)
                return (false, "Das Angebot ist nicht mehr offen.");
            // Only the seller may withdraw a listing; this also covers crew-treasury listings,
            // which stay tied to the listing player.
            if (listing.SellerId != player.Id)
                return (false, "Nur der Anbieter kann das Angebot zurückziehen.");
            if (!Reserved(listing, out var item))
            {
                listing.Status = UsedListingStatus.Cancelled;
                return (false, "Angebot beendet — die Ware war nicht mehr reserviert.");
            }

            // Capacity check BEFORE mutating: a full room must not strand the item in limbo
            // (not in stock, not in pickup, not reserved) if delivery then fails.
            if (!CanDeliver(player))
                return (false, "Lager und Abholfach sind voll. Erst Platz schaffen, dann abbrechen — sonst bliebe die Ware ohne Lagerplatz.");

            listing.Status = UsedListingStatus.Cancelled;
            _state.Market.Reserved.Remove(item.Id);
            var delivery = Deliver(player, item);
            Emit?.Invoke("markt_cancel", player, [("listing", listing.Id), ("item", item.Id), ("delivery", delivery)]);
            var where = delivery == "pickup" ? "Abholfach" : "Lager";
            return (true, $"Angebot zurückgezogen. {item.Name} liegt wieder im {where}.");
        }
    }

    /// <summary>
    /// Sells a stock part to the NPC trader at BuybackPrice. The part is removed from stock and is
    /// not placed anywhere else, and the money is paid straight to the player.
    /// </summary>
    public (bool Ok, string Message) TryBuyback(Player player, string itemToken)
    {
        lock (_gate)
        {
            Ensure(player);
            if (FindInstalled(player, itemToken) is not null)
                return (false, "Eingebaute Teile verkauft der Händler nicht. Erst ein anderes Teil einbauen.");
            var item = FindStock(player, itemToken);
            if (item is null) return (false, "Kein solches Teil im Lager.");
            var pay = BuybackPrice(item);
            player.Rig.Stock.Remove(item);
            player.Money += pay;
            player.Bank.Record("Von", "NPC-Rückkauf", player.AccountNumber.ToString(), pay, _state.World.Tick);
            Emit?.Invoke("markt_buyback", player, [("item", item.Id), ("model", item.Model), ("pay", pay)]);
            return (true, $"Händler nimmt {item.Name} für {pay} CR. Keine Preisgarantie gegenüber dem Spielermarkt.");
        }
    }

    /// <summary>Moves the first/named pickup item into stock (capacity permitting).</summary>
    public (bool Ok, string Message) TryClaim(Player player, string itemToken)
    {
        // Unlike the trade operations, claiming does not take _gate.
        Ensure(player);
        if (player.Pickup.Count == 0) return (false, "Abholfach leer.");
        if (player.Rig.Stock.Count >= 6) return (false, "Lager voll (6). Erst ein Teil einbauen, dann abholen.");
        PartItem? item = null;
        if (!string.IsNullOrWhiteSpace(itemToken)) item = FindByToken(player.Pickup, itemToken);
        item ??= player.Pickup[0];
        if (item is null) return (false, "Kein solches Teil im Abholfach.");
        player.Pickup.Remove(item);
        player.Rig.Stock.Add(item);
        Emit?.Invoke("markt_claim", player, [("item", item.Id)]);
        return (true, $"{item.Name} liegt jetzt im Lager ({player.Rig.Stock.Count}/6).");
    }

    /// <summary>Credits pending CR / redelivers held returns for a player. Idempotent.</summary>
    public void Settle(Player player)
    {
        // Remove with out takes the amount and clears the entry in one step, so calling Settle
        // again does not credit twice.
        if (_state.Market.PendingCredits.Remove(player.Id, out var credit) && credit > 0)
        {
            player.Money += credit;
            player.Bank.Record("Von", "Gebrauchtmarkt", player.AccountNumber.ToString(), credit, _state.World.Tick);
        }

        // Returns are also taken out of the map up front. Items that cannot be delivered are added
        // back below, one by one.
        if (!_state.Market.PendingReturns.Remove(player.Id, out var returns) || returns.Count == 0) return;
        Ensure(player);
        foreach (var item in returns)
        {
            // Skips an item the player already has, or one that is reserved in a listing, so a
            // returned item is never duplicated.
            if (OwnsAnywhere(player, item.Id) || _state.Market.Reserved.ContainsKey(item.Id)) continue;
            if (!CanDeliver(player))
            {
                // The map entry was removed above, so TryAdd creates a fresh list. Items that do
                // not fit wait for a later Settle.
                _state.Market.PendingReturns.TryAdd(player.Id, []);
                _state.Market.PendingReturns[player.Id].Add(item);
                continue;
            }

            Deliver(player, item);
        }
    }

    /// <summary>
    /// Static snapshot for a client view. The viewer may be an unknown id, and then pickup, free
    /// stock, treasury and deliveries are empty, zero or false.
    /// </summary>
    public static UsedMarketDto Project(GameState state, string viewer)
    {
        var player = state.Players.GetValueOrDefault(viewer);
        // ToDto returns null for listings whose part is not reserved, and OfType drops those
        // entries.
        var listings = state.Market.Listings.Values
            .Where(l => l.Status == UsedListingStatus.Open)
            .OrderBy(l => l.ListedAtTick)
            .Select(l => ToDto(state, l, viewer))
            .OfType<UsedListingDto>()
            .ToArray();
        var pickup = (player?.Pickup ?? []).Select(cvt).ToArray();
        // Free stock slots, with 6 as the stock capacity. A player without a rig is reported as
        // having 0.
        var freeStock = player?.Rig is { } rig ? Math.Max(0, 6 - rig.Stock.Count) : 0;
        var kasse = player?.CrewId is not null && state.Crews.TryGetValue(player.CrewId, out var crew)
            ? crew
            : null;
        // Only trades this viewer bought whose part is still found with them produce a delivery
        // entry. A part that has since left the player is dropped.
        var deliveries = player is null
            ? []
            : state.Market.Ledger
                .Where(t => t.BuyerId == viewer)
                .Select(t => ToDelivery(state, player, t))
                .OfType<UsedDeliveryDto>()
                .ToArray();
        return new UsedMarketDto(listings, pickup, PickupCapacity, freeStock,
            kasse is null ? 0 : CrewTreasury.Balance(state, kasse.Id),
            kasse is not null && player is not null && kasse.CanTrade(player.Id),
            FeePercent, BuybackPercent,
            deliveries);
    }

    /// <summary>
    /// Looks the bought part up with the buyer. The seller's alias falls back to the raw seller id
    /// when the seller is not in the player table.
    /// </summary>
    private static UsedDeliveryDto? ToDelivery(GameState state, Player player, UsedTrade trade)
    {
        var located = Locate(player, trade.ItemId);
        if (located is not { } found) return null;
        var (item, where) = found;
        var seller = state.Players.GetValueOrDefault(trade.SellerId)?.Alias ?? trade.SellerId;
        return new UsedDeliveryDto(trade.Id, item.Id, item.Slot.ToString(), item.Model, item.Name, item.Value,
            RigCatalog.Unit(item.Slot), seller, trade.Price, trade.Delivery, where);
    }

    /// <summary>Read-only locate of a purchased item across locker, room, and installed rig.</summary>
    private static (PartItem Item, string Where)? Locate(Player player, string itemId) =>
        player.Pickup.FirstOrDefault(i => i.Id == itemId) is { } room
            ? (room, "pickup")
            : player.Rig?.Stock.FirstOrDefault(i => i.Id == itemId) is { } locker
                ? (locker, "stock")
                : player.Rig?.Installed.Values.FirstOrDefault(i => i.Id == itemId) is { } installed
                    ? (installed, "installed")
                    : null;

    /// <summary>Crew dissolve: open crew listings stay open and pay the seller instead of the kasse.</summary>
    public static void OnCrewDissolved(GameState state, string crewId, Player? lastOwner)
    {
        foreach (var listing in state.Market.Listings.Values.Where(l => l.Status == UsedListingStatus.Open && l.CrewId == crewId))
        {
            listing.ToKasse = false;
            listing.CrewId = null;
        }

        CrewTreasury.OnCrewDissolved(state, crewId, lastOwner);
    }

    /// <summary>
    /// Expected tokens: [cmd, sub, part, price, ...]. The word "kasse" anywhere after the price, in
    /// any letter case, sends the proceeds to the crew treasury.
    /// </summary>
    private CommandResult ListItem(Player player, string[] t)
    {
        if (t.Length < 4) return Fail("markt anbieten [Teil-Id] [Preis] [kasse]. Nur Lagerteile, nicht Eingebautes.");
        // Only the integer format is checked here. Range and minimum-ask checks happen in TryList.
        if (!int.TryParse(t[3], out int price)) return Fail("Preis muss eine ganze Zahl in CR sein.");
        var toKasse = t.Skip(4).Any(x => x.Equals("kasse", StringComparison.OrdinalIgnoreCase));
        var msg = TryList(player, t[2], price, toKasse);
        return msg.Ok ? Ok(msg.Message) : Fail(msg.Message);
    }

    private CommandResult Buy(Player player, string listingId)
    {
        var msg = TryBuy(player, listingId);
        return msg.Ok ? Ok(msg.Message) : Fail(msg.Message);
    }

    private CommandResult Cancel(Player player, string listingId)
    {
        var msg = TryCancel(player, listingId);
        return msg.Ok ? Ok(msg.Message) : Fail(msg.Message);
    }

    private CommandResult Claim(Player player, string? itemId)
    {
        // A missing part token becomes an empty string, which TryClaim treats as "take the first
        // item".
        var msg = TryClaim(player, itemId ?? "");
        return msg.Ok ? Ok(msg.Message) : Fail(msg.Message);
    }

    private CommandResult Buyback(Player player, string itemId)
    {
        var msg = TryBuyback(player, itemId);
        return msg.Ok ? Ok(msg.Message) : Fail(msg.Message);
    }

    /// <summary>
    /// Crew treasury subcommands. With no action word, or an empty one, it shows the balance;
    /// "einzahlen"/"deposit" and "auszahlen"/"withdraw" move money.
    /// </summary>
    private CommandResult Kasse(Player player, string[] t)
    {
        if (player.CrewId is null || !_state.Crews.TryGetValue(player.CrewId, out var crew)) return Fail("Du bist in keiner Crew.");
        var sub = (t.ElementAtOrDefault(2) ?? "stand").ToLowerInvariant();
        if (sub is "stand" or "show" or "")
            return Ok($"Crew-Kasse: {CrewTreasury.Balance(_state, crew.Id)} CR. Einzahlen: markt kasse einzahlen [Betrag]. Auszahlen: nur Owner/Admin.");
        if (sub is "einzahlen" or "deposit")
        {
            // Deposits must be positive integers and no larger than the player's money. Any member
            // of the crew may deposit.
            if (!int.TryParse(t.ElementAtOrDefault(3), out int dep) || dep <= 0) return Fail("markt kasse einzahlen [Betrag]");
            if (player.Money < dep) return Fail($"Du hast nur {player.Money} CR.");
            player.Money -= dep;
            player.Bank.Record("An", "Crew-Kasse", player.AccountNumber.ToString(), -dep, _state.World.Tick);
            CrewTreasury.Credit(_state, crew.Id, dep);
            Emit?.Invoke("markt_kasse", player, [("action", "deposit"), ("amount", dep), ("kasse", CrewTreasury.Balance(_state, crew.Id))]);
            return Ok($"{dep} CR in die Crew-Kasse gelegt ({CrewTreasury.Balance(_state, crew.Id)} CR).");
        }

        if (sub is "auszahlen" or "withdraw")
        {
            if (!int.TryParse(t.ElementAtOrDefault(3), out int amt) || amt <= 0) return Fail("markt kasse auszahlen [Betrag]");
            // CrewTreasury.Debit decides whether the withdrawal is allowed and reduces the
            // balance. The player is paid only when it reports success.
            var debit = CrewTreasury.Debit(_state, crew, player, amt);
            if (!debit.ok) return Fail(debit.message);
            player.Money += amt;
            player.Bank.Record("Von", "Crew-Kasse", player.AccountNumber.ToString(), amt, _state.World.Tick);
            Emit?.Invoke("markt_kasse", player, [("action", "withdraw"), ("amount", amt), ("kasse", CrewTreasury.Balance(_state, crew.Id))]);
            return Ok($"{amt} CR aus der Crew-Kasse (− bleibt {CrewTreasury.Balance(_state, crew.Id)} CR).");
        }

        return Fail("markt kasse · einzahlen [Betrag] · auszahlen [Betrag]");
    }

    /// <summary>
    /// Called before stock, pickup or rig are used in each operation. When Alpha is null this does
    /// nothing.
    /// </summary>
    private void Ensure(Player player) => _state.Alpha?.Workshop.Ensure(player);

    /// <summary>
    /// Zero or negative amounts are ignored. A seller present in the player table is paid
    /// immediately; otherwise amounts add up in PendingCredits, so two sales of 73 CR each leave
    /// 146 CR pending.
    /// </summary>
    private void CreditSeller(string sellerId, int amount)
    {
        if (amount <= 0) return;
        if (_state.Players.TryGetValue(sellerId, out var online))
        {
            online.Money += amount;
            online.Bank.Record("Von", "Gebrauchtmarkt", online.AccountNumber.ToString(), amount, _state.World.Tick);
            return;
        }

        _state.Market.PendingCredits[sellerId] = _state.Market.PendingCredits.GetValueOrDefault(sellerId) + amount;
    }

    /// <summary>True when a buyer can take delivery somewhere (locker or room).</summary>
    private static bool CanDeliver(Player player)
    {
        // A player without a rig can never receive a part, so sales and cancels to them are
        // refused up front.
        if (player.Rig is null) return false;
        return player.Rig.Stock.Count < 6 || player.Pickup.Count < PickupCapacity;
    }

    /// <summary>
    /// Callers check CanDeliver first; this method always adds the part somewhere. Stock is
    /// preferred, and the returned route ("stock" or "pickup") is stored on the trade and sent in
    /// events.
    /// </summary>
    private static string Deliver(Player player, PartItem item)
    {
        if (player.Rig.Stock.Count < 6)
        {
            player.Rig.Stock.Add(item);
            return "stock";
        }

        player.Pickup.Add(item);
        return "pickup";
    }

    private IEnumerable<UsedListing> OpenListings() =>
        _state.Market.Listings.Values.Where(l => l.Status == UsedListingStatus.Open).OrderBy(l => l.ListedAtTick);

    /// <summary>
    /// Resolves an exact listing id first, then an id prefix ignoring letter case. If several
    /// listings share the prefix, the result is null, the same as not found.
    /// </summary>
    private UsedListing? FindListing(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        if (_state.Market.Listings.TryGetValue(token, out var exact)) return exact;
        var prefix = _state.Market.Listings.Values
            .Where(l => l.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return prefix.Length == 1 ? prefix[0] : null;
    }

    private bool Reserved(UsedListing listing, out PartItem item) =>
        _state.Market.Reserved.TryGetValue(listing.ItemId, out item!);

    private static PartItem? FindStock(Player player, string token) =>
        player.Rig is null ? null : FindByToken(player.Rig.Stock, token);

    private static PartItem? FindInstalled(Player player, string token) =>
        player.Rig is null ? null : FindByToken(player.Rig.Installed.Values, token);

    private static PartItem? FindByToken(IEnumerable<PartItem> items, string token)
    {
        // Matching order is exact id, then model name only when exactly one item has that model,
        // then a unique id prefix. For example, with two parts of the same model, typing the model
        // finds nothing and an id prefix is needed.
        var list = items.ToArray();
        // exact id, unique model, unique id prefix
        return list.FirstOrDefault(i => i.Id.Equals(token, StringComparison.OrdinalIgnoreCase))
               ?? list.FirstOrDefault(i => i.Model.Equals(token, StringComparison.OrdinalIgnoreCase)
                                           && list.Count(x => x.Model.Equals(token, StringComparison.OrdinalIgnoreCase)) == 1)
               ?? UniquePrefix(list, token);
    }

    private static PartItem? UniquePrefix(IReadOnlyList<PartItem> items, string token)
    {
        // An empty token matches every id, so it returns a part only when the collection holds
        // exactly one.
        var hits = items.Where(i => i.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase)).ToArray();
        return hits.Length == 1 ? hits[0] : null;
    }

    /// <summary>
    /// Looks through everything the rig's All collection exposes plus the pickup room. Settle uses
    /// this to avoid re-delivering a part the player already holds.
    /// </summary>
    private static bool OwnsAnywhere(Player player, string itemId) =>
        (player.Rig?.All.Any(i => i.Id == itemId) ?? false) || player.Pickup.Any(i => i.Id == itemId);

    private static UsedListingDto? ToDto(GameState state, UsedListing listing, string viewer)
    {
        // Listings without a reserved part get no DTO, matching how Describe skips them.
        if (!state.Market.Reserved.TryGetValue(listing.ItemId, out var item)) return null;
        string? kasse = null;
        // The crew name is shown only while the listing still has a crew id and that crew exists.
        if (listing.CrewId is not null && state.Crews.TryGetValue(listing.CrewId, out var crew)) kasse = crew.Name;
        return new UsedListingDto(
            listing.Id, item.Id, item.Slot.ToString(), item.Model, item.Name, item.Value, RigCatalog.Unit(item.Slot),
            listing.Price, listing.Fee, listing.Price - listing.Fee, listing.SellerAlias, kasse, listing.ToKasse,
            listing.SellerId == viewer);
    }

    /// <summary>
    /// Both helpers increment the shared Revision counter, so every handled command, successful or
    /// not, counts as a change.
    /// </summary>
    private CommandResult Ok(string text) => new(true, [text], ++_state.Revision);
    private CommandResult Fail(string text) => new(false, [text], ++_state.Revision);

    /// <summary>Open listings offered by the host's owner (the player, or the crew and its members).</summary>
    public static IReadOnlyList<string> ShopLines(GameState state, PublishedService service)
    {
        var host = HostYard.Find(state, service.HostId);
        if (host is null) return [];
        var sellerIds = new HashSet<string>(StringComparer.Ordinal);
        if (host.OwnerKind == HostOwnerKind.Player) sellerIds.Add(host.OwnerId);
        if (host.OwnerKind == HostOwnerKind.Crew)
        {
            sellerIds.Add(host.OwnerId);
            if (state.Crews.TryGetValue(host.OwnerId, out var c))
                foreach (var m in c.Members)
                    sellerIds.Add(m);
        }

        return state.Market.Listings.Values
            .Where(l => l.Status == UsedListingStatus.Open
                        && sellerIds.Contains(l.SellerId)
                        && state.Market.Reserved.ContainsKey(l.ItemId))
            .Select(l =>
            {
                // The indexer is safe here because the Where above already required the part to be
                // in Reserved.
                var item = state.Market.Reserved[l.ItemId];
                // Each line starts with the full listing id before the colon and ends with its
                // eight-character short form.
                return $"{l.Id}:{item.Name} · {l.Price} CR · {l.Id[..8]}";
            })
            .ToArray();
    }

    /// <summary>
    /// Converts a pickup part into the rig-part DTO used by Project, passing false for the final
    /// constructor argument.
    /// </summary>
    internal static RigPartDto cvt(PartItem i) =>
        new(i.Id, i.Slot.ToString(), i.Model, i.Name, i.Value, RigCatalog.Unit(i.Slot), false);
}
