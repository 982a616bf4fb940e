/*
 * Turns a player's credits and materials into modules, fits crafted modules into at most two
 * slots, and switches the worn cosmetic case. Successful changes are reported through the optional
 * Emit callback as an event name, the player and key/value pairs. Craft and Describe share WhyNot,
 * where an empty string means buildable. ToDto and its helper Buildable repeat the same checks
 * with shorter reasons, so both the text view and the records read license rights from
 * LicenseDesk.
 */
namespace BlackHatCity.Core;

public sealed class ModuleWorkbench(GameState state)
{
    /// <summary>
    /// When null, no events are sent; handlers get the event name, the player and the changed
    /// values.
    /// </summary>
    public Action<string, Player, (string Key, object Value)[]>? Emit { get; set; }

    public void GrantMaterial(Player p, string material, int amount = 1)
    {
        // Zero or negative amounts change nothing and send no event.
        if (amount <= 0) return;
        // A missing material counts as 0, so granting 3 of a new material stores 3, and the event
        // reports that new total.
        p.Materials[material] = p.Materials.GetValueOrDefault(material) + amount;
        Emit?.Invoke("material", p, [("material", material), ("amount", amount), ("total", p.Materials[material])]);
    }

    /// <summary>
    /// Checks run in a fixed order (already crafted, feature gate, credits, material), so the first
    /// failing one supplies the message.
    /// </summary>
    private string WhyNot(Player p, ModuleDefinition def)
    {
        LicenseDesk.EnsureCrafted(p);
        if (p.CraftedModules.Contains(def.Id)) return "Bereits gebaut. Ein Build entsteht je Account nur einmal.";
        string feature = Unlocks.FeatureForModule(def.Id);
        if (feature.Length > 0 && !Unlocks.Allow(p, feature, out string gate))
            return gate;
        // The comparison is strict, so credits exactly equal to the price pass.
        if (p.Money < def.Price) return $"Du brauchst {def.Price} CR.";
        string? material = def.Material;
        // Modules without a material skip this check entirely.
        if (material is not null && p.Materials.GetValueOrDefault(material) < def.MaterialCost)
            return $"Material fehlt: {def.MaterialCost}× {ModuleCatalog.MaterialName(material)} (aus dem Seitenarchiv von Blinde Leitungen).";
        return "";
    }

    public (bool, string) Craft(Player p, string id)
    {
        ModuleDefinition? def = ModuleCatalog.Find(id);
        if (def is null) return (false, "Kein solcher Build. build zeigt Rezepte und Bauplan.");
        string why = WhyNot(p, def);
        if (why.Length > 0) return (false, why);
        // WhyNot has already confirmed enough credits and material, so these subtractions cannot
        // go below zero; the bank entry records the price as a negative amount at the current
        // world tick.
        p.Money -= def.Price;
        p.Bank.Record("An", "Werkbank", p.AccountNumber.ToString(), -def.Price, state.World.Tick);
        string? material = def.Material;
        if (material is not null) p.Materials[material] = p.Materials.GetValueOrDefault(material) - def.MaterialCost;
        // The id goes into CraftedModules, which blocks a second build, and into Modules, which
        // drives ToDto's owned list.
        p.CraftedModules.Add(def.Id);
        p.Modules.Add(def.Id);
        // When Alpha is null, the license hook is skipped.
        state.Alpha?.Licenses.OnCrafted(p, def);
        // The case is worn and mentioned in the message only when Add reports it as newly added.
        bool cosmeticGranted = p.Cosmetics.Add("gehaeuse-carbon");
        if (cosmeticGranted) p.WornCosmetic = "gehaeuse-carbon";
        if (def.Id == "log-filter") ThemeCatalog.Grant(p, "theme-bernstein");
        Emit?.Invoke("craft", p, [("module", def.Id), ("cost", def.Price), ("material", def.Material), ("version", def.Version)]);
        string slot = "";
        // A module is slotted automatically only if a slot is free and nothing conflicts; with
        // both slots full and no conflict, the message adds no slot note at all.
        if (p.ModuleSlots.Count < 2 && !Loadout.Conflicts(p, def))
        {
            p.ModuleSlots.Add(def.Id);
            slot = " Automatisch in einen freien Modulplatz gesteckt.";
        }
        else if (Loadout.Conflicts(p, def)) slot = " Nicht eingesetzt: dieser Scanner schließt den bereits eingesetzten aus.";
        // The material part appears only for modules with a material, for example "(−50 CR)"
        // against "(−50 CR, −2× …)".
        return (true, $"{def.Name} v{def.Version} gebaut (−{def.Price} CR{(def.Material is null ? "" : $", −{def.MaterialCost}× {ModuleCatalog.MaterialName(def.Material)}")}).{slot}"
            + (cosmeticGranted ? " Carbon-Gehäuse freigeschaltet und angelegt." : "")
            + (def.Id == "log-filter" ? " Bernstein-Terminal freigeschaltet." : ""));
    }

