/*
 * Runs a collection desk: players craft, equip, unequip and salvage special cards, and crews fund
 * a shared project with a 600 CR target. Execute reads the command tokens and hands off to a
 * handler that returns an ok flag and a message; Reply or the describe branches wrap that into a
 * CommandResult and raise the shared state revision. Handlers that change anything call the
 * injected dirty callback, and most also call Bilanz.Observe. Project state lives only in the
 * per-crew dictionary and round-trips through Serialize and Restore as versioned JSON.
 */
using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>Labor-Signatur (A-100, C04): sichtbare Crew-Projektzusage ohne Token, Volumen oder
/// Wirkungsfreigabe. Finanzierung zeigt bestätigte persönliche Zahlung; Claim vergibt genau einen
/// Gehäuse-Chrome-Anteil pro Mitglied und keinen Rack-Bonus.</summary>
public sealed class SammlungDesk
{
    /// <summary>
    /// Serialize writes this value, and Restore rejects any saved version below 1 or above it.
    /// </summary>
    public const int SaveVersion = 1;

    private readonly GameState _state;
    /// <summary>
    /// Invoked after every successful mutation so the owner learns the desk state changed.
    /// </summary>
    private readonly Action _dirty;
    /// <summary>
    /// Web defaults mean camelCase property names when writing and case-insensitive property
    /// matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Holds at most one project per crew id. Entries are removed only by Restore's Clear, so a
    /// funded project stays here.
    /// </summary>
    private readonly Dictionary<string, CrewProject> _projects = new(StringComparer.Ordinal);

    public SammlungDesk(GameState state, Action dirty)
    {
        _state = state;
        _dirty = dirty;
    }

    /// <summary>Stabiles Katalogfeld Registerversion 1 unter Save-Key <c>sammlung</c>;
    /// Versionsabweichung lehnt die Restauration ab.</summary>
    public const string MetaKey = "sammlung";

    /// <summary>
    /// An expression-bodied property, so every access rebuilds the array. Items come in this order:
    /// cards, racks from host models (no material, cost 0), only the "log-filter" module, themes,
    /// then the single project item.
    /// </summary>
    public static IReadOnlyList<SammlungItem> Catalog => CardCatalog.Items
        .Concat(HostCatalog.Models
            .Select(m => new SammlungItem(m.Id, SammlungKind.Rack, m.Name, m.Problem, m.Benefit, m.Downside,
                m.Source, m.Duplicates, m.BuyPrice, null, 0, "infra.personal_rack")))
        .Concat(ModuleCatalog.Modules
            .Where(d => d.Id == "log-filter")
            .Select(d => new SammlungItem(d.Id, SammlungKind.Module, d.Name, d.Problem, d.Benefit, d.Downside,
                d.Source, d.Duplicates, d.Price, d.Material, d.MaterialCost, "tool.log-filter")))
        .Concat(ThemeCatalog.Items)
        .Append(ProjectCatalog.Item)
        .ToArray();

    public CommandResult Execute(Player player, string[] tokens)
    {
        // tokens must hold at least one element, or indexing throws. A missing subcommand defaults
        // to "show", and an unknown one falls through to the description. Every branch raises
        // Revision, including failed actions and plain listings.
        return tokens[0].ToLowerInvariant() switch
        {
            "bilanz" or "balance" => new(true, _state.Alpha.Bilanz.Describe(player), ++_state.Revision),
            "karte" or "card" => (tokens.ElementAtOrDefault(1) ?? "show").ToLowerInvariant() switch
            {
                "craft" or "bauen" => Reply(CraftCard(player, tokens.ElementAtOrDefault(2) ?? "")),
                "equip" or "einsetzen" => Reply(EquipCard(player, tokens.ElementAtOrDefault(2) ?? "")),
                "unequip" or "herausnehmen" => Reply(UnequipCard(player)),
                "salvage" or "zerlegen" => Reply(SalvageCard(player, tokens.ElementAtOrDefault(2) ?? "")),
                _ => new(true, DescribeCards(player), ++_state.Revision)
            },
            "projekt" or "project" => (tokens.ElementAtOrDefault(1) ?? "show").ToLowerInvariant() switch
            {
                "start" => Reply(StartProject(player, tokens.ElementAtOrDefault(2) ?? "")),
                "pay" or "einzahlen" => Reply(PayProject(player, tokens.ElementAtOrDefault(2) ?? "")),
                "claim" or "holen" => Reply(ClaimProject(player)),
                _ => new(true, DescribeProject(player), ++_state.Revision)
            },
            _ => new(true, Describe(player), ++_state.Revision)
        };
    }

