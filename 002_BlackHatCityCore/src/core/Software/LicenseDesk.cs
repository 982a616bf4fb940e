
/*
 * Runs the software-license desk. Player commands are split into license verbs and swap verbs, and
 * each handler checks the caller's grants in _state.Licenses before it changes grants, listings,
 * swap deals and ledgers under one lock. Every grant records a holder (a player or a crew), a
 * model and flags that decide whether it can be transferred, sold, copied or seated. Module use is
 * never stored on its own: after each change SyncUse rebuilds the player's modules from the active
 * grants. Listings and swaps first move a grant to Reserved, and a part into a reserved pool, so
 * the goods stop counting for use and fail the Active checks of other offers until completion or
 * cancellation releases them.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Authored Software: versioned, auditable packages with strict license semantics.
/// Grants, listings, two-party swaps and a trade ledger.
/// </summary>
public sealed class LicenseDesk
{
    /// <summary>
    /// Share of the price taken as a market fee. ListSellable computes price * 10 / 100 in integer
    /// math with a floor of 1 CR, so a 25 CR listing pays 2 CR and a 5 CR listing still pays 1 CR.
    /// </summary>
    public const int FeePercent = 10;
    /// <summary>
    /// Credits CraftSellable charges for each sellable license, on top of one signatur material.
    /// </summary>
    public const int CraftCost = 150;
    /// <summary>
    /// Seat count ShareCrew uses when no seat argument is given.
    /// </summary>
    public const int DefaultSeats = 2;
    /// <summary>
    /// Upper bound on seats for a crew license; ShareCrew accepts 1 to 4 inclusive.
    /// </summary>
    public const int MaxSeats = 4;

    /// <summary>
    /// Player-facing text about leaving a crew. It is appended to the Describe output and sent in
    /// every Project DTO, and it matches DropCrewUse, which frees the leaver's seats and removes
    /// the slots that relied on them while grants the player holds stay.
    /// </summary>
    public const string LeaveRule =
        "Crew-Austritt beendet die Crew-Nutzung sofort: der Sitz wird frei und ein nur über die Crew-Lizenz eingesetztes Modul wird herausgenommen. "
        + "Nach Wiedereintritt braucht der Spieler wieder einen freien Sitz. Persönliche und hergestellte Lizenzen, die der Spieler selbst hält, bleiben.";

    /// <summary>
    /// Shared game state. All grants, listings, swaps, ledgers and pending credits live in
    /// _state.Licenses, so the desk keeps no data of its own.
    /// </summary>
    private readonly GameState _state;
    /// <summary>
    /// Optional event sink taking an event name, the acting player and key/value pairs. Every call
    /// site uses ?.Invoke, so a null sink just means no events are raised.
    /// </summary>
    public Action<string, Player, (string, object)[]>? Emit { get; set; }
    /// <summary>
    /// Monitor for the instance commands that mutate license state. A C# lock is reentrant, so
    /// Describe can reach Migrate and ConfirmSwap can reach ExecuteSwap while the lock is already
    /// held.
    /// </summary>
    private readonly object _gate = new();

    public LicenseDesk(GameState state) => _state = state;

    /// <summary>
    /// Entry point from the command router. tokens[0] is the verb and is indexed without a length
    /// check, so it must exist. Only tausch/swap go to the swap handler; every other verb is
    /// handled as a license command.
    /// </summary>
    public CommandResult Execute(Player player, string[] tokens)
    {
        return tokens[0].ToLowerInvariant() switch
        {
            "tausch" or "swap" => SwapCommand(player, tokens),
            _ => LicenseVerb(player, tokens),
        };
    }

    /// <summary>
    /// Dispatches on the second token. A missing subcommand becomes show and, like any unknown
    /// word, falls through to the Describe listing. Missing arguments are passed as empty strings,
    /// which the lookup helpers reject. The crew seat count is the exception: it stays null so
    /// ShareCrew can apply its default. For anbieten, the word kasse anywhere after the price sends
    /// the proceeds to the crew treasury.
    /// </summary>
    private CommandResult LicenseVerb(Player player, string[] tokens)
    {
        var sub = (tokens.ElementAtOrDefault(1) ?? "show").ToLowerInvariant();
        return sub switch
        {
            "holen" or "claim" => Wrap(ClaimReleased(player, tokens.ElementAtOrDefault(2) ?? "")),
            "uebertragen" or "übertragen" or "transfer" => Wrap(Transfer(player, tokens.ElementAtOrDefault(2) ?? "", tokens.ElementAtOrDefault(3) ?? "")),
            "crew" => Wrap(ShareCrew(player, tokens.ElementAtOrDefault(2) ?? "", tokens.ElementAtOrDefault(3))),
            "nutzen" or "use" or "seat" => Wrap(Seat(player, tokens.ElementAtOrDefault(2) ?? "")),
            "abgeben" or "unseat" => Wrap(Unseat(player, tokens.ElementAtOrDefault(2) ?? "")),
            "kopieren" or "copy" => Wrap(Copy(player, tokens.ElementAtOrDefault(2) ?? "", tokens.ElementAtOrDefault(3) ?? "")),
            "fertigen" or "craft" => Wrap(CraftSellable(player, tokens.ElementAtOrDefault(2) ?? "")),
            "anbieten" or "list" => Wrap(ListSellable(player, tokens.ElementAtOrDefault(2) ?? "", tokens.ElementAtOrDefault(3) ?? "", tokens.Skip(4).Any(t => t.Equals("kasse", StringComparison.OrdinalIgnoreCase)))),
            "kaufen" or "buy" => Wrap(BuyListed(player, tokens.ElementAtOrDefault(2) ?? "")),
            "abbrechen" or "cancel" => Wrap(CancelListing(player, tokens.ElementAtOrDefault(2) ?? "")),
            "persoenlich" or "persönlich" or "personal" => Wrap(AssignPersonal(player, tokens.ElementAtOrDefault(2) ?? "", tokens.ElementAtOrDefault(3) ?? "")),
            _ => Wrap(true, Describe(player)),
        };
    }

    /// <summary>
    /// Builds the text view in this order: a header with the command syntax, every grant visible to
    /// the player in any status, the open listings of all sellers, the player's open swaps, the
    /// signature count and the leave rule.
    /// </summary>
    public IReadOnlyList<string> Describe(Player player)
    {
        // Runs migration and pays pending market credits before reading, so the view includes
        // grants created from older saves and sales made while the player was away.
        Ensure(player);
        var lines = new List<string>
        {
            "LIZENZEN / lizenz holen|übertragen|crew|nutzen|abgeben|kopieren|fertigen|anbieten|kaufen · tausch an [Alias] [meine] gegen [deren]",
        };
        var grants = VisibleTo(player).ToArray();
        if (grants.Length == 0)
            lines.Add("Keine Lizenzen. build craft baut die persönliche Scanner-Lizenz. lizenz holen hinweis-scan nimmt das freigegebene Paket.");
        foreach (var grant in grants)
        {
            var pkg = SoftwareCatalog.Find(grant.PackageId);
            var name = pkg?.Name ?? grant.PackageId;
            // Seat usage only applies to crew grants; other models get no seat suffix.
            var seats = grant.Model == LicenseModel.Crew ? $" · Sitze {grant.Installs.Count}/{grant.ConcurrentSeats}" : "";
            // Null entries for unset flags are filtered out, so only flags that are set appear,
            // while sellability is stated either way.
            var tags = string.Join(", ", new[] { grant.Transferable ? "übertragbar" : null, grant.Sellable ? "verkäuflich" : "nicht verkäuflich", grant.Copyable ? "kopierbar" : null }.Where(x => x != null));
            // Ids are cut to their first 8 characters. GUID ids (32 hex characters) and ids
            // starting with legacy- are both long enough for that range.
            lines.Add($"{grant.Id[..8]} · {name} · {SoftwareCatalog.ModelName(grant.Model)} · Autor {grant.AuthorLabel} · Vertrieb {grant.PublisherLabel} · v{grant.Version} · {SoftwareCatalog.AuditName(grant.Audit)} · {tags}{seats}");
        }
        var listings = OpenListings().ToArray();
        lines.Add(listings.Length == 0 ? "Keine offenen Lizenz-Angebote." : "Lizenz-Angebote:");
        foreach (var listing in listings)
        {
            // An open listing whose grant is gone or no longer Reserved is hidden rather than
            // shown with stale data; BuyListed cancels such a listing when someone tries to buy
            // it.
            if (!TryGrant(listing.LicenseId, out var grant) || grant.Status != LicenseStatus.Reserved) continue;
            var pkg = SoftwareCatalog.Find(grant.PackageId);
            lines.Add($"  {listing.Id[..8]} · {pkg?.Name ?? grant.PackageId} · {listing.Price} CR (Gebühr {listing.Fee}) · {listing.SellerAlias}");
        }
        var swaps = OpenSwapsFor(player).ToArray();
        if (swaps.Length > 0)
        {
            lines.Add("Offene Tausche (Änderung macht die alte Bestätigung ungültig):");
            // Each swap row shows its version and which sides have confirmed; ConfirmedLabel marks
            // a confirmation made for an older version as invalid.
            foreach (var deal in swaps)
                lines.Add($"  {deal.Id[..8]} v{deal.Version} · {PreviewLine(deal)} · bestätigt {ConfirmedLabel(deal)}");
        }
        // GetValueOrDefault yields 0 when the player has never had a signatur entry.
        var signature = player.Materials.GetValueOrDefault("signatur");
        lines.Add($"Signatur: {signature}× · fertigen kostet {CraftCost} CR + 1 Signatur (nur Bauplan).");
        lines.Add(LeaveRule);
        return lines;
    }

    /// <summary>Account-wide craft memory from older saves (owned modules count as crafted).</summary>
    public static void EnsureCrafted(Player player)
    {
        // The backfill runs only while the crafted set is empty. Once any module is recorded,
        // later installs are no longer copied in, so this acts as a one-time import per account.
        if (player.CraftedModules.Count > 0) return;
        foreach (var owned in player.Modules)
            player.CraftedModules.Add(owned);
    }

    /// <summary>
    /// Creates a personal, transferable, non-sellable grant for each catalog module the player has
    /// crafted or installed but has no license for yet, then rebuilds module use from the grants.
    /// </summary>
    public void Migrate(Player player)
    {
        lock (_gate)
        {
            EnsureCrafted(player);
            // Takes the union of crafted and installed ids, deduplicated case-insensitively,
            // because both lists may name the same module.
            foreach (var moduleId in player.CraftedModules.Concat(player.Modules).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var def = ModuleCatalog.Find(moduleId);
                // Ids missing from the module catalog get no grant, and the later SyncUse drops
                // them from Modules.
                if (def == null) continue;
                // Only Active or Reserved grants count here: those the player holds, or one
                // carrying this player's legacy id. This keeps the repeated calls from Describe
                // from stacking duplicate grants.
                if (HasLegacyOrActive(player, moduleId)) continue;
                var pkg = SoftwareCatalog.FromModule(def);
                // The legacy id is deterministic, so another run writes to the same dictionary key
                // instead of adding a new grant.
                var grant = NewGrant(player, pkg, LicenseModel.Personal, sellable: false, copyable: false, transferable: true, id: LegacyId(player.Id, moduleId));
                _state.Licenses.Grants[grant.Id] = grant;
            }
            // Use is recomputed only after all migration grants exist; SyncUse removes every
            // module without an active grant, so running it earlier would drop modules still
            // waiting for theirs.
            SyncUse(player);
        }
    }

    /// <summary>
    /// Called after a module build. It records the build in craft memory, issues the personal grant
    /// only when the player has none for that package, and adds one signatur for a blueprint, which
    /// is the material CraftSellable consumes.
    /// </summary>
    public void OnCrafted(Player player, ModuleDefinition def)
    {
        lock (_gate)
        {
            EnsureCrafted(player);
            player.CraftedModules.Add(def.Id);
            if (!HasLegacyOrActive(player, def.Id))
            {
                var pkg = SoftwareCatalog.FromModule(def);
                var grant = NewGrant(player, pkg, LicenseModel.Personal, sellable: false, copyable: false, transferable: true);
                _state.Licenses.Grants[grant.Id] = grant;
            }
            // The signatur is added on every call for a blueprint module, whether or not a new
            // grant was issued above.
            if (def.Blueprint)
                player.Materials["signatur"] = player.Materials.GetValueOrDefault("signatur") + 1;
            SyncUse(player);
        }
    }

    /// <summary>Grant-first use: personal / released copies / crew memberships. Never a second account slot.</summary>
    public static bool CanUse(GameState state, Player player, string packageId)
    {
        // Linear scan over all grants. Only Active grants count, so a grant that is listed or
        // reserved for a swap stops giving use right away.
        foreach (var grant in state.Licenses.Grants.Values)
        {
            if (grant.Status is not LicenseStatus.Active) continue;
            if (!grant.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase)) continue;
            // Any grant held directly by the player gives use, whatever its model, including
            // crafted and released copies.
            if (grant.HolderKind == HolderKind.Player && grant.HolderId == player.Id) return true;
            // A crew grant needs all three: a seat in Installs, current crew membership, and the
            // grant belonging to that crew. A seat left behind after leaving therefore gives
            // nothing.
            if (grant.Model == LicenseModel.Crew && grant.Installs.Contains(player.Id)
                && player.CrewId is { } crewId && grant.HolderId == crewId)
                return true;
        }
        return false;
    }

    /// <summary>Short HUD tag (personal / Crew / copy) for the first usable grant.</summary>
    public static string RightsFor(GameState state, Player player, string packageId)
    {
        // Picks the first active grant, in dictionary enumeration order, that the player holds or
        // is seated on. With no match it still returns the personal label.
        var grant = state.Licenses.Grants.Values.FirstOrDefault(g =>
            g.Status == LicenseStatus.Active
            && g.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase)
            && ((g.HolderKind == HolderKind.Player && g.HolderId == player.Id)
                || (g.Model == LicenseModel.Crew && g.Installs.Contains(player.Id))));
        return grant == null ? "persönlich" : SoftwareCatalog.ModelName(grant.Model);
    }

    public void Settle(Player player)
    {
        // Pays out credits that CreditSeller held back while the seller was not in _state.Players.
        // Remove takes the entry out even when the amount is not positive, so a zero entry is
        // simply discarded.
        if (_state.Licenses.PendingCredits.Remove(player.Id, out var amount) && amount > 0)
        {
            player.Money += amount;
            player.Bank.Record("Von", "Lizenzmarkt", player.AccountNumber.ToString(), amount, _state.World.Tick);
        }
    }

    /// <summary>
    /// Hook for crew code when a member leaves or the crew dissolves. playerId names the departing
    /// member and, on a dissolve, is also the player the crew grants are handed to.
    /// </summary>
    public static void OnCrewMemberLeft(GameState state, string crewId, string playerId, bool dissolved)
    {
        // The leaver loses every seat on this crew's grants first, whether or not the crew
        // survives.
        if (state.Players.TryGetValue(playerId, out var leaver))
            DropCrewUse(state, crewId, leaver);
        // Everything below runs only when the crew dissolves.
        if (!dissolved) return;
        var leader = state.Players.GetValueOrDefault(playerId);
        foreach (var grant in state.Licenses.Grants.Values.Where(g => g.Model == LicenseModel.Crew && g.HolderId == crewId).ToArray())
        {
            // If that player is not loaded, no one can receive the crew grants, so they are
            // revoked and their seats cleared.
            if (leader == null)
            {
                grant.Status = LicenseStatus.Revoked;
                grant.Installs.Clear();
                continue;
            }
            // Otherwise each grant becomes an ordinary license of that player, Crafted only if it
            // is still sellable. ShareCrew clears Sellable, so a grant shared through ShareCrew
            // comes back as Personal.
            grant.Model = grant.Sellable ? LicenseModel.Crafted : LicenseModel.Personal;
            grant.HolderKind = HolderKind.Player;
            grant.HolderId = leader.Id;
            // Seats are zeroed because only crew grants use ConcurrentSeats.
            grant.ConcurrentSeats = 0;
            grant.Installs.Clear();
            grant.Status = LicenseStatus.Active;
            SyncUse(state, leader);
        }
        // Open listings that paid into the dissolved crew's treasury now pay the seller directly,
        // because BuyListed routes to a treasury only when ToKasse is set and a CrewId is present.
        foreach (var listing in state.Licenses.Listings.Values.Where(l => l.Status is UsedListingStatus.Open && l.CrewId == crewId))
        {
            listing.ToKasse = false;
            listing.CrewId = null;
        }
        // Open swaps of the departing player are cancelled, which returns any reserved license or
        // part to its owner.
        foreach (var deal in state.Licenses.Swaps.Values.Where(d => d.Status is SwapStatus.Open && (d.LeftPlayerId == playerId || d.RightPlayerId == playerId)))
            CancelDeal(state, deal, "Crew aufgelöst");
    }

    /// <summary>
    /// Builds the client DTO for a viewer id. It holds the visible Active or Reserved grants
    /// ordered by creation tick, all open listings ordered by listing tick, and the viewer's open
    /// swaps ordered by creation tick. An unknown viewer still gets the listings, but empty grant
    /// and swap arrays and a signature count of 0.
    /// </summary>
    public static LicenseDeskDto Project(GameState state, string viewer)
    {
        var player = state.Players.GetValueOrDefault(viewer);
        var grants = player == null ? Array.Empty<LicenseGrantDto>() : state.Licenses.Grants.Values
            .Where(g => VisibleGrant(g, player) && g.Status is LicenseStatus.Active or LicenseStatus.Reserved)
            .OrderBy(g => g.CreatedAtTick)
            .Select(g =>
            {
                var pkg = SoftwareCatalog.Find(g.PackageId);
                // mine is true only for grants the viewer holds personally. Crew grants are
                // visible without being mine, and usedHere shows whether the viewer holds a seat.
                var mine = g.HolderKind == HolderKind.Player && g.HolderId == viewer;
                var usedHere = g.Installs.Contains(viewer);
                return new LicenseGrantDto(
                    g.Id, g.PackageId, pkg?.Name ?? g.PackageId,
                    SoftwareCatalog.ModelName(g.Model), g.AuthorLabel, g.PublisherLabel, g.Version, SoftwareCatalog.AuditName(g.Audit),
                    g.HolderKind.ToString(), g.Status.ToString(), g.Transferable, g.Sellable, g.Copyable,
                    g.ConcurrentSeats, g.Installs.Count, mine, usedHere, SoftwareCatalog.ModelName(g.Model));
            })
            .ToArray();
        var listings = state.Licenses.Listings.Values
            .Where(l => l.Status == UsedListingStatus.Open)
            .OrderBy(l => l.ListedAtTick)
            .Select(l =>
            {
                // A listing whose grant id is missing yields null, which OfType filters out below,
                // so no listing DTO lacks its grant.
                if (!state.Licenses.Grants.TryGetValue(l.LicenseId, out var grant)) return null!;
                var pkg = SoftwareCatalog.Find(grant.PackageId);
                // The crew name is null when the listing has no crew or the crew no longer exists.
                var crew = l.CrewId is { } cid && state.Crews.TryGetValue(cid, out var c) ? c.Name : null;
                // The third price field is the seller's net, Price minus Fee; a 200 CR listing
                // with a 20 CR fee shows 180.
                return new LicenseListingDto(
                    l.Id, grant.Id, grant.PackageId, pkg?.Name ?? grant.PackageId,
                    SoftwareCatalog.ModelName(grant.Model), grant.AuthorLabel, grant.PublisherLabel, grant.Version, SoftwareCatalog.AuditName(grant.Audit),
                    l.Price, l.Fee, l.Price - l.Fee, l.SellerAlias, crew, l.ToKasse, l.SellerId == viewer);
            })
            .OfType<LicenseListingDto>()
            .ToArray();
        var swaps = player == null ? Array.Empty<SwapPreviewDto>() : state.Licenses.Swaps.Values
            .Where(d => d.Status == SwapStatus.Open && (d.LeftPlayerId == viewer || d.RightPlayerId == viewer))
            .OrderBy(d => d.CreatedAtTick)
            .Select(d =>
            {
                // Aliases fall back to raw ids for players who are not loaded.
                var left = state.Players.GetValueOrDefault(d.LeftPlayerId)?.Alias ?? d.LeftPlayerId;
                var right = state.Players.GetValueOrDefault(d.RightPlayerId)?.Alias ?? d.RightPlayerId;
                // Each confirmation flag compares that side's confirmed version with the current
                // one, so any version bump after confirming shows as unconfirmed. An empty side is
                // labelled offen.
                return new SwapPreviewDto(
                    d.Id, d.Version, left, d.Left?.Kind.ToString() ?? "", d.Left?.Label ?? "offen", right, d.Right?.Kind.ToString() ?? "", d.Right?.Label ?? "offen",
                    d.LeftConfirmedVersion == d.Version, d.RightConfirmedVersion == d.Version, d.LeftPlayerId == viewer,
                    d.Status.ToString(), d.LeftConfirmedVersion, d.RightConfirmedVersion);
            })
            .ToArray();
        return new LicenseDeskDto(grants, listings, swaps, player?.Materials.GetValueOrDefault("signatur") ?? 0, CraftCost, FeePercent, LeaveRule);
    }

    // ----- grant-first use -----

    private (bool Ok, string Message) ClaimReleased(Player player, string packageId)
    {
        // Claiming issues a free copy of a catalog package whose default model is Released; any
        // other or unknown id is refused.
        var pkg = SoftwareCatalog.Find(packageId);
        if (pkg == null || pkg.DefaultModel != LicenseModel.Released)
            return (false, "Nur bewusst freigegebene Pakete lassen sich holen. lizenz holen hinweis-scan.");
        // A player may hold one active copy per package, so a second claim is refused rather than
        // adding a duplicate grant.
        if (ActiveHeld(player, pkg.Id).Any())
            return (false, "Du hältst dieses freigegebene Paket bereits. Kopieren teilt es, verkaufen nicht.");
        // Released grants are copyable and transferable but never sellable.
        var grant = NewGrant(player, pkg, LicenseModel.Released, sellable: false, copyable: true, transferable: true);
        // Author and publisher are overwritten with the catalog's values, so the claimant becomes
        // holder but not author.
        grant.AuthorId = "catalog";
        grant.AuthorLabel = pkg.Author;
        grant.PublisherId = "public";
        grant.PublisherLabel = pkg.Publisher;
        _state.Licenses.Grants[grant.Id] = grant;
        SyncUse(player);
        Emit?.Invoke("lizenz_claim", player, [("license", grant.Id), ("package", pkg.Id), ("version", pkg.Version)]);
        return (true, $"{pkg.Name} v{pkg.Version} geholt (freigegeben, Autor {pkg.Author}, Vertrieb {pkg.Publisher}, {SoftwareCatalog.AuditName(pkg.Audit)}). Kopierbar, nicht verkäuflich.");
    }

    /// <summary>
    /// Hands a grant the caller holds to another player. Author, version and provenance stay, while
    /// holder and publisher move to the recipient.
    /// </summary>
    private (bool Ok, string Message) Transfer(Player player, string token, string alias)
    {
        lock (_gate)
        {
            // TryOwned also accepts Reserved grants, so the Active check below is what refuses a
            // license that is listed or locked in a swap.
            if (!TryOwned(player, token, out var grant))
                return (false, "Keine solche Lizenz.");
            if (!grant.Transferable || grant.Status != LicenseStatus.Active)
                return (false, "Diese Lizenz ist gerade nicht übertragbar (reserviert, widerrufen oder Modell ohne Transfer).");
            if (grant.Model == LicenseModel.Crew)
                return (false, "Crew-Lizenzen überträgt man nicht persönlich. Owner/Admin: lizenz persönlich [Id] [Alias].");
            // Matches an alias or player id case-insensitively among loaded players.
            var to = FindPlayer(alias);
            if (to == null) return (false, "Kein Spieler mit diesem Alias.");
            if (to.Id == player.Id) return (false, "Du hältst diese Lizenz bereits.");
            // MoveLicense removes the sender's slots for the package and rebuilds use for both
            // players.
            MoveLicense(grant, player, to);
            Emit?.Invoke("lizenz_transfer", player, [("license", grant.Id), ("to", to.Id), ("package", grant.PackageId)]);
            return (true, $"{PackageName(grant)} übertragen an {to.Alias}. Deine Nutzungsrechte enden; Herkunft v{grant.Version} / {grant.AuthorLabel} bleibt sichtbar.");
        }
    }

    /// <summary>
    /// Turns a grant the caller holds personally into a crew license held by the caller's crew,
    /// with a fixed number of concurrent seats.
    /// </summary>
    private (bool Ok, string Message) ShareCrew(Player player, string token, string? seatsToken)
    {
        lock (_gate)
        {
            if (player.CrewId == null || !_state.Crews.TryGetValue(player.CrewId, out var crew))
                return (false, "Keine Crew. Erst eine Crew gründen, dann lizenz crew.");
            if (!TryOwned(player, token, out var grant))
                return (false, "Keine solche Lizenz.");
            // Inactive grants and released grants get the same refusal; released packages are
            // shared through Copy instead.
            if (grant.Status != LicenseStatus.Active || grant.Model == LicenseModel.Released)
                return (false, "Freigegebene Pakete teilt man per Kopieren, nicht als Crew-Lizenz.");
            if (grant.Model == LicenseModel.Crew)
                return (false, "Das ist bereits eine Crew-Lizenz.");
            // The seat count defaults to DefaultSeats when no token is given. Non-numbers and
            // values outside 1 to MaxSeats are refused, so 0 or 5 fail and 3 passes.
            if (!int.TryParse(seatsToken ?? DefaultSeats.ToString(), out var seats) || seats < 1 || seats > MaxSeats)
                return (false, $"Sitze 1–{MaxSeats}.");
            grant.Model = LicenseModel.Crew;
            grant.HolderKind = HolderKind.Crew;
            grant.HolderId = crew.Id;
            grant.ConcurrentSeats = seats;
            // Crew licenses can be neither sold nor copied. The flags stay cleared when the grant
            // later goes back to a player through AssignPersonal or a dissolve.
            grant.Sellable = false;
            grant.Copyable = false;
            // The sharer takes the first seat, so a 2-seat license leaves one seat for the other
            // members.
            grant.Installs.Clear();
            grant.Installs.Add(player.Id);
            SyncUse(player);
            Emit?.Invoke("lizenz_crew", player, [("license", grant.Id), ("seats", seats), ("crew", crew.Id)]);
            return (true, $"{PackageName(grant)} ist jetzt eine Crew-Lizenz ({seats} gleichzeitige Sitze). Austritt beendet die Nutzung sofort.");
        }
    }

    /// <summary>
    /// Takes one seat of a crew license for the caller. The token is tried first as a grant id or
    /// unique id prefix, then as a package id or id prefix among the caller's crew grants.
    /// </summary>
    private (bool Ok, string Message) Seat(Player player, string token)
    {
        lock (_gate)
        {
            if (!TryGrant(token, out var grant) && !TryCrewPackage(player, token, out grant))
                return (false, "Keine solche Crew-Lizenz.");
            if (grant.Model != LicenseModel.Crew || grant.Status != LicenseStatus.Active)
                return (false, "Nur aktive Crew-Lizenzen haben Sitze.");
            if (player.CrewId == null || grant.HolderId != player.CrewId)
                return (false, "Diese Crew-Lizenz gehört nicht zu deiner Crew.");
            if (grant.Installs.Contains(player.Id))
                return (false, "Du nutzt diese Crew-Lizenz bereits.");
            // The license is full when the seated players reach the limit. With ConcurrentSeats 2
            // and two entries in Installs, a third member is refused until someone gives up a
            // seat.
            if (grant.Installs.Count >= grant.ConcurrentSeats)
                return (false, $"Alle Sitze belegt ({grant.ConcurrentSeats}). Ein Mitglied muss abgeben.");
            // FeatureForModule returns an empty string for packages without an unlock gate.
            // Otherwise the player's own unlocks must allow the feature, so holding a crew seat
            // does not skip the player's unlock check here.
            var featureId = Unlocks.FeatureForModule(grant.PackageId);
            if (featureId.Length > 0 && !Unlocks.Allow(player, featureId, out var denied))
                return (false, denied);
            grant.Installs.Add(player.Id);
            SyncUse(player);
            Emit?.Invoke("lizenz_seat", player, [("license", grant.Id)]);
            return (true, $"{PackageName(grant)} genutzt ({grant.Installs.Count}/{grant.ConcurrentSeats} Sitze). Einsetzen bleibt hinter deinen Freigaben.");
        }
    }

    /// <summary>
    /// Frees the caller's seat. Only the caller's own entry in Installs is removed, and the
    /// caller's module slots for the package are cleared before use is rebuilt.
    /// </summary>
    private (bool Ok, string Message) Unseat(Player player, string token)
    {
        lock (_gate)
        {
            if (!TryGrant(token, out var grant) && !TryCrewPackage(player, token, out grant))
                return (false, "Keine solche Crew-Lizenz.");
            if (!grant.Installs.Remove(player.Id))
                return (false, "Du sitzt nicht auf dieser Lizenz.");
            DropInstall(player, grant.PackageId);
            SyncUse(player);
            return (true, "Sitz auf " + PackageName(grant) + " freigegeben.");
        }
    }

    /// <summary>
    /// Gives another player a released copy that keeps the source's author and publisher and points
    /// back to the source through OriginLicenseId.
    /// </summary>
    private (bool Ok, string Message) Copy(Player player, string token, string alias)
    {
        lock (_gate)
        {
            LicenseGrant? grant = null;
            var pkg = SoftwareCatalog.Find(token);
            // For a released catalog package, the caller's own active copy is preferred, then any
            // active copyable grant of that package held by anyone. Otherwise the token is
            // resolved as one of the caller's own grants.
            if (pkg != null && pkg.DefaultModel == LicenseModel.Released)
                grant = ActiveHeld(player, pkg.Id).FirstOrDefault()
                    ?? _state.Licenses.Grants.Values.FirstOrDefault(g => g.PackageId.Equals(pkg.Id, StringComparison.OrdinalIgnoreCase) && g.Copyable && g.Status == LicenseStatus.Active);
            if (grant == null && TryOwned(player, token, out var own)) grant = own;
            if (grant == null)
                return (false, "Keine kopierbare Lizenz. Persönliche Lizenzen lassen sich nicht zu Verkaufskopien verdoppeln.");
            // Only Released grants with Copyable set pass, so personal and crafted licenses are
            // never duplicated here.
            if (!grant.Copyable || grant.Model != LicenseModel.Released)
                return (false, "Kopieren erzeugt keine unerlaubt verkäufliche Lizenz. Nur bewusst freigegebene Pakete sind kopierbar.");
            if (grant.Audit != AuditStatus.Clean)
                return (false, "Nur saubere Pakete. Risikopakete gehören nicht in den sicheren Shop.");
            var to = FindPlayer(alias);
            if (to == null) return (false, "Kein Spieler mit diesem Alias.");
            // The recipient may hold at most one active copy of the package, the same rule as for
            // claiming.
            if (ActiveHeld(to, grant.PackageId).Any())
                return (false, $"{to.Alias} hält dieses Paket bereits.");
            var basePkg = SoftwareCatalog.Find(grant.PackageId);
            // NewGrant sets the recipient as author; the lines below replace that with the
            // source's author and publisher.
            var copy = NewGrant(to, basePkg, LicenseModel.Released, sellable: false, copyable: true, transferable: true);
            copy.AuthorId = grant.AuthorId;
            copy.AuthorLabel = grant.AuthorLabel;
            copy.PublisherId = grant.PublisherId;
            copy.PublisherLabel = grant.PublisherLabel;
            copy.OriginLicenseId = grant.Id;
            _state.Licenses.Grants[copy.Id] = copy;
            SyncUse(to);
            Emit?.Invoke("lizenz_copy", player, [("from", grant.Id), ("to", copy.Id), ("target", to.Id)]);
            return (true, $"{PackageName(grant)} v{grant.Version} kopiert an {to.Alias} (Autor {copy.AuthorLabel}, nicht verkäuflich).");
        }
    }

    /// <summary>
    /// Mints a sellable Crafted grant for a blueprint module the caller has built, paid with
    /// CraftCost credits and one signatur.
    /// </summary>
    private (bool Ok, string Message) CraftSellable(Player player, string packageId)
    {
        lock (_gate)
        {
            var def = ModuleCatalog.Find(packageId);
            // Unknown and non-blueprint modules are refused before money or materials are checked.
            if (def == null || !def.Blueprint)
                return (false, "Nur Bauplan-Software erzeugt verkäufliche Lizenzen. Erst den Bauplan selbst bauen (build craft).");
            // Fills craft memory from installed modules first, so accounts from older saves pass
            // the blueprint check.
            EnsureCrafted(player);
            if (!player.CraftedModules.Contains(def.Id))
                return (false, "Dir fehlt der Bauplan. Ein Build entsteht je Account nur einmal — danach lizenz fertigen mit Signatur.");
            // Every check runs before the first deduction, so a refused craft leaves money and
            // signatur untouched.
            var featureId = Unlocks.FeatureForModule(def.Id);
            if (featureId.Length > 0 && !Unlocks.Allow(player, featureId, out var denied))
                return (false, denied);
            if (player.Money < CraftCost)
                return (false, $"Du brauchst {CraftCost} CR.");
            if (player.Materials.GetValueOrDefault("signatur") < 1)
                return (false, "Signatur fehlt. Der erste Bauplan-Bau gibt eine Signatur; weitere folgen nicht aus Kopieren.");
            player.Money -= CraftCost;
            // The bank record stores the amount as a negative value.
            player.Bank.Record("An", "Lizenzfertigung", player.AccountNumber.ToString(), -CraftCost, _state.World.Tick);
            player.Materials["signatur"] = player.Materials.GetValueOrDefault("signatur") - 1;
            var pkg = SoftwareCatalog.FromModule(def);
            // Each craft yields a new grant with a fresh id, so a player can hold several sellable
            // licenses for the same package.
            var grant = NewGrant(player, pkg, LicenseModel.Crafted, sellable: true, copyable: false, transferable: true);
            grant.PublisherId = player.Id;
            grant.PublisherLabel = player.Alias;
            _state.Licenses.Grants[grant.Id] = grant;
            SyncUse(player);
            Emit?.Invoke("lizenz_craft", player, [("license", grant.Id), ("package", def.Id), ("author", grant.AuthorId)]);
            return (true, $"Verkäufliche Lizenz {grant.Id[..8]} für {def.Name} v{def.Version} gefertigt (−{CraftCost} CR, −1 Signatur). Autor {grant.AuthorLabel}, Vertrieb {grant.PublisherLabel} — getrennte Felder.");
        }
    }

    /// <summary>
    /// Puts a sellable grant on the market. The grant is reserved, which ends its use, and a
    /// listing with a precomputed fee is stored.
    /// </summary>
    private (bool Ok, string Message) ListSellable(Player player, string token, string priceToken, bool toKasse)
    {
        lock (_gate)
        {
            // The price is parsed before the grant is looked up; 0, negatives and non-numbers are
            // refused.
            if (!int.TryParse(priceToken, out var price) || price < 1)
                return (false, "lizenz anbieten [Id] [Preis] [kasse]. Preis mindestens 1 CR.");
            if (!TryOwned(player, token, out var grant))
                return (false, "Keine solche Lizenz.");
            // Only Crafted grants with Sellable set can be listed; personal and released licenses
            // are refused.
            if (!grant.Sellable || grant.Model != LicenseModel.Crafted)
                return (false, "Persönliche oder freigegebene Lizenzen sind nicht endlos verkäuflich. Übertragen oder tauschen — keine Klone.");
            if (grant.Status != LicenseStatus.Active)
                return (false, "Diese Lizenz ist reserviert oder nicht aktiv.");
            if (grant.Audit != AuditStatus.Clean)
                return (false, "Nur saubere Pakete. Risikopakete gehören nicht in den sicheren Shop.");
            Crew? crew = null;
            // Sending the proceeds to the crew treasury requires crew membership and the trading
            // right that CanTrade checks.
            if (toKasse)
            {
                if (player.CrewId == null || !_state.Crews.TryGetValue(player.CrewId, out crew))
                    return (false, "Keine Crew für die Kasse.");
                if (!crew.CanTrade(player.Id))
                    return (false, "Crew-Verkauf braucht Handelsrecht (Owner/Admin).");
            }
            // The grant is reserved before the listing exists and stays Reserved until BuyListed
            // or CancelListing resolves it.
            ReserveLicense(grant, player);
            // Integer math: a price of 250 gives 250 * 10 / 100 = 25 CR, and a price of 7 gives 0,
            // which is raised to the 1 CR minimum.
            var fee = Math.Max(1, price * FeePercent / 100);
            var listing = new LicenseListing
            {
                Id = Guid.NewGuid().ToString("N"),
                LicenseId = grant.Id,
                SellerId = player.Id,
                SellerAlias = player.Alias,
                CrewId = toKasse ? crew!.Id : null,
                ToKasse = toKasse,
                Price = price,
                Fee = fee,
                ListedAtTick = _state.World.Tick,
            };
            _state.Licenses.Listings[listing.Id] = listing;
            Emit?.Invoke("lizenz_list", player, [("listing", listing.Id), ("license", grant.Id), ("price", price)]);
            return (true, $"{PackageName(grant)} angeboten für {price} CR (Gebühr {fee} CR). Angebot {listing.Id[..8]} — die Lizenz ist reserviert.");
        }
    }

    /// <summary>
    /// Buys an open listing. The buyer pays the full price, the seller or crew treasury receives
    /// price minus fee, and the reserved grant becomes the buyer's active license with the buyer as
    /// publisher.
    /// </summary>
    private (bool Ok, string Message) BuyListed(Player buyer, string token)
    {
        lock (_gate)
        {
            var listing = FindListing(token);
            if (listing == null || listing.Status != UsedListingStatus.Open)
                return (false, "Angebot nicht mehr verfügbar.");
            // Buying your own listing is refused, and the seller is pointed to cancelling instead.
            if (listing.SellerId == buyer.Id)
                return (false, "Das ist dein eigenes Angebot. Abbrechen: lizenz abbrechen [Id].");
            // A listing whose grant is gone or no longer Reserved is cancelled on the spot, so it
            // stops being offered.
            if (!TryGrant(listing.LicenseId, out var grant) || grant.Status != LicenseStatus.Reserved)
            {
                listing.Status = UsedListingStatus.Cancelled;
                return (false, "Angebot nicht mehr verfügbar.");
            }
            if (buyer.Money < listing.Price)
                return (false, $"Du brauchst {listing.Price} CR.");
            // No return after this point refuses the sale: every check that can fail the purchase
            // has already run.
            listing.Status = UsedListingStatus.Sold;
            buyer.Money -= listing.Price;
            buyer.Bank.Record("An", "Lizenzmarkt", buyer.AccountNumber.ToString(), -listing.Price, _state.World.Tick);
            // Example: a 200 CR listing with a 20 CR fee debits the buyer 200 and credits 180;
            // this method credits the fee to no one.
            var proceeds = listing.Price - listing.Fee;
            // Treasury routing needs both the flag and a crew id. OnCrewMemberLeft clears both on
            // a dissolve, so such listings pay the seller instead.
            var toCrewTreasury = listing.ToKasse && !string.IsNullOrEmpty(listing.CrewId);
            if (toCrewTreasury)
                CrewTreasury.Credit(_state, listing.CrewId!, proceeds);
            else
                CreditSeller(listing.SellerId, proceeds);
            var prevSeller = _state.Players.GetValueOrDefault(listing.SellerId);
            grant.Status = LicenseStatus.Active;
            grant.HolderKind = HolderKind.Player;
            grant.HolderId = buyer.Id;
            grant.PublisherId = buyer.Id;
            grant.PublisherLabel = buyer.Alias;
            grant.Installs.Clear();
            // The grant was Reserved, so the seller had no use of it already; rebuilding both
            // players lets the buyer gain the module.
            if (prevSeller != null) SyncUse(prevSeller);
            SyncUse(buyer);
            // Ledger entry for the sale. ToKasse records where the proceeds actually went, not
            // what the listing asked for.
            var trade = new LicenseTrade
            {
                Id = Guid.NewGuid().ToString("N"),
                ListingId = listing.Id,
                LicenseId = grant.Id,
                SellerId = listing.SellerId,
                BuyerId = buyer.Id,
                Price = listing.Price,
                Fee = listing.Fee,
                SellerProceeds = proceeds,
                ToKasse = toCrewTreasury,
                CrewId = listing.CrewId,
                Tick = _state.World.Tick,
            };
            listing.TradeId = trade.Id;
            _state.Licenses.Ledger.Add(trade);
            Emit?.Invoke("lizenz_buy", buyer, [("listing", listing.Id), ("trade", trade.Id), ("license", grant.Id)]);
            // The license changes hands regardless of unlocks; the buyer only gets a note that
            // installing still checks their own unlocks.
            var featureId = Unlocks.FeatureForModule(grant.PackageId);
            var useNote = featureId.Length > 0 && !Unlocks.Allow(buyer, featureId, out _)
                ? " Einsetzen prüft weiterhin deine persönlichen Freigaben."
                : "";
            return (true, $"{PackageName(grant)} gekauft (−{listing.Price} CR, Handel {trade.Id[..8]}). Autor bleibt {grant.AuthorLabel}.{useNote}");
        }
    }

    /// <summary>
    /// Withdraws the caller's own open listing and reactivates the grant if the caller still holds
    /// it.
    /// </summary>
    private (bool Ok, string Message) CancelListing(Player player, string token)
    {
        lock (_gate)
        {
            var listing = FindListing(token);
            if (listing == null) return (false, "Kein solches Angebot.");
            // Sold listings get their own message; of the remaining states, only Open listings can
            // be withdrawn.
            if (listing.Status == UsedListingStatus.Sold) return (false, "Der Kauf ist bereits abgeschlossen.");
            if (listing.Status != UsedListingStatus.Open) return (false, "Das Angebot ist nicht mehr offen.");
            if (listing.SellerId != player.Id) return (false, "Nur der Anbieter kann das Angebot zurückziehen.");
            listing.Status = UsedListingStatus.Cancelled;
            // The holder check stops a grant that has since changed hands from being reactivated.
            if (TryGrant(listing.LicenseId, out var grant) && grant.HolderId == player.Id)
                grant.Status = LicenseStatus.Active;
            SyncUse(player);
            Emit?.Invoke("lizenz_cancel", player, [("listing", listing.Id)]);
            return (true, "Lizenz-Angebot zurückgezogen. Die Lizenz liegt wieder bei dir.");
        }
    }

    /// <summary>
    /// Lets a crew owner or admin turn a crew license back into a personal license of one crew
    /// member, removing every seat first.
    /// </summary>
    private (bool Ok, string Message) AssignPersonal(Player player, string token, string alias)
    {
        lock (_gate)
        {
            // The short-circuit guarantees that crew is assigned before CanTrade runs; when the
            // crew lookup fails, the condition is already true.
            if (!(player.CrewId is { } cid && _state.Crews.TryGetValue(cid, out var crew)) || !crew.CanTrade(player.Id))
                return (false, "Nur Owner/Admin können eine Crew-Lizenz wieder persönlich zuweisen.");
            if (!TryGrant(token, out var grant) || grant.Model != LicenseModel.Crew || grant.HolderId != crew.Id)
                return (false, "Keine solche Crew-Lizenz.");
            var to = FindPlayer(alias);
            if (to == null || to.CrewId != crew.Id) return (false, "Ziel muss Mitglied der Crew sein.");
            // Every seated player loses the package's module slots, and players who are not loaded
            // are skipped; all seats are cleared after the loop.
            foreach (var installId in grant.Installs.ToArray())
            {
                if (_state.Players.TryGetValue(installId, out var p)) DropInstall(p, grant.PackageId);
            }
            grant.Installs.Clear();
            // Sellable decides the model, so a grant converted by ShareCrew has Sellable cleared
            // and becomes Personal.
            grant.Model = grant.Sellable ? LicenseModel.Crafted : LicenseModel.Personal;
            grant.HolderKind = HolderKind.Player;
            grant.HolderId = to.Id;
            grant.ConcurrentSeats = 0;
            grant.Status = LicenseStatus.Active;
            // Use is rebuilt for every crew member, so former seat holders lose the module and the
            // new holder, who must be a member, gains it.
            foreach (var memberId in crew.Members)
            {
                if (_state.Players.TryGetValue(memberId, out var member)) SyncUse(member);
            }
            return (true, PackageName(grant) + " ist wieder persönlich bei " + to.Alias + ".");
        }
    }

    // ----- swaps -----

    private CommandResult SwapCommand(Player player, string[] tokens)
    {
        // Swap subcommands. With no subcommand or an unknown one, the Describe output is filtered
        // to the header, lines that mention Tausch, and indented lines; the indented lines include
        // both swap rows and listing rows.
        var sub = (tokens.ElementAtOrDefault(1) ?? "show").ToLowerInvariant();
        return sub switch
        {
            "an" or "offer" => Wrap(ProposeSwap(player, tokens)),
            "bestaetigen" or "bestätigen" or "confirm" => Wrap(ConfirmSwap(player, tokens.ElementAtOrDefault(2) ?? "")),
            "aendern" or "ändern" or "change" => Wrap(ChangeSwap(player, tokens.ElementAtOrDefault(2) ?? "", tokens.ElementAtOrDefault(3) ?? "")),
            "abbrechen" or "cancel" => Wrap(CancelSwap(player, tokens.ElementAtOrDefault(2) ?? "")),
            _ => Wrap(true, Describe(player).Where(l => l.Contains("Tausch") || l.StartsWith("LIZENZEN") || l.StartsWith("  ")).ToArray()),
        };
    }

    private (bool Ok, string Message) ProposeSwap(Player player, string[] tokens)
    {
        // The expected layout is tausch an Alias mine gegen theirs: six tokens, with gegen at
        // index 4. This parsing happens before the lock is taken.
        if (tokens.Length < 6 || !tokens[4].Equals("gegen", StringComparison.OrdinalIgnoreCase))
            return (false, "tausch an [Alias] [meine-Id] gegen [deren-Id]. Vorschau beider Seiten; Änderung verlangt neue Bestätigung.");
        lock (_gate)
        {
            var other = FindPlayer(tokens[2]);
            if (other == null) return (false, "Kein Spieler mit diesem Alias.");
            if (other.Id == player.Id) return (false, "Tausch braucht eine Gegenpartei.");
            // The caller's item must be offerable now: an active transferable license or a stock
            // part. The other party's item is only looked up here and is reserved further below if
            // it is still theirs.
            if (!TryOfferItem(player, tokens[3], out var myKind, out var myId, out var myLabel, out var err))
                return (false, err);
            if (!TryPeekItem(other, tokens[5], out var theirKind, out var theirId, out var theirLabel, out err))
                return (false, err);
            // An existing open deal between the two players is reused whichever of them opened it,
            // so proposals between one pair go into a single deal.
            var deal = OpenSwapsFor(player).FirstOrDefault(d =>
                (d.LeftPlayerId == player.Id && d.RightPlayerId == other.Id)
                || (d.RightPlayerId == player.Id && d.LeftPlayerId == other.Id));
            var createdNew = deal == null;
            if (deal == null)
            {
                deal = new SwapDeal
                {
                    Id = Guid.NewGuid().ToString("N"),
                    LeftPlayerId = player.Id,
                    RightPlayerId = other.Id,
                    CreatedAtTick = _state.World.Tick,
                };
                _state.Licenses.Swaps[deal.Id] = deal;
            }
            // The prior item ids are kept to detect whether this proposal actually changes the
            // deal's contents.
            var priorLeft = deal.Left?.ItemId;
            var priorRight = deal.Right?.ItemId;
            // The caller's previous item is released before the new one is set, so a replaced
            // license returns to Active and a replaced part goes back to the caller.
            ReleaseSide(deal, player.Id);
            SetSide(deal, player.Id, myKind, myId, myLabel);
            // other side: keep if already theirs, else release prior
            if (other.Id == deal.RightPlayerId)
            {
                // The other party's side is rewritten only when the requested item differs, so
                // their reservation is kept when it is the same item.
                if (deal.Right == null || deal.Right.ItemId != theirId)
                {
                    ReleaseSide(deal, other.Id);
                    deal.Right = new SwapSide { PlayerId = other.Id, Kind = theirKind, ItemId = theirId, Label = theirLabel };
                }
            }
            else
            {
                if (deal.Left == null || deal.Left.ItemId != theirId)
                {
                    ReleaseSide(deal, other.Id);
                    deal.Left = new SwapSide { PlayerId = other.Id, Kind = theirKind, ItemId = theirId, Label = theirLabel };
                }
            }
            // The caller's item is reserved now. The other party's item is reserved only if
            // TryPeekOwned still finds it with them; otherwise their own confirmation reserves it
            // later.
            if (!ReserveSide(deal, player.Id, out err)) return (false, err);
            if (TryPeekOwned(other, theirKind, theirId) && !ReserveSide(deal, other.Id, out err))
                return (false, err);
            // A new deal never bumps its version. An existing deal bumps when an item id changed
            // or when either side had confirmed the current version, so repeating an identical
            // proposal with no confirmations keeps the version.
            var contentsChanged = !createdNew && (priorLeft != deal.Left?.ItemId || priorRight != deal.Right?.ItemId);
            if (!createdNew && (contentsChanged || deal.LeftConfirmedVersion == deal.Version || deal.RightConfirmedVersion == deal.Version))
                deal.Version++;
            Emit?.Invoke("tausch_offer", player, [("deal", deal.Id), ("version", deal.Version)]);
            // Stale means someone confirmed an earlier version, with 0 meaning no confirmation.
            // Example: right confirmed v1, then left proposes the same items again; the version
            // becomes 2 and the reply asks both to confirm again.
            var invalid = (deal.LeftConfirmedVersion > 0 && deal.LeftConfirmedVersion != deal.Version)
                          || (deal.RightConfirmedVersion > 0 && deal.RightConfirmedVersion != deal.Version);
            return (true, invalid
                ? $"Tausch {deal.Id[..8]} v{deal.Version}: {PreviewLine(deal)}. Vorherige Zustimmung ist ungültig. Beide müssen neu bestätigen (tausch bestätigen {deal.Id[..8]})."
                : $"Tausch {deal.Id[..8]} v{deal.Version}: {PreviewLine(deal)}. Beide müssen bestätigen (tausch bestätigen {deal.Id[..8]}).");
        }
    }

    /// <summary>
    /// Records the caller's confirmation at the current version and completes the swap as soon as
    /// both sides have confirmed the same version.
    /// </summary>
    private (bool Ok, string Message) ConfirmSwap(Player player, string token)
    {
        lock (_gate)
        {
            var deal = FindSwap(token);
            if (deal == null || deal.Status != SwapStatus.Open) return (false, "Kein offener Tausch.");
            if (deal.LeftPlayerId != player.Id && deal.RightPlayerId != player.Id)
                return (false, "Das ist nicht dein Tausch.");
            if (deal.Left == null || deal.Right == null)
                return (false, "Beide Seiten müssen eine Ware setzen, bevor bestätigt wird.");
            // Reserving the caller's item again also catches an item the caller no longer holds
            // since the offer.
            if (!ReserveSide(deal, player.Id, out var err)) return (false, err);
            if (deal.LeftPlayerId == player.Id) deal.LeftConfirmedVersion = deal.Version;
            else deal.RightConfirmedVersion = deal.Version;
            // ExecuteSwap runs inside the same lock. If it refuses, both confirmations stay
            // recorded and the deal stays open.
            if (deal.LeftConfirmedVersion == deal.Version && deal.RightConfirmedVersion == deal.Version)
                return ExecuteSwap(deal);
            Emit?.Invoke("tausch_confirm", player, [("deal", deal.Id), ("version", deal.Version), ("done", false)]);
            return (true, $"Bestätigt für v{deal.Version}. Warte auf die Gegenpartei. Ändert jemand das Angebot, gilt diese Bestätigung nicht mehr.");
        }
    }

    /// <summary>
    /// Replaces the caller's item in an open deal and always bumps the version, so every earlier
    /// confirmation, the caller's included, stops counting.
    /// </summary>
    private (bool Ok, string Message) ChangeSwap(Player player, string token, string itemToken)
    {
        lock (_gate)
        {
            var deal = FindSwap(token);
            if (deal == null || deal.Status != SwapStatus.Open) return (false, "Kein offener Tausch.");
            if (deal.LeftPlayerId != player.Id && deal.RightPlayerId != player.Id)
                return (false, "Das ist nicht dein Tausch.");
            if (!TryOfferItem(player, itemToken, out var kind, out var id, out var label, out var err))
                return (false, err);
            ReleaseSide(deal, player.Id);
            SetSide(deal, player.Id, kind, id, label);
            if (!ReserveSide(deal, player.Id, out err)) return (false, err);
            deal.Version++;
            // invalid only changes the wording of the reply; it is true when anyone had confirmed
            // before the bump.
            var invalid = (deal.LeftConfirmedVersion > 0 && deal.LeftConfirmedVersion != deal.Version)
                          || (deal.RightConfirmedVersion > 0 && deal.RightConfirmedVersion != deal.Version);
            Emit?.Invoke("tausch_change", player, [("deal", deal.Id), ("version", deal.Version), ("stale", invalid)]);
            return (true, invalid
                ? $"Angebot geändert: Tausch {deal.Id[..8]} jetzt v{deal.Version}. {PreviewLine(deal)}. Vorherige Zustimmung ist ungültig. Beide müssen neu bestätigen."
                : $"Angebot geändert: Tausch {deal.Id[..8]} jetzt v{deal.Version}. {PreviewLine(deal)}. Beide müssen neu bestätigen.");
        }
    }

    /// <summary>
    /// Either participant may cancel; CancelDeal releases both sides and resets the confirmations.
    /// </summary>
    private (bool Ok, string Message) CancelSwap(Player player, string token)
    {
        lock (_gate)
        {
            var deal = FindSwap(token);
            if (deal == null) return (false, "Kein solcher Tausch.");
            if (deal.Status != SwapStatus.Open) return (false, "Der Tausch ist nicht mehr offen.");
            if (deal.LeftPlayerId != player.Id && deal.RightPlayerId != player.Id)
                return (false, "Nur eine beteiligte Seite kann abbrechen.");
            CancelDeal(_state, deal, "abgebrochen");
            return (true, "Tausch abgebrochen. Reservierte Ware liegt wieder bei den Eigentümern.");
        }
    }

    /// <summary>
    /// Completes a swap both sides have confirmed. Each side's reserved item is checked again and
    /// both players must be loaded; then the items are delivered crosswise and a ledger entry is
    /// written.
    /// </summary>
    private (bool Ok, string Message) ExecuteSwap(SwapDeal deal)
    {
        if (deal.Left == null || deal.Right == null) return (false, "Tausch unvollständig.");
        // A license must still be Reserved by the offering player; a part only has to still be in
        // the reserved pool.
        if (!OwnsReserved(deal.Left) || !OwnsReserved(deal.Right))
            return (false, "Eine Seite hält die angebotene Ware nicht mehr. Änderung verlangt neue Bestätigung.");
        var left = _state.Players.GetValueOrDefault(deal.LeftPlayerId);
        var right = _state.Players.GetValueOrDefault(deal.RightPlayerId);
        if (left == null || right == null) return (false, "Beide Seiten müssen online sein, damit der Tausch abgeschlossen wird.");
        // Left's item goes to the right player and right's item to the left player. The giver is
        // passed so that their module slots for a delivered license can be dropped.
        DeliverSwap(deal.Left, recipient: right, giver: left);
        DeliverSwap(deal.Right, recipient: left, giver: right);
        deal.Status = SwapStatus.Completed;
        var trade = new SwapTrade
        {
            Id = Guid.NewGuid().ToString("N"),
            DealId = deal.Id,
            Version = deal.Version,
            LeftPlayerId = deal.LeftPlayerId,
            RightPlayerId = deal.RightPlayerId,
            LeftKind = deal.Left.Kind.ToString(),
            LeftItemId = deal.Left.ItemId,
            RightKind = deal.Right.Kind.ToString(),
            RightItemId = deal.Right.ItemId,
            Tick = _state.World.Tick,
        };
        deal.TradeId = trade.Id;
        _state.Licenses.SwapLedger.Add(trade);
        // Use is rebuilt for both players after delivery, so received licenses take effect and
        // given ones end.
        SyncUse(left); SyncUse(right);
        Emit?.Invoke("tausch_done", left, [("deal", deal.Id), ("trade", trade.Id), ("version", deal.Version)]);
        return (true, $"Tausch abgeschlossen (Handel {trade.Id[..8]}, Vorschau v{deal.Version}). Besitzprüfung wie beim Kauf: jede Seite gibt genau die fixierte Ware ab.");
    }

    // ----- internals -----

    private LicenseGrant NewGrant(Player player, SoftwarePackage pkg, LicenseModel model, bool sellable, bool copyable, bool transferable, string? id = null)
    {
        // Shared grant factory: the player becomes author and holder, the audit starts Clean, and
        // the publisher is the catalog publisher for Released grants or the player otherwise.
        // Callers override author and publisher where provenance comes from elsewhere.
        return new LicenseGrant
        {
            Id = id ?? Guid.NewGuid().ToString("N"),
            PackageId = pkg.Id,
            Model = model,
            AuthorId = player.Id,
            AuthorLabel = player.Alias,
            PublisherId = model == LicenseModel.Released ? "public" : player.Id,
            PublisherLabel = model == LicenseModel.Released ? pkg.Publisher : player.Alias,
            Version = pkg.Version,
            Audit = AuditStatus.Clean,
            HolderKind = HolderKind.Player,
            HolderId = player.Id,
            Transferable = transferable,
            Sellable = sellable,
            Copyable = copyable,
            CreatedAtTick = _state.World.Tick,
        };
    }

    /// <summary>
    /// Deterministic id per player and package, with every non-alphanumeric character replaced by a
    /// dash; player p_1 and package scan.v2 give legacy-p-1-scan-v2.
    /// </summary>
    private static string LegacyId(string playerId, string packageId) => "legacy-" + new string((playerId + "-" + packageId).Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());

    /// <summary>
    /// True if an Active or Reserved grant for the package is held by the player, or carries this
    /// player's legacy id whoever holds it now. A migrated grant that was transferred away is
    /// therefore not recreated.
    /// </summary>
    private bool HasLegacyOrActive(Player player, string packageId) =>
        _state.Licenses.Grants.Values.Any(g => g.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase)
            && g.Status is LicenseStatus.Active or LicenseStatus.Reserved
            && (g.HolderKind == HolderKind.Player && g.HolderId == player.Id || g.Id == LegacyId(player.Id, packageId)));

    /// <summary>
    /// Active grants of one package held directly by the player; Reserved grants are left out.
    /// </summary>
    private IEnumerable<LicenseGrant> ActiveHeld(Player player, string packageId) =>
        _state.Licenses.Grants.Values.Where(g => g.Status == LicenseStatus.Active && g.HolderKind == HolderKind.Player && g.HolderId == player.Id && g.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// All grants the player holds or that belong to their crew, in creation order and in any
    /// status.
    /// </summary>
    private IEnumerable<LicenseGrant> VisibleTo(Player player) =>
        _state.Licenses.Grants.Values.Where(g => VisibleGrant(g, player)).OrderBy(g => g.CreatedAtTick);

    /// <summary>
    /// Crew grants are visible to every member, seated or not.
    /// </summary>
    private static bool VisibleGrant(LicenseGrant g, Player player) =>
        (g.HolderKind == HolderKind.Player && g.HolderId == player.Id)
        || (g.Model == LicenseModel.Crew && player.CrewId is { } cid && g.HolderId == cid);

    private void SyncUse(Player player) => SyncUse(_state, player);

    /// <summary>Rebuilds the installed-module set strictly from grants (never a second account slot).</summary>
    internal static void SyncUse(GameState state, Player player)
    {
        // Every catalog module the player may use according to CanUse; modules not in the catalog
        // drop out of Modules entirely.
        var allowed = ModuleCatalog.Modules.Select(m => m.Id).Where(id => CanUse(state, player, id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Modules is replaced rather than merged, so grants are the only source of installed
        // modules.
        player.Modules.Clear();
        foreach (var id in allowed) player.Modules.Add(id);
        // Slots that point at modules no longer usable are removed before Loadout.SanitizeSlots
        // runs.
        player.ModuleSlots.RemoveAll(id => !player.Modules.Contains(id));
        Loadout.SanitizeSlots(player);
    }

    /// <summary>
    /// Frees the player's seats on every grant of the given crew, removes the related slots and
    /// rebuilds use; grants where the player had no seat are left alone.
    /// </summary>
    private static void DropCrewUse(GameState state, string crewId, Player player)
    {
        foreach (var grant in state.Licenses.Grants.Values.Where(g => g.Model == LicenseModel.Crew && g.HolderId == crewId))
        {
            if (!grant.Installs.Remove(player.Id)) continue;
            DropInstall(player, grant.PackageId);
        }
        SyncUse(state, player);
    }

    /// <summary>
    /// Only clears loadout slots for the package. Modules itself is recomputed by SyncUse, which
    /// the callers run afterwards.
    /// </summary>
    private static void DropInstall(Player player, string packageId) =>
        player.ModuleSlots.RemoveAll(s => s.Equals(packageId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Personal handover used by Transfer. The sender's slots are dropped, seats are cleared, and
    /// both players' use is rebuilt, so the sender loses the module and the recipient gains it.
    /// </summary>
    private void MoveLicense(LicenseGrant grant, Player from, Player to)
    {
        DropInstall(from, grant.PackageId);
        grant.HolderKind = HolderKind.Player;
        grant.HolderId = to.Id;
        grant.PublisherId = to.Id;
        grant.PublisherLabel = to.Alias;
        grant.Installs.Clear();
        grant.Status = LicenseStatus.Active;
        SyncUse(from);
        SyncUse(to);
    }

    /// <summary>
    /// Locks a grant for a listing or swap. Once Reserved it no longer counts in CanUse, so the
    /// owner's slots and seats for it are removed and their use is rebuilt.
    /// </summary>
    private void ReserveLicense(LicenseGrant grant, Player owner)
    {
        DropInstall(owner, grant.PackageId);
        grant.Status = LicenseStatus.Reserved;
        grant.Installs.Clear();
        SyncUse(owner);
    }

    /// <summary>
    /// Resolves a token to the one grant the player holds personally in Active or Reserved state.
    /// It first tries an exact id or a globally unique id prefix. It then takes the player's active
    /// grants of a package with that id, plus their grants whose id starts with the token, and
    /// requires exactly one match. Two active copies of one package make the package id ambiguous,
    /// so an id prefix is needed.
    /// </summary>
    private bool TryOwned(Player player, string token, out LicenseGrant grant)
    {
        grant = null!;
        if (TryGrant(token, out var candidate) && candidate.HolderKind == HolderKind.Player && candidate.HolderId == player.Id
            && candidate.Status is LicenseStatus.Active or LicenseStatus.Reserved)
        {
            grant = candidate;
            return true;
        }
        var matches = ActiveHeld(player, token).Concat(
            _state.Licenses.Grants.Values.Where(g => g.HolderKind == HolderKind.Player && g.HolderId == player.Id && g.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase)
                && g.Status is LicenseStatus.Active or LicenseStatus.Reserved)).Distinct().ToArray();
        if (matches.Length != 1) return false;
        grant = matches[0];
        return true;
    }

    /// <summary>
    /// Tries the exact dictionary key first, then an id prefix that must match exactly one of all
    /// grants. Blank tokens are refused because an empty prefix would match every grant.
    /// </summary>
    private bool TryGrant(string token, out LicenseGrant grant)
    {
        grant = null!;
        if (string.IsNullOrWhiteSpace(token)) return false;
        if (_state.Licenses.Grants.TryGetValue(token, out var found))
        {
            grant = found;
            return true;
        }
        var matches = _state.Licenses.Grants.Values.Where(g => g.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length != 1) return false;
        grant = matches[0];
        return true;
    }

    /// <summary>
    /// Finds the single grant of the player's crew matching a package id or an id prefix; zero or
    /// several matches fail.
    /// </summary>
    private bool TryCrewPackage(Player player, string token, out LicenseGrant grant)
    {
        grant = null!;
        if (player.CrewId == null) return false;
        var matches = _state.Licenses.Grants.Values
            .Where(g => g.Model == LicenseModel.Crew && g.HolderId == player.CrewId && (g.PackageId.Equals(token, StringComparison.OrdinalIgnoreCase) || g.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (matches.Length != 1) return false;
        grant = matches[0];
        return true;
    }

    /// <summary>
    /// Listings follow the same lookup rule as grants: exact id, then a unique id prefix, with
    /// blank tokens refused.
    /// </summary>
    private LicenseListing? FindListing(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        if (_state.Licenses.Listings.TryGetValue(token, out var exact)) return exact;
        var matches = _state.Licenses.Listings.Values.Where(l => l.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Swap deals use the same exact-then-unique-prefix rule.
    /// </summary>
    private SwapDeal? FindSwap(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        if (_state.Licenses.Swaps.TryGetValue(token, out var exact)) return exact;
        var matches = _state.Licenses.Swaps.Values.Where(d => d.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    private IEnumerable<LicenseListing> OpenListings() =>
        _state.Licenses.Listings.Values.Where(l => l.Status == UsedListingStatus.Open).OrderBy(l => l.ListedAtTick);

    /// <summary>
    /// Unordered, following dictionary enumeration; Project sorts its own copy by creation tick.
    /// </summary>
    private IEnumerable<SwapDeal> OpenSwapsFor(Player player) =>
        _state.Licenses.Swaps.Values.Where(d => d.Status == SwapStatus.Open && (d.LeftPlayerId == player.Id || d.RightPlayerId == player.Id));

    /// <summary>
    /// Matches id or alias case-insensitively and returns the first loaded player found, so only
    /// loaded players can be targets.
    /// </summary>
    private Player? FindPlayer(string token) =>
        _state.Players.Values.FirstOrDefault(p => p.Id.Equals(token, StringComparison.OrdinalIgnoreCase) || p.Alias.Equals(token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pays a loaded seller directly, with a bank record. Otherwise the amount adds up in
    /// PendingCredits, which Settle pays out later. Zero or negative amounts are ignored.
    /// </summary>
    private void CreditSeller(string sellerId, int amount)
    {
        if (amount <= 0) return;
        if (_state.Players.TryGetValue(sellerId, out var seller))
        {
            seller.Money += amount;
            seller.Bank.Record("Von", "Lizenzmarkt", seller.AccountNumber.ToString(), amount, _state.World.Tick);
        }
        else
            _state.Licenses.PendingCredits[sellerId] = _state.Licenses.PendingCredits.GetValueOrDefault(sellerId) + amount;
    }

    /// <summary>
    /// Resolves what the caller can put into a swap: a personal, active, transferable license that
    /// is not a crew grant, or else a part in rig stock. Installed parts get their own refusal so
    /// the player knows to remove them first.
    /// </summary>
    private bool TryOfferItem(Player player, string token, out SwapItemKind kind, out string id, out string label, out string error)
    {
        kind = SwapItemKind.License; id = ""; label = ""; error = "";
        if (TryOwned(player, token, out var grant))
        {
            if (grant.Status != LicenseStatus.Active || !grant.Transferable)
            {
                error = "Diese Lizenz ist nicht tauschbar (reserviert oder Modell ohne Transfer).";
                return false;
            }
            if (grant.Model == LicenseModel.Crew)
            {
                error = "Crew-Lizenzen tauschst du nicht. Erst persönlich zuweisen.";
                return false;
            }
            kind = SwapItemKind.License; id = grant.Id; label = PackageName(grant);
            return true;
        }
        var part = FindStock(player, token);
        if (part != null)
        {
            kind = SwapItemKind.Part; id = part.Id; label = part.Name;
            return true;
        }
        if (FindInstalled(player, token) != null)
        {
            error = "Eingebaute Teile sind nicht tauschbar. Erst austauschen.";
            return false;
        }
        error = "Keine solche Ware (Lizenz oder Lagerteil).";
        return false;
    }

    /// <summary>
    /// Looks up the other party's item without reserving it. It accepts a license they hold in any
    /// state, a part in their stock, or a part they have already reserved in an open swap.
    /// </summary>
    private bool TryPeekItem(Player other, string token, out SwapItemKind kind, out string id, out string label, out string error)
    {
        kind = SwapItemKind.License; id = ""; label = ""; error = "";
        // TryGrant widens the search to any grant id, and the holder check below then requires the
        // other party to hold it personally.
        if (TryOwned(other, token, out var grant) || TryGrant(token, out grant))
        {
            if (grant.HolderKind != HolderKind.Player || grant.HolderId != other.Id)
            {
                error = "Die Gegenpartei hält diese Lizenz nicht.";
                return false;
            }
            kind = SwapItemKind.License; id = grant.Id; label = PackageName(grant);
            return true;
        }
        // Parts are tried in this order: rig stock, then an exact key in the reserved pool if one
        // of this player's open swaps reserved it, then a unique id prefix among their reserved
        // parts, then a unique id prefix in stock.
        var part = FindStock(other, token) ?? (_state.Licenses.ReservedParts.TryGetValue(token, out var reserved) && ReservedBy(other.Id, reserved.Id) ? reserved : null)
            ?? UniquePrefix(_state.Licenses.ReservedParts.Values.Where(i => ReservedBy(other.Id, i.Id)).ToArray(), token);
        part ??= other.Rig != null ? UniquePrefix(other.Rig.Stock, token) : null;
        if (part != null)
        {
            kind = SwapItemKind.Part; id = part.Id; label = part.Name;
            return true;
        }
        if (other.Rig != null && FindInstalled(other, token) != null)
        {
            error = "Die Gegenpartei hat dieses Teil eingebaut.";
            return false;
        }
        error = "Die Gegenpartei hält diese Ware nicht (gleiche Besitzprüfung wie beim Kauf).";
        return false;
    }

    /// <summary>
    /// A part counts as reserved by a player when an open deal has a part side by that player with
    /// that id.
    /// </summary>
    private bool ReservedBy(string playerId, string partId) =>
        _state.Licenses.Swaps.Values.Any(d => d.Status == SwapStatus.Open
            && new[] { d.Left, d.Right }.Any(s => s != null && s.Kind == SwapItemKind.Part && s.PlayerId == playerId && s.ItemId == partId));

    /// <summary>
    /// Ownership check before the other side is reserved: a license held personally in Active or
    /// Reserved state, or a part in their stock or anywhere in the reserved pool.
    /// </summary>
    private bool TryPeekOwned(Player other, SwapItemKind kind, string id)
    {
        if (kind == SwapItemKind.License)
            return TryGrant(id, out var g) && g.HolderKind == HolderKind.Player && g.HolderId == other.Id && g.Status is LicenseStatus.Active or LicenseStatus.Reserved;
        return other.Rig?.Stock.Any(i => i.Id == id) == true || _state.Licenses.ReservedParts.ContainsKey(id);
    }

    private bool OwnsReserved(SwapSide side)
    {
        // Final check before delivery.
        if (side.Kind == SwapItemKind.License)
            return TryGrant(side.ItemId, out var g) && g.Status == LicenseStatus.Reserved && g.HolderId == side.PlayerId;
        return _state.Licenses.ReservedParts.ContainsKey(side.ItemId);
    }

    /// <summary>
    /// Writes the side that belongs to playerId; any id that is not the left player is treated as
    /// the right side.
    /// </summary>
    private void SetSide(SwapDeal deal, string playerId, SwapItemKind kind, string id, string label)
    {
        var side = new SwapSide { PlayerId = playerId, Kind = kind, ItemId = id, Label = label };
        if (deal.LeftPlayerId == playerId) deal.Left = side;
        else deal.Right = side;
    }

    /// <summary>
    /// Releases a single side outside any stored deal. It wraps the side in a temporary deal where
    /// both players are playerId, so ReleaseSide picks the Left slot.
    /// </summary>
    internal void ReleaseDealSide(string playerId, SwapSide? side)
    {
        if (side == null) return;
        var tmp = new SwapDeal { Id = "tmp", LeftPlayerId = playerId, RightPlayerId = playerId, Left = side };
        ReleaseSide(tmp, playerId);
    }

    internal void ReleaseSide(SwapDeal deal, string playerId)
    {
        // Undoes a side's reservation. A license that is reserved and held by the player returns
        // to Active, a reserved part leaves the pool and goes back to the player, then the side is
        // cleared and use rebuilt. An empty side does nothing.
        var side = deal.LeftPlayerId == playerId ? deal.Left : deal.Right;
        if (side == null) return;
        if (side.Kind == SwapItemKind.License && TryGrant(side.ItemId, out var grant) && grant.Status == LicenseStatus.Reserved && grant.HolderId == playerId)
            grant.Status = LicenseStatus.Active;
        if (side.Kind == SwapItemKind.Part && _state.Licenses.ReservedParts.Remove(side.ItemId, out var part) && _state.Players.TryGetValue(playerId, out var player))
            ReturnPart(player, part);
        if (deal.LeftPlayerId == playerId) deal.Left = null; else deal.Right = null;
        if (_state.Players.TryGetValue(playerId, out var p)) SyncUse(p);
    }

    private bool ReserveSide(SwapDeal deal, string playerId, out string error)
    {
        // Reserves the item on the player's side and can safely run twice: a license already
        // Reserved, or a part already in the pool, counts as success, so confirming can call it
        // again.
        error = "";
        var side = deal.LeftPlayerId == playerId ? deal.Left : deal.Right;
        if (side == null) { error = "Setze zuerst deine Ware."; return false; }
        if (!_state.Players.TryGetValue(playerId, out var player)) { error = "Spieler nicht erreichbar."; return false; }
        if (side.Kind == SwapItemKind.License)
        {
            // The license is found as an owned grant first, or else as any grant that records the
            // player as holder.
            if (!TryOwned(player, side.ItemId, out var grant) && !(TryGrant(side.ItemId, out grant) && grant.HolderId == playerId))
            {
                error = "Du hältst diese Lizenz nicht mehr.";
                return false;
            }
            if (grant.Status == LicenseStatus.Reserved) return true;
            if (grant.Status != LicenseStatus.Active || !grant.Transferable) { error = "Diese Lizenz ist nicht tauschbar."; return false; }
            ReserveLicense(grant, player);
        }
        else
        {
            if (_state.Licenses.ReservedParts.ContainsKey(side.ItemId)) return true;
            var part = FindStock(player, side.ItemId);
            if (part == null) { error = "Das Teil liegt nicht mehr im Lager."; return false; }
            // FindStock returned a part, so Rig is not null here; the part moves from stock into
            // the reserved pool under its id.
            player.Rig!.Stock.Remove(part);
            _state.Licenses.ReservedParts[part.Id] = part;
        }
        return true;
    }

    private void DeliverSwap(SwapSide side, Player recipient, Player giver)
    {
        // Hands one side's item to the recipient. A license becomes their Active grant with them
        // as publisher, and the giver's slots for it are removed; a part leaves the pool into the
        // recipient's storage.
        if (side.Kind == SwapItemKind.License && TryGrant(side.ItemId, out var grant))
        {
            grant.Status = LicenseStatus.Active;
            grant.HolderKind = HolderKind.Player;
            grant.HolderId = recipient.Id;
            grant.PublisherId = recipient.Id;
            grant.PublisherLabel = recipient.Alias;
            grant.Installs.Clear();
            DropInstall(giver, grant.PackageId);
        }
        else if (side.Kind == SwapItemKind.Part && _state.Licenses.ReservedParts.Remove(side.ItemId, out var part))
            ReturnPart(recipient, part);
    }

    private static void ReturnPart(Player player, PartItem part)
    {
        // Stock holds up to 6 parts and pickup up to 2. With no rig, or with both full, the part
        // is added to neither.
        if (player.Rig == null) return;
        if (player.Rig.Stock.Count < 6) player.Rig.Stock.Add(part);
        else if (player.Pickup.Count < 2) player.Pickup.Add(part);
    }

    private static void CancelDeal(GameState state, SwapDeal deal, string _)
    {
        // The method is static so OnCrewMemberLeft can call it, and it reaches ReleaseSide through
        // state.Alpha. When that is null, the deal is still marked cancelled with its
        // confirmations reset to 0.
        state.Alpha?.Licenses.ReleaseSide(deal, deal.LeftPlayerId);
        state.Alpha?.Licenses.ReleaseSide(deal, deal.RightPlayerId);
        deal.Status = SwapStatus.Cancelled;
        deal.LeftConfirmedVersion = deal.RightConfirmedVersion = 0;
    }

    private string PreviewLine(SwapDeal deal)
    {
        // One-line preview of both sides; an empty side shows a dash and a player who is not
        // loaded shows their id.
        var left = _state.Players.GetValueOrDefault(deal.LeftPlayerId)?.Alias ?? deal.LeftPlayerId;
        var right = _state.Players.GetValueOrDefault(deal.RightPlayerId)?.Alias ?? deal.RightPlayerId;
        return $"{left}: {deal.Left?.Label ?? "—"}  ↔  {right}: {deal.Right?.Label ?? "—"}";
    }

    private static string ConfirmedLabel(SwapDeal deal)
    {
        // Example: with version 3, left confirmed at 3 and right confirmed at 2, the label is
        // links+rechts ungültig v2; with neither confirmed it is keine.
        string? St(string name, int seen) => seen <= 0 ? null : seen == deal.Version ? name : name + " ungültig v" + seen;
        var parts = new[] { St("links", deal.LeftConfirmedVersion), St("rechts", deal.RightConfirmedVersion) }.Where(x => x != null);
        var text = string.Join("+", parts!);
        return string.IsNullOrEmpty(text) ? "keine" : text;
    }

    private static string PackageName(LicenseGrant grant) => SoftwareCatalog.Find(grant.PackageId)?.Name ?? grant.PackageId;

    private void Ensure(Player player)
    {
        // Order matters: craft memory comes first, migration then creates the grants SyncUse
        // relies on, pending credits are paid next, and finally the workshop's own Ensure runs if
        // present.
        EnsureCrafted(player);
        Migrate(player);
        Settle(player);
        _state.Alpha?.Workshop.Ensure(player);
    }

    private static PartItem? FindStock(Player player, string token) =>
        player.Rig == null ? null : FindByToken(player.Rig.Stock, token);

    private static PartItem? FindInstalled(Player player, string token) =>
        player.Rig == null ? null : FindByToken(player.Rig.Installed.Values, token);

    private static PartItem? FindByToken(IEnumerable<PartItem> items, string token)
    {
        // Tries the exact id first, then a model name that exactly one part has, then a unique id
        // prefix; otherwise null.
        var list = items.ToArray();
        return list.FirstOrDefault(i => i.Id.Equals(token, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(i => i.Model.Equals(token, StringComparison.OrdinalIgnoreCase) && list.Count(x => x.Model.Equals(token, StringComparison.OrdinalIgnoreCase)) == 1)
            ?? UniquePrefix(list, token);
    }

    private static PartItem? UniquePrefix(IReadOnlyList<PartItem> items, string token)
    {
        var matches = items.Where(i => i.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Every result, including failures and the plain listing, increments _state.Revision and
    /// carries the new value.
    /// </summary>
    private CommandResult Wrap((bool Ok, string Message) result) => Wrap(result.Ok, [result.Message]);
    private CommandResult Wrap(bool ok, IReadOnlyList<string> lines) =>
        new(ok, lines, ++_state.Revision);
}
