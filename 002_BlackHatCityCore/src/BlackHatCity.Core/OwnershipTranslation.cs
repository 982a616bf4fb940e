namespace BlackHatCity.Core;

/// <summary>One rig slot: the part installed in it, the spares for it, and the offers for it.</summary>
public sealed record RigSlotView(
    string Slot, string Label, RigPartDto? Installed,
    IReadOnlyList<RigPartDto> Stock, IReadOnlyList<RigOfferDto> Offers);

/// <summary>One of the scanner's bays, filled or empty.</summary>
public sealed record ModuleBayView(int Index, ModuleDto? Module);

/// <summary>The theme worn against the one shown; previewing while they differ.</summary>
public sealed record ThemeView(string Worn, string Visible, bool Previewing, string Label);

/// <summary>
/// Turns rig, loadout, host, card and theme data into the labels, colors, comparisons and
/// possession states the ownership views show.
/// </summary>
public static class OwnershipFx
{
    /// <summary>The rig slots in the order they are listed.</summary>
    public static readonly IReadOnlyList<string> SlotOrder = ["Cpu", "Ram", "Storage", "Network"];

    /// <summary>The display name for a slot; an unknown slot is shown upper-case.</summary>
    public static string SlotLabel(string slot) => slot.ToLowerInvariant() switch
    {
        "cpu" => "CPU",
        "ram" => "RAM",
        "storage" => "SPEICHER",
        "network" => "NETZKARTE",
        _ => slot.ToUpperInvariant(),
    };

    /// <summary>The icon for each slot; an unknown slot falls back to the ownership icon.</summary>
    public static VisualIcon SlotIcon(string slot) => slot.ToLowerInvariant() switch
    {
        "cpu" => VisualIcon.Computer,
        "ram" => VisualIcon.Knowledge,
        "storage" => VisualIcon.File,
        "network" => VisualIcon.Relay,
        _ => VisualIcon.Ownership,
    };