    public (bool, string) Equip(Player p, string id)
    {
        ModuleDefinition? def = ModuleCatalog.Find(id);
        // Equipping depends on current rights from LicenseDesk.CanUse, not on CraftedModules; an
        // unknown id gets the same refusal as a missing right.
        if (def is null || !LicenseDesk.CanUse(state, p, def.Id)) return (false, "Diesen Build darfst du gerade nicht nutzen. Persönliche Lizenz bauen, übertragen bekommen oder einen Crew-Sitz nehmen.");
        string feature = Unlocks.FeatureForModule(def.Id);
        if (feature.Length > 0 && !Unlocks.Allow(p, feature, out string gate))
            return (false, gate);
        // The comparison ignores case, but the catalog's spelling def.Id is what gets stored.
        if (p.ModuleSlots.Contains(def.Id, StringComparer.OrdinalIgnoreCase)) return (false, "Dieses Modul steckt bereits in einem Platz.");
        if (Loadout.Conflicts(p, def)) return (false, "Dieser Scanner schließt den anderen aus. Erst den eingesetzten Scanner herausnehmen.");
        // Duplicates and conflicts are reported before a full loadout, so the most specific
        // refusal wins.
        if (p.ModuleSlots.Count >= 2) return (false, "Beide Modulplätze belegt. Erst eins herausnehmen (build unequip [id]).");
        p.ModuleSlots.Add(def.Id);
        Emit?.Invoke("equip", p, [("module", def.Id)]);
        return (true, $"{def.Name} eingesetzt ({p.ModuleSlots.Count}/2 Plätze). {def.Benefit}");
    }

    public (bool, string) Unequip(Player p, string id)
    {
        ModuleDefinition? def = ModuleCatalog.Find(id);
        // Success requires that exactly one matching entry was removed; none removed is reported
        // as not slotted.
        if (def is null || p.ModuleSlots.RemoveAll(s => s.Equals(def.Id, StringComparison.OrdinalIgnoreCase)) != 1)
            return (false, "Dieses Modul steckt in keinem Platz.");
        Emit?.Invoke("unequip", p, [("module", def.Id)]);
        return (true, $"{def.Name} herausgenommen ({p.ModuleSlots.Count}/2 Plätze).");
    }

    public (bool Ok, string Message) Wear(Player p, string id)
    {
        // Any of these words, or an empty id, clears the worn case instead of looking up a theme.
        if (id is "off" or "none" or "default" or "")
        {
            p.WornCosmetic = null;
            Emit?.Invoke("theme", p, [("cosmetic", "")]);
            return (true, "Gehäuse abgelegt. Pflichtanzeigen bleiben unverändert.");
        }
        if (!ThemeCatalog.KnownId(id) || !p.Cosmetics.Contains(id)) return (false, "Dieses Theme hast du nicht freigeschaltet. sammlung nennt Herkunft und Duplikatregel.");
        // The catalog's spelling is stored, found with a case-insensitive match.
        p.WornCosmetic = ThemeCatalog.Items.First(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).Id;
        Emit?.Invoke("theme", p, [("cosmetic", p.WornCosmetic)]);
        return (true, ThemeCatalog.Label(p.WornCosmetic) + " angelegt. Chrome ändert sich, Trace und Guthaben bleiben lesbar.");
    }

