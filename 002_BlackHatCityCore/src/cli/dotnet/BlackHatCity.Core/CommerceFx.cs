using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core;

/// Commerce wire + skins + place-label ladder (objective 109, OBJ-SHOPFRONT).
/// Pure, header-only so every caller shares the exact copy.
///
/// AUTHORITY: this layer only SKINS. Every action remains the server's
/// `UsedTradeService` / build rights; buying NEVER grants ownership, rights,
/// materials or Crew limits. `NexusOS ≠ Mastodonte`.
public static partial class CommerceFx
{
    public const string SafeNote = "Öffentliche Ebene. Besuch sieht nur die Spielblöcke. Interne Leitung und Verwaltung bleiben getrennt.";

    /// MinigameFx-Warnrot; the same value for every theme.
    public static string WarningHex(string themeId) => "e4455f";

    /// One public site at its honest trust layer. `FACE` is the canonical
    /// designation; `access` decides the layer.
    public static SiteFace Site(PublicSiteDto site)
    {
        var layer = site.Access switch
        {
            "Admin" => SiteLayer.Manage,
            "Publisher" => SiteLayer.Publish,
            _ => SiteLayer.Visit,
        };
        var label = layer switch
        {
            SiteLayer.Manage => "VERWALTUNG",
            SiteLayer.Publish => "MITARBEIT",
            _ => "BESUCH",
        };
        return new(site.Alias, site.Title.Length > 0 ? site.Title : site.Alias,
            site.Tagline, site.OwnerLabel, site.Profile, layer, label, SafeNote, site.Listed);
    }

    /// Typed block face. Unknown kinds fall back to plain text; catalog assets
    /// surface verbatim. Never interpolates raw page HTML or raw URLs.
    public static SiteBlockFace Block(SiteBlockDto block) => block.Kind switch
    {
        "CrewCard" => new("CrewCard", "CREW-IDENTITÄT", block.Text, block.Assets, "e6a23c"),
        "Depot" => new("Depot", "DEPOT · Katalog",
            block.Text.Length > 0 ? block.Text : "Nur erlaubte Katalogstücke.",
            block.Assets, "a3e9c4"),
        "Shop" => new("Shop", "SHOPFRONT",
            block.Text.Length > 0 ? block.Text : "Gebrauchtmarkt", block.Assets, "3ddc7a"),
        _ => new("Text", "TEXT", block.Text, block.Assets, "e8eef4"),
    };

    /// A shop card's asset split at the first colon into id and label.
    public static bool TryShopOffer(string asset, out string id, out string label)
    {
        var colon = asset.IndexOf(':');
        if (colon <= 0)
        {
            id = ""; label = asset; return false;
        }
        id = asset[..colon]; label = asset[(colon + 1)..];
        return id.Length > 0;
    }

    // ----- Part art (GLB-ready) --------------------------------------------

    /// Slot-specific part identity. Part GLBs can land later; every part keeps
    /// a readable label and a deliberate tint so Depot + workbench are already
    /// data-meaningful on every platform.
    public static PartArt Art(string slot) => slot.ToLowerInvariant() switch
    {
        "cpu" => new("Cpu", "Cpu", "6fd3ff"),
        "ram" => new("Ram", "Ram", "8fd0ff"),
        "storage" => new("Storage", "Storage", "9fe0c0"),
        "network" => new("Network", "Network", "57e0a8"),
        _ => new(slot, "shield", "e6a23c"),
    };

    // ----- Place-label ladder ----------------------------------------------

    public static string PlaceLabel(WarePlace place) => place switch
    {
        WarePlace.Reserved => "RESERVIERT",
        WarePlace.BoughtDeliveredStock => "GEKAUFT · ZUGESTELLT · LAGER",
        WarePlace.BoughtDeliveredPickup => "GEKAUFT · ZUGESTELLT · ABHOLFACH",
        WarePlace.PickedUp => "GEKAUFT · ABGEHOLT",
        WarePlace.Installed => "GEKAUFT · EINGEBAUT",
        _ => "RESERVIERT",
    };

    /// Honest place for a real used-trade wire.
    public static WarePlace PlaceOf(string delivery, string location) => location switch
    {
        "pickup" => WarePlace.BoughtDeliveredPickup,
        "installed" => WarePlace.Installed,
        _ => string.Equals(delivery, "pickup", StringComparison.OrdinalIgnoreCase)
            ? WarePlace.PickedUp
            : WarePlace.BoughtDeliveredStock,
    };

    // ----- Condition + compare (never fake values) -------------------------

    /// Player-readable condition off the real item/catalog fields.
    public static string Condition(string model, int value, string unit) =>
        $"Zustand: {model} · {value} {unit}";

