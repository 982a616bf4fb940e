/*
 * Builds the gallery's list of collectible faces from the player's loadout and the server catalog.
 * Loadout materials and recipes go in first, then the catalog fills in the remaining ids. Each
 * face carries a status string taken from the player's ownership and equip flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core;

/// Pure collection faces behind the public objects gallery. Server wires stay
/// authoritative: cosmetic = no power, license = right, item = bought thing.
public static partial class CommerceFx
{
    /// One face per gallery entry, made up from loadout and catalog.
    /// Loadout rows are added first; catalog entries with the same id are
    /// skipped, so the gallery reports THIS player's truth and falls back to
    /// the catalog for everything else.
    public static IReadOnlyList<CollectibleFace> Objects(SammlungDeskDto? desk, LoadoutDto? loadout)
    {
        // Faces are appended in order, so the output order is materials, then recipes, then the
        // catalog order.
        var faces = new List<CollectibleFace>();
        if (loadout is not null)
        {
            // Materials with a count of zero or less get no face at all.
            foreach (var mat in loadout.Materials.Where(m => m.Count > 0))
                faces.Add(Material(mat));
            // Every recipe is added, owned or not. RecipeFace sets the status.
            foreach (var recipe in loadout.Recipes)
                faces.Add(RecipeFace(recipe, loadout));
        }
        // With no desk only loadout faces return. With neither desk nor loadout the list is empty.
        if (desk is null) return faces;
        foreach (var item in desk.Catalog)
        {
            // Case-insensitive id check against every face added so far. This also drops a
            // repeated catalog id after its first entry. Catalog kinds outside the four cases
            // below add nothing.
            if (faces.Any(f => f.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase)))
                continue;
            switch (item.Kind)
            {
                case SammlungKind.Card:
                    // The card is looked up with an exact id match. If no card matches, the status
                    // falls through to "Werkbank". Equipped wins over Owned.
                    var card = desk.Cards.FirstOrDefault(c => c.Id == item.Id);
                    faces.Add(new CollectibleFace(item.Id, CollectibleKind.Card, "Spezialkarte",
                        item.Name, item.Source, item.Benefit, item.Downside,
                        card?.Equipped == true ? "Kartenslot" : card?.Owned == true ? "Kartenfach" : "Werkbank"));
                    break;
                case SammlungKind.Theme:
                    // Worn wins over Owned. A theme that is missing or not owned reads as not yet
                    // unlocked.
                    var theme = desk.Themes.FirstOrDefault(t => t.Id == item.Id);
                    faces.Add(new CollectibleFace(item.Id, CollectibleKind.Cosmetic, "Kosmetik",
                        item.Name, item.Source, item.Benefit, item.Downside,
                        theme?.Worn == true ? "Desktop und Gehäuse"
                            : theme?.Owned == true ? "Kosmetikfach" : "noch nicht freigeschaltet"));
                    break;
                case SammlungKind.Rack:
                    faces.Add(new CollectibleFace(item.Id, CollectibleKind.Rack, "Rack",
                        item.Name, item.Source, item.Benefit, item.Downside, "Serverkauf"));
                    break;
                case SammlungKind.Module:
                    faces.Add(new CollectibleFace(item.Id, CollectibleKind.Module, "Modul",
                        item.Name, item.Source, item.Benefit, item.Downside, "Werkbank"));
                    break;
            }
        }
        return faces;
    }

    private static CollectibleFace Material(MaterialDto mat)
    {
        // Only the "datenkern" id, in any case, gets its own source and benefit text. The name is
        // prefixed with the count, for example 3 and "Kabel" give "3× Kabel".
        var isDatenkern = mat.Id.Equals("datenkern", StringComparison.OrdinalIgnoreCase);
        return new CollectibleFace(mat.Id, CollectibleKind.Material, "Material",
            $"{mat.Count}× {mat.Name}",
            isDatenkern ? "Seitenarchiv von Blinde Leitungen" : "Fertigung, Karte oder Labor-Anteil",
            isDatenkern ? "Einsatz für den Rausch-Scanner-Bauplan."
                        : "Einsatz für Baupläne, Karten und verkäufliche Lizenzen.",
            "Liegt ohne Wirkung im Materiallager und wird beim Bauen verbraucht.",
            "Materiallager");
    }

    private static CollectibleFace RecipeFace(RecipeDto recipe, LoadoutDto loadout)
    {
        // An equipped module with the same exact id wins over the recipe's Owned flag. This check
        // runs for blueprints too.
        var status = loadout.Modules.Any(m => m.Id == recipe.Id && m.Equipped) ? "Modulplatz"
            : recipe.Owned ? "Modulregal" : "Werkbank";
        // A non-empty material gives text like "2× Name beim Bau." for a MaterialCost of 2. A null
        // or empty material gives the one-build note instead.
        var downside = recipe.Material is { Length: > 0 }
            ? $"{recipe.MaterialCost}× {ModuleCatalog.MaterialName(recipe.Material)} beim Bau."
            : "Ein Build je Account.";
        // The Blueprint flag picks both the kind and the source text. The status and downside are
        // the same for either kind.
        return recipe.Blueprint
            ? new CollectibleFace(recipe.Id, CollectibleKind.Blueprint, "Bauplan", recipe.Name,
                "Werkbank", recipe.Benefit, downside, status)
            : new CollectibleFace(recipe.Id, CollectibleKind.Module, "Modul", recipe.Name,
                "Garantiertes Rezept", recipe.Benefit, downside, status);
    }
}