    public IReadOnlyList<string> Describe(Player p)
    {
        var lines = new List<string> { $"WERKBANK / build craft [id] · build equip|unequip [id] · build theme [id|off] · Plätze {p.ModuleSlots.Count}/2" };
        foreach (ModuleDefinition def in ModuleCatalog.Modules)
        {
            bool mine = LicenseDesk.CanUse(state, p, def.Id);
            bool crafted = p.CraftedModules.Contains(def.Id);
            // The status shown follows this priority: equipped, then the current rights text, then
            // crafted without rights, then the WhyNot reason, or "baubar" when nothing blocks.
            string status = p.ModuleSlots.Contains(def.Id, StringComparer.OrdinalIgnoreCase) ? "eingesetzt" : mine ? LicenseDesk.RightsFor(state, p, def.Id) : crafted ? "gebaut, ohne aktuelles Recht" : (WhyNot(p, def) is { Length: > 0 } reason ? reason : "baubar");
            // Guaranteed recipes list only the price; blueprints also list the material cost.
            string cost = def.Guaranteed ? $"{def.Price} CR" : $"{def.Price} CR + {def.MaterialCost}× {ModuleCatalog.MaterialName(def.Material)}";
            lines.Add($"{def.Id,-12} {def.Name} v{def.Version} ({(def.Guaranteed ? "Rezept" : "Bauplan")}) · {cost} · {def.Benefit} · Familie {def.Family} · {status}");
        }
        // Materials with a count of zero or below are left out.
        var mats = p.Materials.Where(m => m.Value > 0).Select(m => $"{m.Value}× {ModuleCatalog.MaterialName(m.Key)}");
        lines.Add("Material: " + (mats.Any() ? string.Join(", ", mats) : "keines"));
        lines.Add("Scanner derselben Familie schließen einander aus — leise oder Reichweite 2, nicht beides. log-filter ist eine eigene Familie.");
        string worn = p.WornCosmetic is { Length: > 0 } ? ThemeCatalog.Label(p.WornCosmetic) + " angelegt." : "keins angelegt.";
        string cases = p.Cosmetics.Count == 0 ? "noch keins" : string.Join(", ", p.Cosmetics.Order().Select(ThemeCatalog.Label));
        lines.Add("Gehäuse: " + worn + " Freigeschaltet: " + cases);
        return lines;
    }

    /// <summary>
    /// Without a state, every owned module is labelled "persönlich". Owned modules keep catalog
    /// order, and the recipe list covers the whole catalog. The slot capacity is the fixed 2 also
    /// used by Craft and Equip.
    /// </summary>
    public static LoadoutDto ToDto(Player p, GameState? state = null) =>
        new(ModuleCatalog.Modules.Where(d => p.Modules.Contains(d.Id)).Select(d => new ModuleDto(d.Id, d.Name, d.Benefit, d.Version, state is null ? "persönlich" : LicenseDesk.RightsFor(state, p, d.Id), p.Modules.Contains(d.Id), p.ModuleSlots.Contains(d.Id, StringComparer.OrdinalIgnoreCase), d.ScanReach, d.Quiet, d.Family)).ToArray(),
            ModuleCatalog.Modules.Select(d => {
                LicenseDesk.EnsureCrafted(p);
                bool crafted = p.CraftedModules.Contains(d.Id);
                // A crafted module shows "gebaut"; otherwise Buildable's reason is shown, which is
                // empty when the module can be built, so the buildable flag is true only in that
                // case.
                string why = crafted ? "gebaut" : Buildable(p, d, out string reason) ? "" : reason;
                return new RecipeDto(
                    d.Id, d.Name, d.Benefit, d.Price, d.Material, d.MaterialCost, d.Blueprint,
                    crafted, !crafted && why.Length == 0, why, d.Family);
            }).ToArray(),
            p.Materials.Where(m => m.Value > 0).Select(m => new MaterialDto(m.Key, ModuleCatalog.MaterialName(m.Key), m.Value)).ToArray(),
            p.Cosmetics.Order().ToArray(), 2, p.ModuleSlots.Count, Loadout.ScanReach(p), Loadout.ScanQuiet(p),
            p.WornCosmetic);

    private static bool Buildable(Player p, ModuleDefinition d, out string reason)
    {
        string feature = Unlocks.FeatureForModule(d.Id);
        LicenseDesk.EnsureCrafted(p);
        // Same order of checks as WhyNot, but with short reasons. The gate reason from
        // Unlocks.Allow is written straight into the out parameter.
        reason = p.CraftedModules.Contains(d.Id) ? "gebaut" : feature.Length > 0 && !Unlocks.Allow(p, feature, out reason) ? reason : p.Money < d.Price ? $"{d.Price} CR nötig" : d.Material is { } m && p.Materials.GetValueOrDefault(m) < d.MaterialCost ? $"{d.MaterialCost}× {ModuleCatalog.MaterialName(m)} nötig" : "";
        return reason.Length == 0;
    }
}
public sealed record EdgeDto(string From, string To, string Kind);
public sealed record SiteBlockDto(string Kind, string Text, IReadOnlyList<string> Assets);
