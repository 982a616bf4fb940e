/*
 * Tracks world credit flow per in-game hour by scanning every player's bank transactions, skipping
 * any already counted, and sorting each into inflow or outflow and into trade, loss or return
 * totals by contact name. View and Serialize both call Observe first, so reads and saves include
 * transactions added since the last call. Restore replaces the hourly buckets, seen keys and
 * running totals from JSON. View also adds live snapshots of owned upgrades and open market and
 * license listings, and Describe turns that view into text lines.
 */
using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>Persistenter Stand des Bilanz-Registers: Stunden, Zähler und bereits gesehene Buchungen.</summary>
public sealed record BilanzSave(
    int Version,
    IReadOnlyList<SavedHour> Hours,
    int Fills,
    int TradeVolume,
    int Losses,
    int Returns,
    IReadOnlyList<string> Seen);

/// <summary>
/// Grindfreier Einblick: Welt in Stunden, Herkunft (+) und Senken (-),
/// Handel/Verlust/Wiederkehr je Stunde. Normale Kontoereignisse versorgen das Register,
/// ohne Login-Prämie, Warteschlange oder verlängerte Wartezeit.
/// </summary>
public sealed class BilanzDesk
{
    public const int SaveVersion = 1;
    public const string MetaKey = "bilanz";
    public const string Note = "Beobachtung, kein Grind: keine Login-Prämie, "
        + "keine verlängerten Wartezeiten. Zahlen sind Playtest-Hypothesen.";
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, so the saved
    /// JSON does not use the records' PascalCase names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Aggregate for one absolute hour number; In and Out hold absolute amounts, Trades counts
    /// transactions, and the other fields sum credits.
    /// </summary>
    private sealed class HourBucket
    {
        public long Hour { get; set; }
        public int In { get; set; }
        public int Out { get; set; }
        public int Trades { get; set; }
        public int TradeVolume { get; set; }
        public int Losses { get; set; }
        public int Returns { get; set; }
    }

    private enum Flow { Other, Trade, Loss, Return }

    private readonly GameState _state;
    /// <summary>
    /// Buckets are created only when a transaction lands in that hour, so quiet hours are absent
    /// rather than zero.
    /// </summary>
    private readonly Dictionary<long, HourBucket> _hours = new();
    /// <summary>
    /// Holds the keys of every ingested transaction; it makes Observe idempotent and is saved, so a
    /// restored register does not count old history again.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public int Fills { get; private set; }
    public int TradeVolume { get; private set; }
    public int Losses { get; private set; }
    public int Returns { get; private set; }

    public BilanzDesk(GameState state) => _state = state;

    /// <summary>
    /// Absolute hour since world start, e.g. day 3, hour 5 gives 3 * 24 + 5 = 77.
    /// </summary>
    public long CurrentHour => _state.World.Day * 24L + _state.World.Hour;

    /// <summary>Zieht neue reale Kontobewegungen nach; Herkunft ist stabil und idempotent.</summary>
    public void Observe()
    {
        foreach (var player in _state.Players.Values)
        {
            // The list position goes into the key, so two transactions with equal tick, contact
            // and amount stay distinct; keys stay stable only while the list is appended to and
            // never reordered.
            int ordinal = 0;
            foreach (var tx in player.Bank.Transactions)
            {
                string key = $"{player.Id}|{tx.Tick}|{tx.Contact}|{tx.Amount}|{ordinal++}";
                if (!_seen.Add(key)) continue;
                // The bucket comes from the transaction's own tick, not from when Observe happens
                // to run.
                Ingest(tx, CurrentHourFor(tx.Tick));
            }
        }
    }

    public BilanzDto View(string viewer)
    {
        Observe();
        long hour = CurrentHour;
        // The viewer's own figures are recomputed from their transactions rather than read from
        // buckets; an unknown viewer gets zeros.
        var own = OwnHour(viewer, hour);
        // The twelve most recent hours that have buckets, newest first; Net is In minus Out, e.g.
        // In 50 and Out 80 give -30.
        var hours = _hours.Values
            .OrderByDescending(h => h.Hour).Take(12)
            .Select(h => new HourBucketDto(h.Hour, h.In, h.Out, h.In - h.Out,
                h.Trades, h.TradeVolume, h.Losses, h.Returns))
            .ToArray();
        return new BilanzDto(hour, own.Net, own.In, own.Out, hours,
            SnapshotUpgrades(), OpenListings(), OpenVolume(),
            Fills, TradeVolume, Losses, Returns, Note);
    }

