/*
 * Saves the license register of a GameState as versioned JSON, rebuilds it from such JSON, and
 * brings the loaded register back into a consistent state. Serialize turns grants, market
 * listings, the trade ledger, swap deals, the swap ledger, reserved parts and positive pending
 * credits into flat record arrays, writing enums as their names. Apply checks the version, clears
 * all seven collections and refills them, skipping rows without an id and replacing unreadable
 * enums or missing strings with defaults. Reconcile then works on whatever is in the register: it
 * cancels open listings and deals whose items are gone, returns reservations nothing points to any
 * more to Active, and hands every player to the desk for crafting and migration.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace BlackHatCity.Core
{
    /// <summary>
    /// Die Nutzungsregister überleben den Speicherstand: Lizenzregal, Markt-Angebote, Ledger, Swaps,
    /// reservierte Teile und ausstehende Gutschriften.
    /// </summary>
    public static class LicensePersistence
    {
        /// <summary>
        /// Apply accepts only saves whose version lies between 1 and this value and throws for
        /// anything else.
        /// </summary>
        public const int CurrentVersion = 1;
        public const string MetaKey = "licenses";

        /// <summary>
        /// Web defaults write camelCase property names and read them case-insensitively, so the
        /// JSON field names differ from the C# property names.
        /// </summary>
        private static readonly JsonSerializerOptions Json =
            new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Enums are stored by name rather than by number. Installs are sorted so that the same set
        /// always gives the same output, and pending credits of zero or less are not written at
        /// all.
        /// </summary>
        public static string Serialize(GameState state)
        {
            var L = state.Licenses;
            var save = new LicenseSave(CurrentVersion,
                L.Grants.Values.Select(g => new SavedLicenseGrant(g.Id, g.PackageId, g.Model.ToString(),
                    g.AuthorId, g.AuthorLabel, g.PublisherId, g.PublisherLabel, g.Version, g.Audit.ToString(),
                    g.HolderKind.ToString(), g.HolderId, g.Status.ToString(), g.Transferable, g.Sellable,
                    g.Copyable, g.ConcurrentSeats, g.Installs.Order().ToArray(), g.OriginLicenseId, g.CreatedAtTick)).ToArray(),
                L.Listings.Values.Select(l => new SavedLicenseListing(l.Id, l.LicenseId, l.SellerId, l.SellerAlias,
                    l.CrewId, l.ToKasse, l.Price, l.Fee, l.ListedAtTick, l.Status.ToString(), l.TradeId)).ToArray(),
                L.Ledger.Select(t => new SavedLicenseTrade(t.Id, t.ListingId, t.LicenseId, t.SellerId, t.BuyerId,
                    t.Price, t.Fee, t.SellerProceeds, t.ToKasse, t.CrewId, t.Tick)).ToArray(),
                L.Swaps.Values.Select(d => new SavedSwapDeal(d.Id, d.Version, d.LeftPlayerId, d.RightPlayerId,
                    d.Left == null ? null : new SavedSwapSide(d.Left.PlayerId, d.Left.Kind.ToString(), d.Left.ItemId, d.Left.Label),
                    d.Right == null ? null : new SavedSwapSide(d.Right.PlayerId, d.Right.Kind.ToString(), d.Right.ItemId, d.Right.Label),
                    d.LeftConfirmedVersion, d.RightConfirmedVersion,
                    d.Status.ToString(), d.TradeId, d.CreatedAtTick)).ToArray(),
                L.SwapLedger.Select(t => new SavedSwapTrade(t.Id, t.DealId, t.Version, t.LeftPlayerId, t.RightPlayerId,
                    t.LeftKind, t.LeftItemId, t.RightKind, t.RightItemId, t.Tick)).ToArray(),
                L.ReservedParts.Values.Select(p => new SavedPart(p.Id, p.Model, p.Slot.ToString(), p.Name, p.Value)).ToArray(),
                L.PendingCredits.Where(p => p.Value > 0).Select(p => new SavedPendingCredit(p.Key, p.Value)).ToArray());
            return JsonSerializer.Serialize(save, Json);
        }

        /// <summary>
        /// The version check and JSON parsing both happen before anything is cleared, so a rejected
        /// or malformed save throws and leaves the current register unchanged.
        /// </summary>
        public static void Apply(GameState state, string json)
        {
            var save = JsonSerializer.Deserialize<LicenseSave>(json, Json);
            if (save == null || save.Version < 1 || save.Version > CurrentVersion)
                throw new InvalidOperationException("Nicht unterstützte Lizenz-Registerversion.");
            var L = state.Licenses;
            // Every collection is emptied first, so nothing from the previous state survives.
            // Dictionary rows with a duplicate id overwrite earlier ones (last wins), while the
            // two ledger lists keep every row in saved order.
            L.Grants.Clear(); L.Listings.Clear(); L.Ledger.Clear(); L.Swaps.Clear();
            L.SwapLedger.Clear(); L.ReservedParts.Clear(); L.PendingCredits.Clear();
            foreach (var row in save.Grants ?? Array.Empty<SavedLicenseGrant>()) {
                // Only grants keep no fallback for the model. A row with a blank id, a blank
                // package id or an unknown model is dropped entirely.
                if (string.IsNullOrWhiteSpace(row.Id) || string.IsNullOrWhiteSpace(row.PackageId)) continue;
                if (!Enum.TryParse<LicenseModel>(row.Model, true, out var model)) continue;
                // Fallbacks: a version of 0 or less becomes 1, an unknown audit becomes Unchecked,
                // an unknown holder kind becomes Player, and an unknown status becomes Revoked.
                // Null label and id strings become empty strings.
                var grant = new LicenseGrant {
                    Id = row.Id, PackageId = row.PackageId, Model = model, AuthorId = row.AuthorId ?? "",
                    AuthorLabel = row.AuthorLabel ?? "", PublisherId = row.PublisherId ?? "",
                    PublisherLabel = row.PublisherLabel ?? "", Version = row.Version <= 0 ? 1 : row.Version,
                    Audit = Enum.TryParse<AuditStatus>(row.Audit, true, out var audit) ? audit : AuditStatus.Unchecked,
                    HolderKind = Enum.TryParse<HolderKind>(row.HolderKind, true, out var kind) ? kind : HolderKind.Player,
                    HolderId = row.HolderId ?? "", Status = Enum.TryParse<LicenseStatus>(row.Status, true, out var status) ? status : LicenseStatus.Revoked,
                    Transferable = row.Transferable, Sellable = row.Sellable, Copyable = row.Copyable,
                    ConcurrentSeats = row.ConcurrentSeats, OriginLicenseId = row.OriginLicenseId, CreatedAtTick = row.CreatedAtTick
                };
                // Blank install entries are skipped rather than stored.
                foreach (var install in row.Installs ?? Array.Empty<string>()) if (!string.IsNullOrWhiteSpace(install)) grant.Installs.Add(install);
                L.Grants[grant.Id] = grant;
            }
            foreach (var row in save.Listings ?? Array.Empty<SavedLicenseListing>()) {
                if (string.IsNullOrWhiteSpace(row.Id)) continue;
                // An unreadable listing status becomes Cancelled. LicenseId, SellerId and CrewId
                // are copied as they are and may stay null.
                var status = Enum.TryParse<UsedListingStatus>(row.Status, true, out var st) ? st : UsedListingStatus.Cancelled;
                L.Listings[row.Id] = new LicenseListing { Id = row.Id, LicenseId = row.LicenseId, SellerId = row.SellerId,
                    SellerAlias = row.SellerAlias ?? "", CrewId = row.CrewId, ToKasse = row.ToKasse, Price = row.Price,
                    Fee = row.Fee, ListedAtTick = row.ListedAtTick, Status = status, TradeId = row.TradeId };
            }
            // Trades are not checked against listings or grants. Only a blank id removes a row.
            foreach (var row in save.Ledger ?? Array.Empty<SavedLicenseTrade>()) {
                if (string.IsNullOrWhiteSpace(row.Id)) continue;
                L.Ledger.Add(new LicenseTrade { Id = row.Id, ListingId = row.ListingId, LicenseId = row.LicenseId,
                    SellerId = row.SellerId, BuyerId = row.BuyerId, Price = row.Price, Fee = row.Fee,
                    SellerProceeds = row.SellerProceeds, ToKasse = row.ToKasse, CrewId = row.CrewId, Tick = row.Tick });
            }
            foreach (var row in save.Swaps ?? Array.Empty<SavedSwapDeal>()) {
                if (string.IsNullOrWhiteSpace(row.Id)) continue;
                var status = Enum.TryParse<SwapStatus>(row.Status, true, out var st) ? st : SwapStatus.Cancelled;
                // A deal version below 1 is raised to 1, while the confirmed versions are copied
                // unchanged. FromSide turns a missing or itemless side into null.
                L.Swaps[row.Id] = new SwapDeal { Id = row.Id, Version = Math.Max(1, row.Version),
                    LeftPlayerId = row.LeftPlayerId, RightPlayerId = row.RightPlayerId, Left = FromSide(row.Left),
                    Right = FromSide(row.Right), LeftConfirmedVersion = row.LeftConfirmedVersion,
                    RightConfirmedVersion = row.RightConfirmedVersion, Status = status, TradeId = row.TradeId,
                    CreatedAtTick = row.CreatedAtTick };
            }
            foreach (var row in save.SwapLedger ?? Array.Empty<SavedSwapTrade>()) {
                if (string.IsNullOrWhiteSpace(row.Id)) continue;
                L.SwapLedger.Add(new SwapTrade { Id = row.Id, DealId = row.DealId, Version = row.Version,
                    LeftPlayerId = row.LeftPlayerId, RightPlayerId = row.RightPlayerId, LeftKind = row.LeftKind,
                    LeftItemId = row.LeftItemId, RightKind = row.RightKind, RightItemId = row.RightItemId, Tick = row.Tick });
            }
            // FromSavedPart returns null for unusable rows, and those are left out.
            foreach (var row in save.ReservedParts ?? Array.Empty<SavedPart>()) {
                var part = FromSavedPart(row);
                if (part != null) L.ReservedParts[part.Id] = part;
            }
            // This uses the same filter as Serialize: a blank player id or an amount of zero or
            // less is dropped, and a repeated player id keeps its last amount.
            foreach (var credit in save.PendingCredits ?? Array.Empty<SavedPendingCredit>())
                if (!string.IsNullOrWhiteSpace(credit.PlayerId) && credit.Amount > 0)
                    L.PendingCredits[credit.PlayerId] = credit.Amount;
        }

        /// <summary>Fängt das abgebildete Registerbild ab: gelöste Angebote/Deals geben Reservierungen frei.</summary>
        public static void Reconcile(GameState state)
        {
            var L = state.Licenses;
            // An open listing stays open only if its grant exists and is still Reserved. This step
            // runs first, so listings cancelled here no longer count as postings in the next step.
            foreach (var listing in L.Listings.Values.Where(l => l.Status == UsedListingStatus.Open).ToArray()) {
                if (L.Grants.TryGetValue(listing.LicenseId, out var g) && g.Status == LicenseStatus.Reserved) continue;
                listing.Status = UsedListingStatus.Cancelled;
            }
            // A Reserved grant goes back to Active unless an open listing or an open swap deal
            // still names its id. The deal check compares ItemId on either side, whatever the
            // side's kind.
            foreach (var grant in L.Grants.Values.Where(g => g.Status == LicenseStatus.Reserved).ToArray()) {
                var havePosting = L.Listings.Values.Any(l => l.Status == UsedListingStatus.Open && l.LicenseId == grant.Id);
                var haveDeal = L.Swaps.Values.Any(d => d.Status == SwapStatus.Open &&
                    (d.Left?.ItemId == grant.Id || d.Right?.ItemId == grant.Id));
                if (havePosting || haveDeal) continue;
                grant.Status = LicenseStatus.Active;
            }
            // An open deal is cancelled when either of its non-null sides fails SideExists; a null
            // side counts as present. The desk release only happens when state.Alpha is set.
            foreach (var deal in L.Swaps.Values.Where(d => d.Status == SwapStatus.Open).ToArray()) {
                var left = deal.Left == null || SideExists(state, deal.Left);
                var right = deal.Right == null || SideExists(state, deal.Right);
                if (left && right) continue;
                deal.Status = SwapStatus.Cancelled;
                var desk = state.Alpha?.Licenses;
                if (desk != null) { desk.ReleaseDealSide(deal.LeftPlayerId, deal.Left); desk.ReleaseDealSide(deal.RightPlayerId, deal.Right); }
            }
            // Every player runs through EnsureCrafted. Migrate only runs when state.Alpha is not
            // null.
            foreach (var p in state.Players.Values) {
                LicenseDesk.EnsureCrafted(p);
                state.Alpha?.Licenses.Migrate(p);
            }
        }

        /// <summary>
        /// A license side exists only while its grant is Active or Reserved. Any other kind exists
        /// if its id is among the reserved parts or in any player's rig stock or pickup list; a
        /// player without a rig is checked on pickup alone.
        /// </summary>
        private static bool SideExists(GameState state, SwapSide side)
            => side.Kind == SwapItemKind.License
                ? state.Licenses.Grants.TryGetValue(side.ItemId, out var g) && g.Status is LicenseStatus.Active or LicenseStatus.Reserved
                : state.Licenses.ReservedParts.ContainsKey(side.ItemId) ||
                  state.Players.Values.Any(p => (p.Rig?.Stock.Any(i => i.Id == side.ItemId) ?? false) ||
                                                p.Pickup.Any(i => i.Id == side.ItemId));

        /// <summary>
        /// Returns null for a missing side or one with a blank ItemId. An unknown kind becomes
        /// License, and a null label becomes empty.
        /// </summary>
        private static SwapSide FromSide(SavedSwapSide? s)
            => s == null || string.IsNullOrWhiteSpace(s.ItemId) ? null : new SwapSide
            { PlayerId = s.PlayerId, Kind = Enum.TryParse<SwapItemKind>(s.Kind, true, out var k) ? k : SwapItemKind.License, ItemId = s.ItemId, Label = s.Label ?? "" };

        /// <summary>
        /// Unlike the other enums, the slot is parsed case-sensitively, so a slot name that differs
        /// only in case rejects the part. A blank id or a value of 0 or less also yields null.
        /// </summary>
        private static PartItem FromSavedPart(SavedPart s)
            => !Enum.TryParse<PartSlot>(s.Slot, out var slot) || string.IsNullOrWhiteSpace(s.Id) || s.Value <= 0
                ? null : new PartItem { Id = s.Id, Model = s.Model, Slot = slot, Name = s.Name, Value = s.Value };
    }
}
