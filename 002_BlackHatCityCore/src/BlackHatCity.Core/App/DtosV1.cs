/*
 * Manages a player's hardware rig and lists the risk-item ids and kinds. Ensure creates the rig on
 * first use and fills every empty slot from the current laptop stats. Apply then recomputes the
 * laptop stats from the installed parts. Buy charges money and puts a new part into stock, which
 * holds up to 6 parts. Install swaps a stock part with the installed one and moves the old part
 * back to stock. UpgradeNext chains Buy and Install for each affected slot. Describe and ToDto
 * only read the rig, except that Describe may call Ensure first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BlackHatCity.Core;

/// <summary>
/// ToDto always passes 6 as StockCapacity, the same limit Buy and UpgradeNext enforce.
/// </summary>
public sealed record RigDto(
    IReadOnlyList<RigPartDto> Installed,
    IReadOnlyList<RigPartDto> Stock,
    IReadOnlyList<RigOfferDto> Offers,
    int StockCapacity);

public sealed class RigWorkshop
{
    private readonly GameState _state;
    /// <summary>
    /// Optional listener that gets an event name, the player and key/value pairs after a successful
    /// buy or install; when it is null, nothing is notified.
    /// </summary>
    public Action<string, Player, (string, object)[]>? Emit { get; set; }
    public RigWorkshop(GameState state) => _state = state;

    public void Ensure(Player p)
    {
        // Each missing slot is seeded from the laptop value the player has now, so old stats carry
        // over. This must happen before Apply, which overwrites those laptop values.
        p.Rig ??= new();
        foreach (var slot in Enum.GetValues<PartSlot>())
            if (!p.Rig.Installed.ContainsKey(slot))
                p.Rig.Installed[slot] = RigCatalog.Migrated(p.Id, slot, CurrentLaptopValue(p, slot));
        Apply(p);
    }
    /// <summary>
    /// Network and any other slot fall to the default arm and read DownloadSpeed.
    /// </summary>
    private static int CurrentLaptopValue(Player p, PartSlot slot) => slot switch
    {
        PartSlot.Cpu => p.Laptop.Cpu, PartSlot.Ram => p.Laptop.Ram,
        PartSlot.Storage => p.Laptop.StorageMb, _ => p.Laptop.DownloadSpeed,
    };

    /// <summary>Die wirksamen Laptop-Werte sind reine Projektion aus den eingebauten Teilen.</summary>
    public static void Apply(Player p)
    {
        var rig = p.Rig;
        if (rig is null) return;
        p.Laptop.Cpu = Unlocks.EffectiveValue(p, PartSlot.Cpu);
        p.Laptop.Ram = Unlocks.EffectiveValue(p, PartSlot.Ram);
        p.Laptop.StorageMb = Unlocks.EffectiveValue(p, PartSlot.Storage);
        // Download speed is the network part's effective value plus the card bonus, so it can
        // exceed the part's own value.
        p.Laptop.DownloadSpeed = Unlocks.EffectiveValue(p, PartSlot.Network) + CardCatalog.DownloadBonus(p);
        // Apply only adds monitor_bypass and never removes it, so it stays after the CPU later
        // drops below 4.
        if (p.Laptop.Cpu >= 4) p.Software.Add("monitor_bypass");
    }

    public (bool Ok, string Message) Buy(Player p, string model)
    {
        if (p.Rig is null) Ensure(p);
        var offer = RigCatalog.Find(model);
        if (offer is null || !offer.ForSale) return (false, "Kein solches Angebot. rig zeigt Modelle und Preise.");
        var need = Unlocks.FeatureForPart(offer.Model);
        if (need.Length > 0 && !Unlocks.Allow(p, need, out var lockMessage)) return (false, lockMessage);
        // The stock limit is checked before the money check, so a full stock rejects the purchase
        // without charging anything.
        if (p.Rig!.Stock.Count >= 6)
            return (false, $"Lager voll ({6} Teile). Erst ein Teil einbauen; das ausgebaute nimmt dann den Platz.");
        if (p.Money < offer.Price) return (false, $"Du brauchst {offer.Price} CR für {offer.Name}.");
        p.Money -= offer.Price;
        // The price is booked as a negative amount at the current world tick.
        p.Bank.Record("An", "Rig-Werkstatt", p.AccountNumber.ToString(), -offer.Price, _state.World.Tick);
        // Each purchase gets a new GUID id, so two parts of the same model in stock stay
        // distinguishable.
        var item = new PartItem { Id = Guid.NewGuid().ToString("N"), Model = offer.Model, Slot = offer.Slot, Name = offer.Name, Value = offer.Value };
        p.Rig.Stock.Add(item);
        Emit?.Invoke("upgrade", p, new (string, object)[] { new("upgrade", offer.Model), new("cost", offer.Price), new("money", p.Money), new("item", item.Id) });
        return (true, $"{offer.Name} gekauft (−{offer.Price} CR). Liegt im Lager ({p.Rig.Stock.Count}/{6}); rig install {offer.Model} baut es ein.");
    }

    public (bool Ok, string Message) Install(Player p, string idOrModel)
    {
        if (p.Rig is null) Ensure(p);
        var rig = p.Rig!;
        // A match on id wins over a match on model, and a model match takes the first stock item
        // of that model.
        var part = rig.Stock.FirstOrDefault(i => i.Id.Equals(idOrModel, StringComparison.OrdinalIgnoreCase))
                   ?? rig.Stock.FirstOrDefault(i => i.Model.Equals(idOrModel, StringComparison.OrdinalIgnoreCase));
        if (part is null)
        {
            // Checks the installed parts too, only to give a clearer message when the part is
            // already fitted.
            if (rig.Installed.Values.Any(i => i.Id.Equals(idOrModel, StringComparison.OrdinalIgnoreCase)
                                           || i.Model.Equals(idOrModel, StringComparison.OrdinalIgnoreCase)))
                return (false, "Dieses Teil ist bereits eingebaut.");
            return (false, "Kein solches Teil im Lager. rig zeigt Lager und Einbauplätze.");
        }
        if (p.Processes.Count > 0)
            return (false, "Erst laufende Prozesse beenden (ps / stop), dann umbauen: ihre CPU- und RAM-Budgets würden sonst ungültig.");
        var featureNeed = Unlocks.FeatureForPart(part.Model);
        // A part whose feature is locked may stay in stock but is refused here unless
        // MayUsePerformance or Allow permits it.
        if (featureNeed.Length > 0 && !Unlocks.MayUsePerformance(p, part)
            && !Unlocks.Allow(p, featureNeed, out var lockMessage))
            return (false, "Dieses Teil liegt im Lager (Halteregel), liefert aber keine Leistung. " + lockMessage);
        // Example: with 600 MB used, a 512 MB drive is refused, while a 1024 MB drive passes.
        if (part.Slot == PartSlot.Storage && p.DiskUsedMb > part.Value)
            return (false, $"Speicher belegt: {p.DiskUsedMb} MB passen nicht auf {part.Name} ({part.Value} MB). Erst Dateien löschen.");
        // before is read while the old part is still installed, so the message and event show the
        // old value next to the new one.
        var old = rig.Installed.GetValueOrDefault(part.Slot);
        var before = rig.ValueOf(part.Slot);
        // The swap removes one part from stock and adds at most one back, so stock never grows and
        // Install needs no capacity check.
        rig.Stock.Remove(part);
        rig.Installed[part.Slot] = part;
        if (old is not null) rig.Stock.Add(old);
        Apply(p);
        Emit?.Invoke("rig_install", p, new (string, object)[] { new("slot", part.Slot.ToString()), new("model", part.Model), new("item", part.Id),
            new("replaced", old?.Model), new("before", before), new("after", part.Value) });
        var unit = RigCatalog.Unit(part.Slot);
        return (true, $"{part.Name} eingebaut: {RigCatalog.Label(part.Slot)} {before} → {part.Value} {unit}."
            + (old is null ? "" : $" {old.Name} liegt im Lager."));
    }

    public (bool Ok, string Message) UpgradeNext(Player p, string kind)
    {
        if (p.Rig is null) Ensure(p);
        // cpu upgrades CPU and RAM together. Any unlisted kind gives an empty array and returns
        // the usage text.
        var slots = kind switch { "cpu" => new[] { PartSlot.Cpu, PartSlot.Ram }, "link" => new[] { PartSlot.Network },
            "disk" => new[] { PartSlot.Storage }, _ => Array.Empty<PartSlot>() };
        if (slots.Length == 0) return (false, "op upgrade cpu | link | disk | relay — oder rig für einzelne Teile.");
        // Each slot gets the next offer above its current value. If any slot has none, the whole
        // upgrade is refused.
        var orders = slots.Select(s => RigCatalog.NextAbove(s, p.Rig!.ValueOf(s))).ToArray();
        if (orders.Any(w => w is null)) return (false, "Alpha-Ausbaustufe erreicht.");
        // Example: CPU at 300 CR plus RAM at 200 CR means 500 CR is checked up front, before
        // anything is bought.
        var cost = orders.Sum(w => w!.Price);
        if (p.Money < cost) return (false, $"Du brauchst {cost} CR für dieses Upgrade.");
        if (p.Processes.Count > 0) return (false, "Erst laufende Prozesse beenden (ps / stop), dann umbauen.");
        // Each Buy briefly adds one part to stock, and each Install returns the replaced part to
        // stock. Example: 5 parts plus 2 orders makes 7, which is over 6, so the upgrade is
        // refused.
        if (p.Rig!.Stock.Count + orders.Length > 6)
            return (false, $"Lager voll ({6} Teile): die ausgebauten Teile hätten keinen Platz.");
        // Each part is bought and installed at once. If one step fails, its message is returned,
        // and orders finished earlier in the loop stay applied.
        foreach (var order in orders)
        {
            var bought = Buy(p, order!.Model);
            if (!bought.Ok) return bought;
            var fitted = Install(p, order.Model);
            if (!fitted.Ok) return fitted;
        }
        return (true, $"Upgrade eingebaut (−{cost} CR). CPU {p.Laptop.Cpu} / RAM {p.Laptop.Ram} / Download {p.Laptop.DownloadSpeed} MB/s"
            + $" / Disk {p.Laptop.StorageMb} MB. Ausgebaute Teile liegen im Lager.");
    }

    /// <summary>Textausgabe für `rig` ohne Argument.</summary>
    public IReadOnlyList<string> Describe(Player p)
    {
        if (p.Rig is null) Ensure(p);
        var rig = p.Rig!;
        var lines = new List<string> { "RIG-WERKSTATT / rig buy [Modell] · rig install [Modell|Id]" };
        foreach (var slot in Enum.GetValues<PartSlot>())
        {
            // The indexer relies on Ensure having filled every slot.
            var part = rig.Installed[slot];
            // Only offers above the installed value are shown, and offers with a locked feature
            // get a [gesperrt] marker.
            var next = string.Join(", ", RigCatalog.Offers(slot).Where(o => o.Value > part.Value)
                .Select(o =>
                {
                    var feature = Unlocks.FeatureForPart(o.Model);
                    var locked = feature.Length > 0 && !Unlocks.Check(p, feature).Allowed ? " [gesperrt]" : "";
                    return $"{o.Model} {o.Value} {o.Unit} {o.Price} CR{locked}";
                }));
            lines.Add($"{RigCatalog.Label(slot),-9} {part.Name} ({part.Value} {RigCatalog.Unit(slot)}) · Angebot: {(next.Length == 0 ? "Ausbaustufe erreicht" : next)}");
        }
        lines.Add(rig.Stock.Count == 0 ? $"Lager leer (0/{6})."
            : $"Lager ({rig.Stock.Count}/{6}): " + string.Join(", ", rig.Stock.Select(i => i.Name + " [" + i.Model + "]")));
        return lines;
    }

    public static RigDto? ToDto(Player p)
    {
        var rig = p.Rig;
        if (rig is null) return null;
        // Local mapper shared by installed and stock parts; the flag tells the two lists apart.
        static RigPartDto D(PartItem i, bool installed) => new(i.Id, i.Slot.ToString(), i.Model, i.Name, i.Value, RigCatalog.Unit(i.Slot), installed);
        return new RigDto(
            Enum.GetValues<PartSlot>().Where(rig.Installed.ContainsKey).Select(s => D(rig.Installed[s], true)).ToArray(),
            rig.Stock.Select(i => D(i, false)).ToArray(),
            Enum.GetValues<PartSlot>().SelectMany(s => RigCatalog.Offers(s).Select(o =>
            {
                var feature = Unlocks.FeatureForPart(o.Model);
                var unlock = feature.Length == 0 ? null : Unlocks.Check(p, feature);
                return new RigOfferDto(o.Model, s.ToString(), o.Name, o.Value, o.Unit, o.Price, rig.ValueOf(s),
                    unlock?.Allowed ?? true, unlock?.Missing ?? "");
            })).ToArray(),
            6);
    }
}

/// <summary>Kauf-, Last- und Spionageketten-Risiken: freie Ware, offener Schaden.</summary>
public static class RiskCatalog
{
    public const string Load = "last-slot";
    public const string Bait = "koder-token";
    public const string Beacon = "bake-revier";
    public const string NpcParcel = "npc-update";
    /// <summary>
    /// NpcParcel has the Load kind, so two ids share the same kind.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, RiskKind Kind, string Label)> All =
    [
        (Load, RiskKind.Load, "Last-Paket"), (Bait, RiskKind.Bait, "Köder-Paket"),
        (Beacon, RiskKind.Beacon, "Bake-Paket"), (NpcParcel, RiskKind.Load, "NPC-Update"),
    ];

    /// <summary>
    /// Matches ids case-insensitively, and null or empty input is never a risk id.
    /// </summary>
    public static bool IsRiskId(string id) => !string.IsNullOrEmpty(id)
        && All.Any(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The input is trimmed and lower-cased before matching, so the lowercase id constants and
    /// aliases match any casing. Null or an unknown word returns null.
    /// </summary>
    public static RiskKind? ParseKind(string? token) => (token ?? "").Trim().ToLowerInvariant() switch
    {
        "last" or Load or "load" or "leech" => RiskKind.Load,
        "koder" or Bait or "bait" or "token" => RiskKind.Bait,
        "bake" or Beacon or "beacon" => RiskKind.Beacon,
        _ => null,
    };
    /// <summary>
    /// The Load kind and any unlisted kind map to the Load id, so this method never returns
    /// NpcParcel.
    /// </summary>
    public static string KindId(RiskKind kind) => kind switch { RiskKind.Bait => Bait, RiskKind.Beacon => Beacon, _ => Load };
    public static string KindName(RiskKind kind) => kind switch { RiskKind.Bait => "Köder", RiskKind.Beacon => "Bake", _ => "Last" };
    public static string DamageText(RiskKind kind) => kind switch
    {
        RiskKind.Bait => "verrät eine begrenzte Einsatzverbindung an den Absender",
        RiskKind.Beacon => "verrät einen zeitweiligen Revier-Endpunkt an den Absender",
        _ => "belegt einen Prozessslot (1 CPU, 1 RAM)",
    };
    /// <summary>
    /// Any scope other than Rival or Revier is named as an NPC job.
    /// </summary>
    public static string ScopeName(RiskScopeKind scope) => scope switch
    {
        RiskScopeKind.Rival => "Rival Ops", RiskScopeKind.Revier => "Revier-Vorfall", _ => "NPC-Auftrag",
    };
}