    /// <summary>
    /// Checks run in a fixed order: known card, not yet owned, unlock allowed, enough money, enough
    /// material. Nothing changes until all of them pass. With a price of 200 and 150 CR, it returns
    /// at the money check and the player is untouched.
    /// </summary>
    public (bool ok, string message) CraftCard(Player p, string id)
    {
        var card = CardCatalog.Find(id);
        if (card is null) return (false, "Keine solche Spezialkarte. sammlung listet den Katalog.");
        if (p.Cards.Contains(card.Id)) return (false, "Diese Karte hast du bereits. " +
            "Salvage zerlegt das Exemplar, wenn du Material brauchst.");
        if (!Unlocks.Allow(p, card.Unlock, out var why, _state)) return (false, why);
        if (p.Money < card.Price) return (false, $"Du brauchst {card.Price} CR für {card.Name}.");
        var mat = card.Material;
        if (mat is not null && p.Materials.GetValueOrDefault(mat) < card.MaterialCost)
            return (false, $"Material fehlt: {card.MaterialCost}× {ModuleCatalog.MaterialName(mat)}.");
        // The bank entry records the price as a negative amount at the current world tick.
        p.Money -= card.Price; p.Bank.Record("An", "Sammlung", p.AccountNumber.ToString(), -card.Price, _state.World.Tick);
        if (mat is not null) p.Materials[mat] = p.Materials.GetValueOrDefault(mat) - card.MaterialCost;
        p.Cards.Add(card.Id);
        // The first crafted card fills an empty slot. A card already in the slot is not replaced.
        if (p.EquippedCard is null) p.EquippedCard = card.Id;
        ThemeCatalog.Grant(p, "gehaeuse-nacht");
        // ??= puts on the night casing only when nothing is worn, so a chosen cosmetic stays on.
        p.WornCosmetic ??= "gehaeuse-nacht";
        // Called after the card state changes, as every card handler does, so the rig reflects the
        // new slot.
        RigWorkshop.Apply(p);
        _state.Alpha?.Bilanz.Observe(); _dirty();
        return (true, $"{card.Name} gebaut (−{card.Price} CR{(card.Material is null ? "" :
            $", −{card.MaterialCost}× {ModuleCatalog.MaterialName(card.Material)}")}). {card.Benefit} " +
            $"Nachteil: {card.Downside} Nacht-Gehäuse freigeschaltet.");
    }

    public (bool ok, string message) EquipCard(Player p, string id)
    {
        var card = CardCatalog.Find(id);
        if (card is null || !p.Cards.Contains(card.Id)) return (false, "Diese Karte besitzt du nicht. karte craft [id] baut sie.");
        // The comparison ignores case, so a differently cased id still counts as already equipped.
        if (string.Equals(p.EquippedCard, card.Id, StringComparison.OrdinalIgnoreCase))
            return (false, "Diese Karte steckt bereits.");
        // Running processes block any card change. Unequip and salvage apply the same rule.
        if (p.Processes.Count > 0) return (false, "Erst laufende Prozesse beenden, dann die Karte wechseln.");
        p.EquippedCard = card.Id; RigWorkshop.Apply(p); _dirty();
        return (true, $"{card.Name} eingesetzt. {card.Benefit} Nachteil bleibt: {card.Downside}");
    }

    public (bool ok, string message) UnequipCard(Player p)
    {
        if (p.EquippedCard is null) return (false, "Kein Kartenslot belegt.");
        if (p.Processes.Count > 0) return (false, "Erst laufende Prozesse beenden, dann die Karte ziehen.");
        // Falls back to the raw id when the catalog no longer knows the equipped card.
        var name = CardCatalog.Find(p.EquippedCard)?.Name ?? p.EquippedCard;
        p.EquippedCard = null; RigWorkshop.Apply(p); _dirty();
        return (true, $"{name} herausgenommen. Der Kartenslot ist frei; der Bonus entfällt.");
    }

    public (bool ok, string message) SalvageCard(Player p, string id)
    {
        var card = CardCatalog.Find(id);
        if (card is null || !p.Cards.Contains(card.Id)) return (false, "Keine solche Karte zum Zerlegen.");
        if (p.Processes.Count > 0) return (false, "Erst laufende Prozesse beenden, dann zerlegen.");
        // The slot is cleared before the card is removed, so EquippedCard never names a card the
        // player no longer holds.
        var wasEquipped = string.Equals(p.EquippedCard, card.Id, StringComparison.OrdinalIgnoreCase);
        if (wasEquipped) p.EquippedCard = null;
        p.Cards.Remove(card.Id);
        // Material cards return Math.Max(1, MaterialCost) units: a cost of 3 returns 3, and a cost
        // of 0 returns 1. Cards without material refund a flat 80 CR with a positive bank entry.
        if (card.Material is not null) p.Materials[card.Material] = p.Materials.GetValueOrDefault(card.Material) + Math.Max(1, card.MaterialCost);
        else { p.Money += 80; p.Bank.Record("Von", "Sammlung", p.AccountNumber.ToString(), 80, _state.World.Tick); }
        RigWorkshop.Apply(p);
        _state.Alpha?.Bilanz.Observe(); _dirty();
        var back = card.Material is null ? "80 CR" : "1× " + ModuleCatalog.MaterialName(card.Material);
        return (true, $"{card.Name} zerlegt. Zurück: {back}. Erneutes Craften kostet erneut — kein stilles Duplikat.");
    }

    public (bool ok, string message) StartProject(Player p, string id)
    {
        // Accepts an empty id, the literal "start", or "labor-signatur" in any case. Plain
        // "projekt start" arrives here as "" and passes.
        if (!id.Equals("labor-signatur", StringComparison.OrdinalIgnoreCase) && id.Length > 0 && id != "start")
            return (false, "Bekanntes Projekt: labor-signatur.");
        if (p.CrewId is null || !_state.Crews.TryGetValue(p.CrewId, out var cr))
            return (false, "Ohne Crew kein Projekt. Erst eine Crew gründen.");
        // Only players the crew lets manage servers may start a project. Paying and claiming have
        // no such rule.
        if (!cr.CanManageServers(p.Id)) return (false, "Nur Owner oder Admin starten das Signatur-Labor.");
        // Projects are never removed, so a crew that completed one cannot start another.
        if (_projects.ContainsKey(cr.Id)) return (false, "Dieses Crew-Projekt läuft bereits oder ist abgeschlossen.");
        _projects[cr.Id] = new() { CrewId = cr.Id, CatalogId = "labor-signatur" }; _dirty();
        return (true, $"Projekt Signatur-Labor gestartet. Ziel {600} CR. " +
            $"projekt pay [Betrag] zahlt persönlich ein. Keine C04-Freigabe.");
    }

    /// <summary>
    /// The player pays the full amount from personal money. Only the part that fits under 600
    /// enters the pot, and the rest goes to the crew treasury. With 550 pooled, paying 100 gives
    /// room 50, pools 50, credits 50 overflow, and reaches 600, so the project completes.
    /// </summary>
    public (bool ok, string message) PayProject(Player p, string amountText)
    {
        if (p.CrewId is null || !_state.Crews.TryGetValue(p.CrewId, out var cr))
            return (false, "Ohne Crew keine Einlage.");
        if (!_projects.TryGetValue(cr.Id, out var project)) return (false, "Kein offenes Projekt. Owner/Admin: projekt start labor-signatur.");
        if (project.Complete) return (false, "Das Labor ist fertig. Überzahl geht nicht noch einmal in den Topf — " +
            "projekt claim holt die Belohnung.");
        if (!int.TryParse(amountText, out var amount) || amount <= 0)
            return (false, "Nutzung: projekt pay [Betrag]. Du zahlst persönlich, nicht aus der Kasse.");
        if (p.Money < amount) return (false, $"Du hast nur {p.Money} CR.");
        p.Money -= amount; p.Bank.Record("An", "Crew-Projekt", p.AccountNumber.ToString(), -amount, _state.World.Tick);
        // The payer counts as a contributor even when the whole amount overflows into the
        // treasury.
        project.Contributors.Add(p.Id);
        var room = Math.Max(0, 600 - project.Pooled);
        var pooled = Math.Min(room, amount); var overflow = amount - pooled;
        project.Pooled += pooled;
        if (overflow > 0) CrewTreasury.Credit(_state, cr.Id, overflow);
        // Completion is one-way. Once set, later calls are turned away by the Complete check
        // above.
        if (project.Pooled >= 600) project.Complete = true;
        _state.Alpha?.Bilanz.Observe(); _dirty();
        var extra = overflow > 0 ? $" {overflow} CR Überzahl in die Crew-Kasse." : "";
        return (true, project.Complete ? $"Labor finanziert ({project.Pooled}/{600} CR).{extra} " +
            $"Jedes Mitglied: projekt claim." : $"Einlage {pooled} CR. Stand {project.Pooled}/{600} CR.{extra}");
    }

    public (bool ok, string message) ClaimProject(Player p)
    {
        if (p.CrewId is null || !_state.Crews.TryGetValue(p.CrewId, out var cr))
            return (false, "Ohne Crew kein Anspruch.");
        // An unfunded project and a missing project get the same refusal.
        if (!_projects.TryGetValue(cr.Id, out var project) || !project.Complete)
            return (false, "Das Labor ist noch nicht finanziert.");
        if (!cr.IsMember(p.Id)) return (false, "Nur Crew-Mitglieder holen die Labor-Belohnung.");
        // HashSet.Add returns false for an id already present, which limits each player to one
        // claim.
        if (!project.Claimed.Add(p.Id)) return (false, "Du hast deinen Anteil bereits geholt. Kein zweiter Claim.");
        // The reward is one "signatur" material unit and the night casing. Nothing is paid in
        // money.
        p.Materials["signatur"] = p.Materials.GetValueOrDefault("signatur") + 1;
        ThemeCatalog.Grant(p, "gehaeuse-nacht");
        p.WornCosmetic ??= "gehaeuse-nacht";
        _dirty();
        return (true, "Labor-Anteil: 1× Signatur und Nacht-Gehäuse. Keine Rack- oder Unlock-Freigabe.");
    }

    /// <summary>
    /// Builds the full listing: a command line, every catalog item, the card list without its own
    /// header, the project line, and the worn casing.
    /// </summary>
    public IReadOnlyList<string> Describe(Player p)
    {
        var o = new List<string> { "SAMMLUNG / sammlung · karte craft|equip|unequip|salvage [id] · " +
            "projekt start|pay|claim · build theme [id|off] · rack buy compact · bilanz" };
        foreach (var i in Catalog)
            o.Add($"{i.Id,-18} {i.Name} · {i.Kind} · Problem: {i.Problem} Nutzen: {i.Benefit} Nachteil: {i.Downside} " +
                $"Herkunft: {i.Source} Duplikate: {i.Duplicates}");
        // Skip(1) drops the "KARTEN" header because the command line above already covers it.
        o.AddRange(DescribeCards(p).Skip(1));
        o.AddRange(DescribeProject(p));
        o.Add("Gehäuse: " + (p.WornCosmetic is { Length: > 0 } w ? ThemeCatalog.Label(w) + " angelegt (sichtbares Chrome, Pflichtanzeigen unverändert)." : "keins angelegt. build theme [id]"));
        return o;
    }

    private IReadOnlyList<string> DescribeCards(Player p)
    {
        var o = new List<string> { "KARTEN / ein Slot · eingesetzt: " + (p.EquippedCard ?? "keine") };
        foreach (var c in CardCatalog.Items)
        {
            // Owned cards show as equipped or stored. For unowned cards, a blocked unlock shows
            // its reason, then missing money shows the price, and otherwise the card is buildable.
            var status = p.Cards.Contains(c.Id) ? (CardCatalog.Wears(p, c.Id) ? "eingesetzt" : "im Fach")
                : (Unlocks.Allow(p, c.Unlock, out var why, _state) ? (p.Money < c.Price ? $"{c.Price} CR nötig" : "baubar") : why);
            o.Add($"{c.Id,-16} {c.Name} · {c.Price} CR · {status} · {c.Benefit}");
        }
        return o;
    }

    private IReadOnlyList<string> DescribeProject(Player p)
    {
        // Looks up the project by the player's crew id directly, without checking that the crew
        // still exists.
        if (p.CrewId is null || !_projects.TryGetValue(p.CrewId, out var pr))
            return ["PROJEKT / kein offenes Labor. Owner/Admin: projekt start labor-signatur."];
        var claimed = pr.Claimed.Contains(p.Id);
        return [$"PROJEKT {pr.CatalogId} · {pr.Pooled}/{600} CR · " +
            $"{(pr.Complete ? "fertig" : "offen")} · Claim {(claimed ? "geholt" : (pr.Complete ? "bereit" : "gesperrt"))}"];
    }

    /// <summary>
    /// Assembles the client view for a player id. An unknown id gives a null player, so ownership
    /// and wearing flags come out false, and the project part is left null.
    /// </summary>
    public SammlungDeskDto View(string viewer)
    {
        var p = _state.Players.GetValueOrDefault(viewer);
        _state.Alpha?.Bilanz.Observe();
        ProjectDto? dto = null;
        if (p?.CrewId is { } cid && _projects.TryGetValue(cid, out var pr))
        {
            var claimed = pr.Claimed.Contains(p.Id);
            // The claimable flag needs both a funded project and no claim yet. The hint shows the
            // remaining amount, for example 600 − 450 = "Noch 150 CR."
            dto = new(pr.CatalogId, ProjectCatalog.Item.Name, pr.Pooled, 600,
                pr.Complete, pr.Complete && !claimed, claimed,
                pr.Complete ? (claimed ? "Anteil geholt." : "projekt claim holt Signatur und Nacht-Gehäuse.") : $"Noch {600 - pr.Pooled} CR.");
        }
        return new(Catalog,
            CardCatalog.Items.Select(d =>
            {
                var owned = p?.Cards.Contains(d.Id) ?? false;
                // An empty string here means nothing is missing. The card is marked craftable when
                // it is not owned and this string is empty.
                var missing = p is null ? ""
                    : owned ? "gebaut"
                    : Unlocks.Allow(p, d.Unlock, out var why, _state) ? p.Money < d.Price ? $"{d.Price} CR nötig" : ""
                    : why;
                return new CardDto(d.Id, d.Name, d.Benefit, d.Downside, d.Price,
                    owned, p is not null && CardCatalog.Wears(p, d.Id), !owned && missing.Length == 0, missing);
            }).ToArray(), p?.EquippedCard,
            ThemeCatalog.Items.Select(d => new ThemeDto(d.Id, d.Name, p?.Cosmetics.Contains(d.Id) ?? false,
                p?.WornCosmetic == d.Id)).ToArray(), dto, _state.Alpha.Bilanz.View(viewer));
    }

    public string Serialize()
    {
        // Claimed and contributor ids are sorted ordinally so identical state always serializes to
        // identical JSON, whatever the set order.
        var saved = _projects.Values.Select(p => new SavedProject(p.CrewId, p.CatalogId, p.Pooled, p.Complete,
            p.Claimed.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
            p.Contributors.OrderBy(x => x, StringComparer.Ordinal).ToArray())).ToArray();
        return JsonSerializer.Serialize(new SammlungSave(SaveVersion, saved), Json);
    }

    public void Restore(string json)
    {
        var save = JsonSerializer.Deserialize<SammlungSave>(json, Json);
        // The version check throws before Clear, so a rejected save leaves the current projects in
        // place.
        if (save is null || save.Version is < 1 or > SaveVersion) throw new InvalidOperationException("Nicht unterstützte Sammlungs-Registerversion.");
        _projects.Clear();
        foreach (var p in save.Projects ?? [])
        {
            // Entries without a crew or catalog id are dropped silently instead of failing the
            // whole restore.
            if (string.IsNullOrWhiteSpace(p.CrewId) || string.IsNullOrWhiteSpace(p.CatalogId)) continue;
            // A negative saved pool is clamped to 0, and a saved Complete of true is kept even
            // below the target.
            var restored = new CrewProject { CrewId = p.CrewId, CatalogId = p.CatalogId, Pooled = Math.Max(0, p.Pooled), Complete = p.Complete };
            foreach (var claim in p.Claimed ?? []) if (!string.IsNullOrWhiteSpace(claim)) restored.Claimed.Add(claim);
            foreach (var c in p.Contributors ?? []) if (!string.IsNullOrWhiteSpace(c)) restored.Contributors.Add(c);
            // Completion is derived again from the pool, so a save with 600 or more but Complete
            // false still loads as finished.
            if (restored.Pooled >= 600) restored.Complete = true;
            // Indexer assignment lets a later entry with the same crew id replace an earlier one.
            _projects[restored.CrewId] = restored;
        }
    }

    /// <summary>
    /// Wraps a handler result into a single-line message array and raises the shared revision.
    /// </summary>
    private CommandResult Reply((bool ok, string message) result) => new(result.ok, new[] { result.message }, ++_state.Revision);
}

public sealed class PersonalProgress
{
    public const int TableVersion = 1;

    /// <summary>
    /// Derived from CreditedOps, so the count changes only when an op id is added.
    /// </summary>
    public int QualifiedOps => CreditedOps.Count;
    /// <summary>
    /// Op ids and performance items compare ordinally, while contracts and grants ignore case. "A"
    /// and "a" are two ops but one contract.
    /// </summary>
    public HashSet<string> CreditedOps { get; } = new(StringComparer.Ordinal);
    public HashSet<string> CreditedContracts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Granted { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> PerformanceItems { get; } = new(StringComparer.Ordinal);
}

public sealed record UnlockCondition(string Id, string Label, int Required, int Current)
{
    /// <summary>
    /// Met counts equality as reached: Required 3 with Current 3 is met.
    /// </summary>
    public bool Met => Current >= Required;
}