    /// <summary>Slot names compare case-insensitively.</summary>
    public static bool SameSlot(string a, string b) =>
        a.Equals(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every slot in its order, an empty one stated as empty rather than absent.</summary>
    public static IReadOnlyList<RigSlotView> Slots(RigDto? rig)
    {
        IReadOnlyList<RigPartDto> installed = rig?.Installed ?? Array.Empty<RigPartDto>();
        IReadOnlyList<RigPartDto> stock = rig?.Stock ?? Array.Empty<RigPartDto>();
        IReadOnlyList<RigOfferDto> offers = rig?.Offers ?? Array.Empty<RigOfferDto>();
        return SlotOrder.Select(slot => new RigSlotView(
            slot,
            SlotLabel(slot),
            installed.FirstOrDefault(p => SameSlot(p.Slot, slot)),
            stock.Where(p => SameSlot(p.Slot, slot)).ToArray(),
            offers.Where(o => SameSlot(o.Slot, slot)).ToArray())).ToArray();
    }

    /// <summary>The label for each possession state.</summary>
    public static string KindLabel(PossessionKind kind) => kind switch
    {
        PossessionKind.Offer => "ANGEBOT",
        PossessionKind.Owned => "LAGER",
        PossessionKind.Installed => "EINGEBAUT",
        PossessionKind.Locked => "GESPERRT",
        PossessionKind.Pending => "AUSSTEHEND",
        _ => "ANGEBOT",
    };

    /// <summary>The color for each possession state; owned and pending share the amber.</summary>
    public static string KindColor(PossessionKind kind) => kind switch
    {
        PossessionKind.Installed => "3ddc7a",
        PossessionKind.Owned => "e6a23c",
        PossessionKind.Offer => "8aa0b3",
        PossessionKind.Locked => "e4455f",
        PossessionKind.Pending => "e6a23c",
        _ => "8aa0b3",
    };

    /// <summary>
    /// Whether a pending line is still closing this card: it starts with the command and names
    /// the token somewhere after it.
    /// </summary>
    public static bool IsPendingCommand(string? pending, string prefix, string token)
    {
        if (pending is not { Length: > 0 } || token.Length == 0) return false;
        if (!pending.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        return pending.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>An empty slot is an offer to fill; a filled one is installed.</summary>
    public static PossessionKind OfInstalled(RigPartDto? part, string? pending) =>
        part == null ? PossessionKind.Offer : PossessionKind.Installed;

    public static PossessionKind OfStock(RigPartDto part, string? pending) =>
        IsPendingCommand(pending, "rig install ", part.Id) ||
        IsPendingCommand(pending, "rig install ", part.Model)
            ? PossessionKind.Pending
            : PossessionKind.Owned;

    /// <summary>
    /// A typed buy reads as pending until the part shows up in stock; otherwise the offer is
    /// locked or open.
    /// </summary>
    public static PossessionKind OfOffer(RigOfferDto offer, RigDto rig, string? pending)
    {
        bool placed = rig.Stock.Any(s => s.Model.Equals(offer.Model, StringComparison.OrdinalIgnoreCase));
        if (IsPendingCommand(pending, "rig buy ", offer.Model) && !placed) return PossessionKind.Pending;
        if (!offer.Unlocked) return PossessionKind.Locked;
        return PossessionKind.Offer;
    }

    /// <summary>
    /// A number that changes shows both: "19 → 34 MB/s (+15)", so installing is a decision and
    /// not a reflex.
    /// </summary>
    public static string Compare(int before, int after, string unit)
    {
        if (before == after) return $"{after} {unit}";
        int delta = after - before;
        string sign = delta > 0 ? "+" : "";
        return $"{before} → {after} {unit} ({sign}{delta})";
    }

    public static string Compare(RigPartDto? installed, RigPartDto candidate) =>
        Compare(installed?.Value ?? 0, candidate.Value, candidate.Unit);

    /// <summary>Without an installed part, the offer's current value is the base.</summary>
    public static string Compare(RigPartDto? installed, RigOfferDto offer) =>
        Compare(installed?.Value ?? offer.CurrentValue, offer.Value, offer.Unit);

    /// <summary>Whether the rig's spare stock has reached its capacity.</summary>
    public static bool StockFull(RigDto? rig) => rig != null && rig.Stock.Count >= rig.StockCapacity;

    /// <summary>Why a spare cannot be installed now: running processes, or a disk too small for what is used.</summary>
    public static string InstallBlock(PlayerViewDto me, RigPartDto spare)
    {
        if (me.Processes.Count > 0)
            return "Erst laufende Prozesse beenden, dann umbauen.";
        if (SameSlot(spare.Slot, "Storage") && me.DiskUsed > spare.Value)
            return $"Belegt: {me.DiskUsed} MB passen nicht auf {spare.Value} MB.";
        return "";
    }

    /// <summary>Why an offer cannot be bought now: still locked, too few credits, or a full stock.</summary>
    public static string BuyBlock(PlayerViewDto me, RigOfferDto offer, RigDto rig)
    {
        if (!offer.Unlocked) return offer.UnlockHint;
        if (me.Money < offer.Price) return $"{offer.Price} CR nötig.";
        if (StockFull(rig))
            return "Lager voll: erst ein Teil einbauen. Das ausgebaute bleibt erhalten.";
        return "";
    }

    /// <summary>
    /// Every bay, the equipped modules in order and the rest empty; two bays when no loadout
    /// is known.
    /// </summary>
    public static IReadOnlyList<ModuleBayView> Bays(LoadoutDto? loadout)
    {
        int count = loadout?.Slots ?? 2;
        var worn = (loadout?.Modules ?? Array.Empty<ModuleDto>()).Where(m => m.Equipped).ToArray();
        var bays = new ModuleBayView[count];
        for (int i = 0; i < count; i++)
            bays[i] = new ModuleBayView(i, i < worn.Length ? worn[i] : null);
        return bays;
    }

    /// <summary>What the equipped scanner means for reach and trace.</summary>
    public static string ScanDecision(LoadoutDto? loadout)
    {
        if (loadout == null) return "Ohne Scanner: Reichweite 1, normale Spur.";
        if (loadout.ScanQuiet) return "Leiser Scanner: eine Nachbarschaftsstufe, keine Spur.";
        if (loadout.ScanReach >= 2) return "Rausch-Scanner: zwei Nachbarschaftsstufen, höhere Spur.";
        return "Ohne Scanner: Reichweite 1, normale Spur.";
    }

    /// <summary>An equipped module of the same family, other than this one, conflicts.</summary>
    public static bool Conflicts(LoadoutDto loadout, RecipeDto recipe) =>
        loadout.Modules.Any(m => m.Equipped && m.Family == recipe.Family && m.Id != recipe.Id);

    /// <summary>Why a recipe cannot be built now: already built, not buildable, or too few credits.</summary>
    public static string CraftBlock(PlayerViewDto me, RecipeDto recipe)
    {
        if (recipe.Owned) return "Bereits gebaut. Ein Build entsteht je Account nur einmal.";
        if (!recipe.Buildable) return recipe.Reason;
        if (me.Money < recipe.Price) return $"{recipe.Price} CR nötig.";
        return "";
    }

    public static string EquipBlock(LoadoutDto loadout, RecipeDto recipe)
    {
        if (!recipe.Owned) return "Erst herstellen.";
        if (loadout.Modules.Any(m => m.Id == recipe.Id && m.Equipped)) return "Steckt bereits.";
        if (Conflicts(loadout, recipe)) return "Dieser Scanner schließt den eingesetzten aus. Erst den anderen herausnehmen.";
        if (loadout.Used >= loadout.Slots) return "Beide Modulplätze belegt.";
        return "";
    }

    /// <summary>A typed craft or equip is pending until it lands; otherwise installed, owned, locked or offered.</summary>
    public static PossessionKind OfRecipe(RecipeDto recipe, LoadoutDto loadout, string? pending)
    {
        if (IsPendingCommand(pending, "build craft ", recipe.Id) && !recipe.Owned)
            return PossessionKind.Pending;
        if (IsPendingCommand(pending, "build equip ", recipe.Id) &&
            !loadout.Modules.Any(m => m.Id == recipe.Id && m.Equipped))
            return PossessionKind.Pending;
        if (loadout.Modules.Any(m => m.Id == recipe.Id && m.Equipped)) return PossessionKind.Installed;
        if (recipe.Owned) return PossessionKind.Owned;
        if (!recipe.Buildable) return PossessionKind.Locked;
        return PossessionKind.Offer;
    }

    /// <summary>What a recipe costs: credits, plus the material when it needs one.</summary>
    public static string CostLine(RecipeDto recipe)
    {
        if (recipe.Material == null) return $"{recipe.Price} CR";
        return $"{recipe.Price} CR + {recipe.MaterialCost}× {ModuleCatalog.MaterialName(recipe.Material)}";
    }

    /// <summary>The materials held, or where to get some.</summary>
    public static string MaterialStock(LoadoutDto loadout) =>
        loadout.Materials.Count == 0
            ? "keines (Seitenarchiv von Blinde Leitungen sichern)"
            : string.Join(", ", loadout.Materials.Select(m => $"{m.Count}× {m.Name}"));

    /// <summary>The label for a server's profile; anything else is a relay.</summary>
    public static string ProfileLabel(string profile) => profile.ToLowerInvariant() switch
    {
        "compute" => "RECHNEN",
        "dropzone" => "DEPOT",
        _ => "RELAY",
    };

    /// <summary>The icon for a server's profile; anything else is a relay.</summary>
    public static VisualIcon ProfileIcon(string profile) => profile.ToLowerInvariant() switch
    {
        "compute" => VisualIcon.Computer,
        "dropzone" => VisualIcon.File,
        _ => VisualIcon.Relay,
    };

    /// <summary>The catalog's name for a rack model, else "Kompakt" or "Standard" by model.</summary>
    public static string ModelLabel(string model) =>
        HostCatalog.FindModel(model)?.Name ??
        (model.Equals("compact", StringComparison.OrdinalIgnoreCase) ? "Kompakt-Rack" : "Standard-Rack");

    /// <summary>Personal racks are private; a Crew rack may be used or managed.</summary>
    public static string RightsLabel(HostDto host)
    {
        if (!host.OwnerKind.Equals("Crew", StringComparison.OrdinalIgnoreCase)) return "PERSÖNLICH";
        return host.CanManage ? "CREW / VERWALTEN" : "CREW / NUTZEN";
    }

    /// <summary>Whether the host is reserved for a running job.</summary>
    public static string ReservationLabel(bool reserved) =>
        reserved ? "RESERVIERT / IM EINSATZ" : "FREI";

    /// <summary>CPU in use and free, RAM, depot used and free, and bandwidth of a host.</summary>
    public static string CapacityLine(HostDto host)
    {
        int cpuFree = Math.Max(0, host.Cpu - host.BusyCpu);
        int stashFree = Math.Max(0, host.Storage - host.StashUsed);
        return $"CPU {host.BusyCpu}/{host.Cpu} frei {cpuFree}  ·  RAM {host.Ram} GB  ·  DEPOT {host.StashUsed}/{host.Storage} MB frei {stashFree}  ·  LEITUNG {host.Bandwidth} MB/s";
    }

    /// <summary>The server's own description of what the host's profile brings.</summary>
    public static string ProfileEffect(HostDto host) => host.Benefit;

    /// <summary>The command that buys the rack one offer card stands for.</summary>
    public static string HostBuyCommand(HostOfferDto offer)
    {
        string suffix = offer.Model == "compact" ? " compact" : "";
        return offer.Kind == "crew" ? "rack buy crew" + suffix : "rack buy" + suffix;
    }

    public static PossessionKind OfHostOffer(HostOfferDto offer, HostYardDto yard, PlayerViewDto me, string? pending)
    {
        string line = HostBuyCommand(offer);
        bool placed = yard.Servers.Any(h =>
            h.Model.Equals(offer.Model, StringComparison.OrdinalIgnoreCase) &&
            h.OwnerKind.Equals(
                offer.Kind == "crew" ? "Crew" : "Player",
                StringComparison.OrdinalIgnoreCase));

        // `op upgrade relay` also counts as buying the personal standard rack.
        bool typed = pending is { Length: > 0 } &&
                     (pending.Equals(line, StringComparison.OrdinalIgnoreCase) ||
                      offer.Kind != "crew" && offer.Model != "compact" &&
                      pending.Equals("op upgrade relay", StringComparison.OrdinalIgnoreCase));
        if (typed && !placed) return PossessionKind.Pending;

        var personalRack = me.Unlocks?.Features.FirstOrDefault(f => f.Id == "infra.personal_rack");
        if (offer.Kind != "crew" && personalRack is { Unlocked: false })
            return PossessionKind.Locked;
        if (me.Money < offer.Price)
            return PossessionKind.Locked;
        return PossessionKind.Offer;
    }

    /// <summary>The worn theme against the one shown; a preview that differs from it is previewing.</summary>
    public static ThemeView Theme(string? worn, string? preview)
    {
        string w = worn ?? "";
        string v = preview is { Length: > 0 } ? preview : w;
        return new ThemeView(w, v, preview is { Length: > 0 } && !preview.Equals(w, StringComparison.OrdinalIgnoreCase), ThemeCatalog.Label(v));
    }

    /// <summary>A typed craft or equip is pending until it lands; otherwise installed, owned, locked or offered.</summary>
    public static PossessionKind OfCard(CardDto card, string? pending)
    {
        if (IsPendingCommand(pending, "karte craft ", card.Id) && !card.Owned)
            return PossessionKind.Pending;
        if (IsPendingCommand(pending, "karte equip ", card.Id) && !card.Equipped)
            return PossessionKind.Pending;
        if (card.Equipped) return PossessionKind.Installed;
        if (card.Owned) return PossessionKind.Owned;
        if (!card.Buildable) return PossessionKind.Locked;
        return PossessionKind.Offer;
    }

    /// <summary>A typed theme line is pending until the theme is worn; otherwise worn, owned or locked.</summary>
    public static PossessionKind OfTheme(ThemeDto theme, string? pending)
    {
        if (IsPendingCommand(pending, "theme ", theme.Id) && !theme.Worn ||
            IsPendingCommand(pending, "build theme ", theme.Id) && !theme.Worn)
            return PossessionKind.Pending;
        if (theme.Worn) return PossessionKind.Installed;
        if (theme.Owned) return PossessionKind.Owned;
        return PossessionKind.Locked;
    }
}