    /// Honest comparison against the CURRENTLY INSTALLED rig part.
    /// Empty/ absent slot is reported as empty, never faked.
    public static string CompareInstall(RigDto? rig, string slot, int value, string unit)
    {
        var current = rig?.Installed.FirstOrDefault(p =>
            p.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase));
        return current is null
            ? $"Einbau: Slot leer → {value} {unit}"
            : "Einbau: " + OwnershipFx.Compare(current.Value, value, unit);
    }

    // ----- Wires → typed shopfront cards -----------------------------------

    public static WareCard Offer(UsedListingDto listing, RigDto? rig)
    {
        var place = WarePlace.Reserved;
        return new WareCard(
            listing.Id, listing.ItemId, listing.Name, listing.Model, listing.Slot,
            listing.Value, listing.Unit, listing.SellerAlias, listing.Price, listing.Fee,
            Condition(listing.Model, listing.Value, listing.Unit),
            CompareInstall(rig, listing.Slot, listing.Value, listing.Unit),
            place, PlaceLabel(place), listing.Mine);
    }

    public static IReadOnlyList<WareCard> Offers(UsedMarketDto? market, RigDto? rig) =>
        (market?.Listings ?? Array.Empty<UsedListingDto>()).Select(l => Offer(l, rig)).ToArray();

    public static WareCard Delivery(UsedDeliveryDto row)
    {
        var place = PlaceOf(row.Delivery, row.Location);
        return new WareCard(
            row.TradeId, row.ItemId, row.Name, row.Model, row.Slot,
            row.Value, row.Unit, row.SellerAlias, row.Price, Fee: 0,
            Condition(row.Model, row.Value, row.Unit),
            Compare: "",
            place, PlaceLabel(place), Mine: true);
    }

    public static IReadOnlyList<WareCard> Deliveries(UsedMarketDto? market) =>
        (market?.Deliveries ?? Array.Empty<UsedDeliveryDto>()).Select(Delivery).ToArray();

    // ----- Licence facets (right ≠ NFT ≠ online item ≠ ownership) ----------

    public static LicenseFacets Facets(LicenseGrantDto grant)
    {
        var ownership = grant.Mine
            ? "BESITZ · dein Exemplar"
            : grant.HolderKind.Equals("Crew", StringComparison.OrdinalIgnoreCase)
                ? "BESITZ · die Crew hält das Exemplar"
                : "BESITZ · fremdes Exemplar";
        var right = $"LIZENZRECHT · {grant.Model}";
        var use = grant.Model.Equals("Crew", StringComparison.OrdinalIgnoreCase)
            ? $"CREW-NUTZUNG · Sitze {grant.UsedSeats}/{grant.Seats}" +
              (grant.Seated ? " · du sitzt" : " · kein Sitz")
            : "CREW-NUTZUNG · kein Crew-Sitz";
        var transfer = grant.Transferable
            ? "ÜBERTRAGBAR" + (grant.Sellable ? " · verkäuflich" : " · nicht verkäuflich")
              + (grant.Copyable ? " · kopierbar" : " · nicht kopierbar")
            : "NICHT ÜBERTRAGBAR";
        return new(ownership, right, use, transfer,
            "e6a23c", "3ddc7a", "a3e9c4", "e8eef4");
    }

    // ----- Consent versioning ----------------------------------------------

    public static ConsentMark Mark(int seenVersion, int offerVersion, bool confirmedNow) =>
        confirmedNow || (seenVersion > 0 && seenVersion == offerVersion) ? ConsentMark.Current
        : seenVersion > 0 && seenVersion != offerVersion ? ConsentMark.Stale : ConsentMark.None;

    public static string ConsentLabel(ConsentMark mark, int seenVersion, int offerVersion) => mark switch
    {
        ConsentMark.Current => $"ZUSTIMMUNG v{offerVersion} GÜLTIG",
        ConsentMark.Stale => $"ZUSTIMMUNG v{seenVersion} UNGÜLTIG · Angebot v{offerVersion}",
        _ => $"KEINE ZUSTIMMUNG FÜR v{offerVersion}",
    };

    public static SwapFace Swap(SwapPreviewDto swap)
    {
        var left = Mark(swap.LeftSeenVersion, swap.Version, swap.LeftConfirmed);
        var right = Mark(swap.RightSeenVersion, swap.Version, swap.RightConfirmed);
        var anyStale = left == ConsentMark.Stale || right == ConsentMark.Stale;
        var leftFace = new SwapSideFace(swap.LeftAlias, swap.LeftKind, swap.LeftLabel, left,
            ConsentLabel(left, swap.LeftSeenVersion, swap.Version));
        var rightFace = new SwapSideFace(swap.RightAlias, swap.RightKind, swap.RightLabel, right,
            ConsentLabel(right, swap.RightSeenVersion, swap.Version));
        var notice = anyStale
            ? $"Angebot v{swap.Version}. Die alte Zustimmung gilt nicht. Beide Seiten neu bestätigen."
            : $"Angebot v{swap.Version}. Beide Seiten vor der Bestätigung prüfen.";
        return new(swap.Id, swap.Version, leftFace, rightFace, notice, anyStale);
    }

    // ----- Crew project desk -----------------------------------------------

    public static ProjectFace Project(ProjectDto? project)
    {
        if (project is null)
            return new(ProjectStage.Absent, "Kein Projekt", 0, 600, false, "Noch nicht gestartet.");
        if (project.Complete)
            return new(ProjectStage.Complete, "Abgeschlossen", project.Pooled, project.Goal, true, project.Hint);
        if (project.Pooled <= 0)
            return new(ProjectStage.Started, "Gestartet", project.Pooled, project.Goal, false, project.Hint);
        return new(ProjectStage.Building, "Im Bau", project.Pooled, project.Goal, false, project.Hint);
    }
}