    public IReadOnlyList<string> Describe(Player player)
    {
        var v = View(player.Id);
        var lines = new List<string>
        {
            $"BILANZ / Stunde {v.Hour} · eigenes Netto {v.OwnHourNet} CR "
            + $"(ein {v.OwnHourIn} / aus {v.OwnHourOut})",
            $"Welt: Handel offen {v.OpenListings} ({v.OpenVolume} CR) · "
            + $"erfüllt {v.Fills} / Volumen {v.TradeVolume} CR · "
            + $"Verlust {v.Losses} · Wiederkehr {v.Returns}",
            v.Note,
        };
        // The distribution line appears only when at least one upgrade was counted.
        if (v.Upgrades.Count > 0) lines.Add("Verteilung: "
            + string.Join(" · ", v.Upgrades.Select(u => $"{u.Id} {u.Count}")));
        // Hours are newest first, so this shows the four most recent active hours.
        foreach (var h in v.Hours.Take(4))
            lines.Add($"  h{h.Hour}: netto {h.Net} · Handel {h.Trades}/{h.TradeVolume} · "
                + $"Verlust {h.Losses} · Wiederkehr {h.Returns}");
        return lines;
    }

    public string Serialize()
    {
        Observe();
        // Hours in ascending order and seen keys in ordinal order make the same state always
        // serialize to the same text.
        var hours = _hours.Values.OrderBy(h => h.Hour)
            .Select(h => new SavedHour(h.Hour, h.In, h.Out, h.Trades, h.TradeVolume, h.Losses, h.Returns))
            .ToArray();
        return JsonSerializer.Serialize(new BilanzSave(SaveVersion, hours, Fills,
            TradeVolume, Losses, Returns, _seen.Order(StringComparer.Ordinal).ToArray()), Json);
    }

    public void Restore(string json)
    {
        var save = JsonSerializer.Deserialize<BilanzSave>(json, Json);
        // A JSON literal null deserializes to null; this check and any parse error throw before
        // anything is cleared, so a failed restore leaves the register unchanged.
        if (save is null || save.Version is < 1 or > SaveVersion)
            throw new InvalidOperationException("Nicht unterstützte Bilanz-Registerversion.");
        _hours.Clear();
        _seen.Clear();
        // Missing arrays count as empty; if an hour appears twice, the later entry wins.
        foreach (var h in save.Hours ?? [])
            _hours[h.Hour] = new HourBucket { Hour = h.Hour, In = h.In, Out = h.Out,
                Trades = h.Trades, TradeVolume = h.TradeVolume,
                Losses = h.Losses, Returns = h.Returns };
        foreach (var k in save.Seen ?? []) if (!string.IsNullOrWhiteSpace(k)) _seen.Add(k);
        // Negative saved totals are clamped to zero.
        Fills = Math.Max(0, save.Fills);
        TradeVolume = Math.Max(0, save.TradeVolume);
        Losses = Math.Max(0, save.Losses);
        Returns = Math.Max(0, save.Returns);
    }

    private void Ingest(BankTransaction tx, long hour)
    {
        var bucket = Bucket(hour);
        int amount = Math.Abs(tx.Amount);
        // Direction "Von" counts as incoming even when the amount is not positive, e.g. Amount -40
        // with "Von" adds 40 to In.
        bool incoming = tx.Amount > 0 || tx.Direction.Equals("Von", StringComparison.OrdinalIgnoreCase);
        if (incoming) bucket.In += amount; else bucket.Out += amount;
        switch (Classify(tx.Contact, incoming))
        {
            case Flow.Trade: bucket.Trades++; bucket.TradeVolume += amount;
                // A trade of 100 in either direction adds 1 to the bucket's Trades and 100 to its
                // volume, but only an incoming one also raises Fills by 1 and TradeVolume by 100.
                if (incoming) { Fills++; TradeVolume += amount; }
                break;
            case Flow.Loss: bucket.Losses += amount; Losses += amount; break;
            case Flow.Return: bucket.Returns += amount; Returns += amount; break;
        }
    }

