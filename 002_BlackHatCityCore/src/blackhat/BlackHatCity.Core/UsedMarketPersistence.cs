/*
 * Saves and restores the used-part market of a GameState as versioned JSON. The saved state covers
 * listings, reserved parts, the trade ledger, pending credits and pending returns. Serialize
 * copies each collection into flat records, and Apply clears all five collections and refills
 * them, skipping entries with blank ids and parts that fail validation. Reconcile works on the
 * same collections to make listings, reservations and player holdings agree. It cancels open
 * listings whose part is not reserved, sends reserved parts without an open listing back to a
 * seller, and releases reservations for parts found installed in a rig.
 */
using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>
/// Version marks the format; Apply accepts only 1 up to CurrentVersion.
/// </summary>
public sealed record UsedMarketSave(
    int Version,
    IReadOnlyList<SavedUsedListing> Listings,
    IReadOnlyList<SavedPart> Reserved,
    IReadOnlyList<SavedUsedTrade> Ledger,
    IReadOnlyList<SavedPendingCredit> PendingCredits,
    IReadOnlyList<SavedPendingReturn> PendingReturns);

public static class UsedMarketPersistence
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string MetaKey = "market";

    public static string Serialize(GameState state)
    {
        var market = state.Market;
        var save = new UsedMarketSave(
            CurrentVersion,
            market.Listings.Values.Select(l => new SavedUsedListing(l.Id, l.ItemId, l.SellerId, l.SellerAlias, l.CrewId, l.ToKasse, l.Price, l.Fee, l.ListedAtTick, l.Status.ToString(), l.TradeId)).ToArray(),
            market.Reserved.Values.Select(ToSaved).ToArray(),
            market.Ledger.Select(t => new SavedUsedTrade(t.Id, t.ListingId, t.ItemId, t.SellerId, t.BuyerId, t.Price, t.Fee, t.SellerProceeds, t.ToKasse, t.CrewId, t.Tick, t.Delivery)).ToArray(),
            market.PendingCredits.Where(p => p.Value > 0).Select(p => new SavedPendingCredit(p.Key, p.Value)).ToArray(),
            market.PendingReturns.Where(p => p.Value.Count > 0).Select(p => new SavedPendingReturn(p.Key, p.Value.Select(ToSaved).ToArray())).ToArray());
        return JsonSerializer.Serialize(save, Json);
    }

    public static void Apply(GameState state, string json)
    {
        var save = JsonSerializer.Deserialize<UsedMarketSave>(json, Json);
        // This check runs before anything is cleared, so a missing or out-of-range version leaves
        // the current market untouched.
        if (save is null || save.Version < 1 || save.Version > CurrentVersion)
            throw new InvalidOperationException("Nicht unterstützte Markt-Registerversion.");
        var market = state.Market;
        // Apply replaces the market rather than merging into it.
        market.Listings.Clear();
        market.Reserved.Clear();
        market.Ledger.Clear();
        market.PendingCredits.Clear();
        market.PendingReturns.Clear();
        // Each saved collection may be null when the JSON omits it, and it then counts as empty.
        // Duplicate part ids keep the last one read.
        foreach (var p in save.Reserved ?? Array.Empty<SavedPart>())
        {
            var part = FromSaved(p);
            if (part is not null) market.Reserved[part.Id] = part;
        }
        foreach (var s in save.Listings ?? Array.Empty<SavedUsedListing>())
        {
            if (string.IsNullOrWhiteSpace(s.Id) || string.IsNullOrWhiteSpace(s.ItemId)) continue;
            var status = Enum.TryParse<UsedListingStatus>(s.Status, true, out var parsed) ? parsed : UsedListingStatus.Cancelled;
            market.Listings[s.Id] = new UsedListing
            {
                Id = s.Id, ItemId = s.ItemId, SellerId = s.SellerId, SellerAlias = s.SellerAlias ?? "", CrewId = s.CrewId,
                ToKasse = s.ToKasse, Price = s.Price, Fee = s.Fee, ListedAtTick = s.ListedAtTick, Status = status, TradeId = s.TradeId,
            };
        }
        foreach (var t in save.Ledger ?? Array.Empty<SavedUsedTrade>())
        {
            if (string.IsNullOrWhiteSpace(t.Id)) continue;
            market.Ledger.Add(new UsedTrade
            {
                Id = t.Id, ListingId = t.ListingId, ItemId = t.ItemId, SellerId = t.SellerId, BuyerId = t.BuyerId,
                Price = t.Price, Fee = t.Fee, SellerProceeds = t.SellerProceeds, ToKasse = t.ToKasse, CrewId = t.CrewId,
                Tick = t.Tick, Delivery = t.Delivery ?? "stock",
            });
        }
        // Blank player ids and non-positive amounts are dropped.
        foreach (var p in save.PendingCredits ?? Array.Empty<SavedPendingCredit>()) if (!string.IsNullOrWhiteSpace(p.PlayerId) && p.Amount > 0) market.PendingCredits[p.PlayerId] = p.Amount;
        foreach (var p in save.PendingReturns ?? Array.Empty<SavedPendingReturn>())
        {
            if (string.IsNullOrWhiteSpace(p.PlayerId)) continue;
            // OfType discards the nulls FromSaved returns for invalid parts, and a player whose
            // parts are all invalid gets no entry.
            var items = (p.Items ?? Array.Empty<SavedPart>()).Select(FromSaved).OfType<PartItem>().ToList();
            if (items.Count > 0) market.PendingReturns[p.PlayerId] = items;
        }
    }

    public static void Reconcile(GameState state)
    {
        var market = state.Market;
        foreach (var l in market.Listings.Values.Where(l => l.Status == UsedListingStatus.Open).ToArray())
        {
            // An open listing stays open only while its part is reserved.
            if (market.Reserved.ContainsKey(l.ItemId)) continue;
            l.Status = UsedListingStatus.Cancelled;
        }
        // The keys are copied because the loop removes from Reserved. After the first loop, this
        // releases reserved parts with no open listing.
        foreach (var itemId in market.Reserved.Keys.ToArray())
        {
            if (market.Listings.Values.Any(l => l.Status == UsedListingStatus.Open && l.ItemId == itemId)) continue;
            var item = market.Reserved[itemId];
            market.Reserved.Remove(itemId);
            // The seller comes from the last matching listing in enumeration order. A part that no
            // listing names is removed from Reserved and returned to nobody.
            var sellerId = market.Listings.Values.LastOrDefault(l => l.ItemId == itemId)?.SellerId;
            if (sellerId is null) continue;
            ReturnToSeller(state, sellerId, item);
        }
        // A part installed in a rig cannot also be for sale, so it leaves the reservation and its
        // open listings are cancelled. Copies of still-reserved parts are then taken out of stock
        // and pickup.
        foreach (var p in state.Players.Values)
        {
            if (p.Rig is null) continue;
            foreach (var installed in p.Rig.Installed.Values)
            {
                if (!market.Reserved.ContainsKey(installed.Id)) continue;
                market.Reserved.Remove(installed.Id);
                foreach (var l in market.Listings.Values.Where(l => l.ItemId == installed.Id && l.Status == UsedListingStatus.Open))
                    l.Status = UsedListingStatus.Cancelled;
            }
            p.Rig.Stock.RemoveAll(i => market.Reserved.ContainsKey(i.Id));
            p.Pickup.RemoveAll(i => market.Reserved.ContainsKey(i.Id));
        }
    }

    /// <summary>
    /// The returned part goes to the first place with room: stock below 6, then pickup below 2,
    /// otherwise pending returns. For example, stock 6 and pickup 1 puts it in pickup, while stock
    /// 6 and pickup 2 queues it as pending.
    /// </summary>
    private static void ReturnToSeller(GameState state, string sellerId, PartItem item)
    {
        if (state.Players.TryGetValue(sellerId, out var p))
        {
            // When Alpha is null this step is skipped.
            state.Alpha?.Workshop.Ensure(p);
            if (p.Rig.Stock.Count < 6) { p.Rig.Stock.Add(item); return; }
            if (p.Pickup.Count < 2) { p.Pickup.Add(item); return; }
        }
        if (!state.Market.PendingReturns.TryGetValue(sellerId, out var list)) state.Market.PendingReturns[sellerId] = list = new List<PartItem>();
        // A pending return with the same part id is not added twice.
        if (list.All(i => i.Id != item.Id)) list.Add(item);
    }

    private static SavedPart ToSaved(PartItem i) => new(i.Id, i.Model, i.Slot.ToString(), i.Name, i.Value);
    /// <summary>
    /// A part loads only if its slot name parses, its id is not blank and its value is above zero;
    /// otherwise null.
    /// </summary>
    private static PartItem? FromSaved(SavedPart s) => !Enum.TryParse<PartSlot>(s.Slot, out var slot) || string.IsNullOrWhiteSpace(s.Id) || s.Value <= 0 ? null : new PartItem { Id = s.Id, Model = s.Model, Slot = slot, Name = s.Name, Value = s.Value };
}