    // Einordnung nach Kontaktname: Handel, Verlust (nur abgehend) oder Wiederkehr (nur eingehend).
    private static Flow Classify(string contact, bool incoming)
    {
        // Matching is by case-insensitive substring, and trade is tested first, so a contact that
        // contains both a trade word and a loss word counts as trade.
        if (Contains(contact, "Gebrauchtmarkt", "Lizenzmarkt", "NPC-Rückkauf", "Tausch")) return Flow.Trade;
        if (!incoming && Contains(contact, "Recovery", "Wiederherstellung", "Revier",
                "Fahndung", "Knast")) return Flow.Loss;
        if (incoming && Contains(contact, "Einsatz", "Auszahlung", "Risiko", "Honorar", "Alpha")) return Flow.Return;
        return Flow.Other;
    }

    private static bool Contains(string contact, params string[] keys) =>
        keys.Any(k => contact.Contains(k, StringComparison.OrdinalIgnoreCase));

    private HourBucket Bucket(long hour)
    {
        if (!_hours.TryGetValue(hour, out var bucket))
            _hours[hour] = bucket = new HourBucket { Hour = hour };
        return bucket;
    }

    private long CurrentHourFor(long tick)
    {
        // Ticks per hour are 6 without Alpha and 60 with it, so tick 125 maps to hour 20 or hour
        // 2. Ticks of zero or less go to the current hour, which keeps moving as the world
        // advances.
        int perHour = _state.Alpha is null ? 6 : 60;
        return tick <= 0 ? CurrentHour : tick / Math.Max(1, perHour);
    }

    private (int In, int Out, int Net) OwnHour(string viewer, long hour)
    {
        if (!_state.Players.TryGetValue(viewer, out var player)) return (0, 0, 0);
        int incoming = 0, outgoing = 0;
        foreach (var tx in player.Bank.Transactions)
        {
            if (CurrentHourFor(tx.Tick) != hour) continue;
            int amount = Math.Abs(tx.Amount);
            if (tx.Amount > 0 || tx.Direction.Equals("Von", StringComparison.OrdinalIgnoreCase)) incoming += amount;
            else outgoing += amount;
        }
        return (incoming, outgoing, incoming - outgoing);
    }

    // Nur sichtbare Bestände und Console-Setup zählen: kein eigener Sessionzähler als Meta-Belohnung.
    private IReadOnlyList<UpgradeShareDto> SnapshotUpgrades()
    {
        // Ids are compared case-insensitively, and Kind keeps the most recent source, so one id
        // coming from two sources merges into one entry with the last kind.
        var counts = new Dictionary<string, (string Kind, int Count)>(StringComparer.OrdinalIgnoreCase);
        void Add(string id, string kind)
        {
            if (counts.TryGetValue(id, out var kept)) counts[id] = (kind, kept.Count + 1);
            else counts[id] = (kind, 1);
        }
        foreach (var player in _state.Players.Values)
        {
            if (player.Rig is { } rig)
                foreach (var part in rig.Installed.Values) Add(part.Model, "rig");
            foreach (var model in player.CraftedModules) Add(model, "module");
            foreach (var card in player.Cards) Add(card, "card");
            // A null or empty cosmetic is not counted.
            if (player.WornCosmetic is { Length: > 0 } look) Add(look, "theme");
        }
        foreach (var server in _state.Servers.Values)
            Add(string.IsNullOrWhiteSpace(server.Model) ? "standard" : server.Model, "rack");
        return counts.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Select(p => new UpgradeShareDto(p.Key, p.Value.Kind, p.Value.Count)).ToArray();
    }

    /// <summary>
    /// Counts open listings from both the used market and the license market.
    /// </summary>
    private int OpenListings() =>
        _state.Market.Listings.Values.Count(l => l.Status == UsedListingStatus.Open)
        + _state.Licenses.Listings.Values.Count(l => l.Status == UsedListingStatus.Open);
    /// <summary>
    /// Sums the asking prices of those same open listings.
    /// </summary>
    private int OpenVolume() =>
        _state.Market.Listings.Values.Where(l => l.Status == UsedListingStatus.Open).Sum(l => l.Price)
        + _state.Licenses.Listings.Values.Where(l => l.Status == UsedListingStatus.Open).Sum(l => l.Price);
}
