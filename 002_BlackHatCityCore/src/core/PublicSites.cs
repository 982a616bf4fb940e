/*
 * Implements the shell command family `site …` and the read-only projections of player-published
 * services stored in `state.Services`. `Execute` dispatches on the second token. Handlers that
 * change a site first call `Require`, which resolves the alias through `FindByAlias` and ranks the
 * caller with `AccessOf`. Every reply passes through `Reply`, which bumps `state.Revision`,
 * including errors and pure reads. `Project`, `ToDto` and `ToBlockDto` build DTOs that hide host
 * id and publisher list from anyone below Admin. Player text goes through `Sanitize` and alias
 * tokens through `NormalizeAlias`.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BlackHatCity.Core;

// Öffentliche Dienste in Meridian: feste Blöcke auf Kundenservern. Keine Markup-Sprache,
// keine Persistenzmutation durch Besuch (Master-Spec §15.11.2). Blöcke referenzieren
// Spielobjekte/IDs; Besuch schreibt weder Server- noch Asset-Bestand.
public static class PublicSites
{
    /// <summary>
    /// Length limits are in characters after sanitizing. MaxBlocks is checked by the block handlers
    /// before they add a block.
    /// </summary>
    public const int MaxTitle = 48; public const int MaxTagline = 120; public const int MaxText = 400;
    public const int MaxBlocks = 8;
    /// <summary>
    /// Matches either a single letter or digit, or 2 to 24 characters that start and end with a
    /// letter or digit and have hyphens only inside. Uppercase never matches, so callers normalize
    /// to lowercase first.
    /// </summary>
    private static readonly Regex AliasShape = new("^[a-z0-9]([a-z0-9-]{0,22}[a-z0-9])?$", RegexOptions.Compiled);
    // Reservierte/irreführende Aliasse: kein Bildbetrug mit Systemdiensten (§15.11.2).
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    { "home", "internic", "host", "vendor", "node", "market", "site", "www", "meridian", "admin", "localhost" };

    /// <summary>
    /// Compares the normalized token with aliases, and the raw token with service ids, both
    /// ignoring case, and takes the first hit. Returns null when nothing matches. Aliases are kept
    /// unique by Publish, so an alias match is unambiguous.
    /// </summary>
    public static PublishedService? FindByAlias(GameState state, string token)
    {
        string alias = NormalizeAlias(token);
        return state.Services.Values.FirstOrDefault(s => s.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)
            || s.Id.Equals(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Admin comes from managing the host server and outranks publisher membership. If the host can
    /// no longer be found, nobody is Admin, and a listed publisher still gets Publisher.
    /// </summary>
    public static SiteAccess AccessOf(GameState state, string actorId, PublishedService service)
    {
        var host = HostYard.Find(state, service.HostId);
        if (host is not null && HostYard.CanManageServers(state, actorId, host)) return SiteAccess.Admin;
        return service.Publishers.Contains(actorId) ? SiteAccess.Publisher : SiteAccess.Guest;
    }

    // Projektion nach Rechten: Gast sieht nur gelistete Seiten; Betreiberdaten nur Admin.
    public static IReadOnlyList<PublicSiteDto> Project(GameState state, string viewerId)
    {
        var result = new List<PublicSiteDto>();
        // Ordinal alias order keeps the projection stable between calls.
        foreach (var service in state.Services.Values.OrderBy(s => s.Alias, StringComparer.Ordinal))
        {
            var access = AccessOf(state, viewerId, service);
            // Unlisted sites are hidden only from guests. Publishers and admins still see them.
            if (!service.Listed && access == SiteAccess.Guest) continue;
            result.Add(ToDto(state, service, access));
        }
        return result;
    }

    public static PublicSiteDto ToDto(GameState state, PublishedService service, SiteAccess access)
    {
        // A site whose host is missing shows the profile "Relay" and the owner "Unbekannt". HostId
        // and the ordinally sorted publisher ids are filled only for Admin and are null otherwise.
        var host = HostYard.Find(state, service.HostId);
        bool admin = access == SiteAccess.Admin;
        return new PublicSiteDto(
            service.Alias, service.Title, service.Tagline,
            host is null ? "Relay" : HostCatalog.Label(host.Profile),
            OwnerLabel(state, host), access.ToString(), service.Listed,
            service.Blocks.Select(block => ToBlockDto(state, service, block)).ToArray(),
            admin ? service.HostId : null,
            admin ? service.Publishers.Order(StringComparer.Ordinal).ToArray() : null);
    }

    /// <summary>
    /// Depot ids map to catalog names and fall back to the raw id when no name is known. Shop
    /// entries are not stored in the block. They are read from UsedExchange at each projection, so
    /// they always reflect current offers. An empty shop text becomes "Gebrauchtmarkt", and any
    /// other kind renders as plain text.
    /// </summary>
    public static SiteBlockDto ToBlockDto(GameState state, PublishedService service, SiteBlock block)
        => block.Kind switch
        {
            SiteBlockKind.CrewCard => new SiteBlockDto("CrewCard", block.Text, Array.Empty<string>()),
            SiteBlockKind.Depot => new SiteBlockDto("Depot", block.Text,
                block.Assets.Select(id => SiteAssetCatalog.NameOf(id) ?? id).ToArray()),
            SiteBlockKind.Shop => new SiteBlockDto("Shop", block.Text.Length > 0 ? block.Text : "Gebrauchtmarkt",
                UsedExchange.ShopLines(state, service).ToArray()),
            _ => new SiteBlockDto("Text", block.Text, Array.Empty<string>())
        };

    // ----- Shell: site ... ---------------------------------------------------

    public static CommandResult Execute(GameState state, Player player, string[] tokens)
    {
        // Eigenes Relay ist automatisch gehostete Bühne (§24.1/§24.2).
        HostYard.EnsureFromOwnRelay(state, player);
        // A missing subcommand means "status", and unknown subcommands also fall through to
        // Status.
        string sub = tokens.ElementAtOrDefault(1)?.ToLowerInvariant() ?? "status";
        return sub switch
        {
            "list" => List(state, player),
            "publish" => Publish(state, player, tokens),
            "unpublish" => Unpublish(state, player, tokens),
            "visit" => Visit(state, player, tokens),
            "set" => Set(state, player, tokens),
            "card" => AddCard(state, player, tokens),
            "depot" => AddDepot(state, player, tokens),
            "shop" => AddShop(state, player, tokens),
            "text" => AddText(state, player, tokens),
            "grant" => Grant(state, player, tokens),
            "revoke" => Revoke(state, player, tokens),
            _ => Status(state, player)
        };
    }

    // Crew-Ende (Löschung/Inaktivität) nimmt sie aus dem Verzeichnis (§15.11.2).
    public static void UnlistForCrew(GameState state, string crewId)
    {
        // Only clears Listed, so sites on crew-owned hosts stay reachable for admins and
        // publishers. No Reply is produced, so Revision is not bumped here.
        foreach (var host in HostYard.OfOwner(state, HostOwnerKind.Crew, crewId))
            foreach (var site in state.Services.Values.Where(s => s.HostId == host.Id))
                site.Listed = false;
    }

    // Text aus Spieler-/Crew-Eingaben: Steuerzeichen raus, Länge begrenzt (§15.11.2 Immersion).
    public static string Sanitize(string? raw, int max)
    {
        // Null, empty or whitespace-only input yields "", and callers treat "" as missing text.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new StringBuilder();
        foreach (var ch in raw)
        {
            // Control characters are dropped except tab and newline, so multi-line text survives.
            if (char.IsControl(ch) && ch is not ('\t' or '\n')) continue;
            sb.Append(ch);
            // Collection stops 32 characters past the limit, leaving slack for tags removed below.
            // For example, with max 48 a 200-character input stops at 80 kept characters, then
            // tags are stripped, it is trimmed, and it is cut to 48.
            if (sb.Length >= max + 32) break;
        }
        // Only tag-shaped runs are removed: `<` or `</` followed by a letter up to the next `>`.
        // So "<b>" and "</script>" vanish, while "<3" stays.
        var plain = Regex.Replace(sb.ToString(), "</?[a-zA-Z][^>]*>", ""); // keine HTML-/Script-Anmutung
        plain = plain.Replace('\r', ' ').Trim();
        // Truncation can leave trailing spaces at the cut, so they are trimmed again.
        return plain.Length <= max ? plain : plain[..max].TrimEnd();
    }

    public static string NormalizeAlias(string? raw)
    {
        // Strips the suffix before the prefix, so "Site:Shop.Meridian" becomes
        // "site:shop.meridian", then "site:shop", then "shop". Null becomes "".
        string s = (raw ?? "").Trim().ToLowerInvariant();
        if (s.EndsWith(".meridian", StringComparison.Ordinal)) s = s[..^".meridian".Length];
        if (s.StartsWith("site:", StringComparison.Ordinal)) s = s["site:".Length..];
        return s;
    }

    /// <summary>
    /// The revision is incremented before the result is built, so every reply, even a failed check,
    /// carries a fresh revision number.
    /// </summary>
    private static CommandResult Reply(GameState state, bool ok, params string[] lines)
        => new(ok, lines, ++state.Revision);

    private static CommandResult Status(GameState state, Player player)
    {
        // The counts differ in scope. Sites counts only services where the player is Publisher or
        // Admin. Listed counts every listed service in the game.
        var managed = HostYard.ManagedBy(state, player.Id).ToArray();
        var sites = state.Services.Values.Where(s => AccessOf(state, player.Id, s) != SiteAccess.Guest).ToArray();
        int listed = state.Services.Values.Count(s => s.Listed);
        if (managed.Length == 0 && sites.Length == 0)
            return Reply(state, true,
                $"Keine eigenen Dienste. {listed} öffentliche Einträge: site list. Zum Veröffentlichen brauchst du ein eigenes Relay (op upgrade relay) oder ein C03-Server-Asset.");
        var lines = new List<string> { $"{sites.Length} eigene Seite(n), {managed.Length} verwaltbare Server, {listed} im Verzeichnis." };
        foreach (var site in sites)
            lines.Add($"{site.Alias}.meridian · {(site.Listed ? "öffentlich" : "privat")} · {AccessOf(state, player.Id, site)} · {site.Title}");
        return Reply(state, true, lines.ToArray());
    }

    private static CommandResult List(GameState state, Player player)
    {
        // Uses the same visibility rule as Project: listed sites plus unlisted ones the viewer can
        // publish to or manage.
        var shown = state.Services.Values
            .Where(s => s.Listed || AccessOf(state, player.Id, s) != SiteAccess.Guest)
            .OrderBy(s => s.Alias, StringComparer.Ordinal).ToArray();
        if (shown.Length == 0) return Reply(state, true, "Verzeichnis leer. Niemand hat bisher eine Seite veröffentlicht.");
        return Reply(state, true, shown.Select(s =>
            $"{s.Alias}.meridian · {s.Title} · {(s.Listed ? "öffentlich" : "privat")} · {AccessOf(state, player.Id, s)}").ToArray());
    }

    private static CommandResult Publish(GameState state, Player player, string[] tokens)
    {
        // Expected tokens: [0] "site", [1] "publish", [2] alias, and [3…] an optional title.
        if (tokens.Length < 3) return Reply(state, false, "site publish [alias] [titel]. Alias: 2–24 Zeichen, Buchstaben/Ziffern/Bindestrich.");
        string alias = NormalizeAlias(tokens[2]);
        if (!AliasShape.IsMatch(alias) || Reserved.Contains(alias) || Regex.IsMatch(alias, @"^\d{1,3}(\.\d{1,3}){3}$"))
            return Reply(state, false, "Ungültiger Alias. 2–24 Zeichen, Kleinbuchstaben, Ziffern, Bindestrich — keine Spiel-IP.");
        // Uniqueness is checked case-insensitively across all services, whoever hosts them.
        if (state.Services.Values.Any(s => s.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)))
            return Reply(state, false, $"Alias '{alias}' ist schon vergeben.");
        // The site lands on the first server ManagedBy yields for this player. The player cannot
        // choose among several.
        var host = HostYard.ManagedBy(state, player.Id).FirstOrDefault();
        if (host is null) return Reply(state, false, "Kein verwaltbarer Server. Kaufe zuerst ein eigenes Relay (op upgrade relay) oder ein C03-Asset.");
        // The title words are joined with spaces. If the sanitized title ends up empty, the
        // player's alias is used instead.
        string title = Sanitize(tokens.Length > 3 ? string.Join(' ', tokens.Skip(3)) : player.Alias, MaxTitle);
        if (title.Length == 0) title = player.Alias;
        // The id is a GUID in "N" format, 32 hex digits. A new site starts listed, with an empty
        // tagline and no blocks.
        var site = new PublishedService { Id = Guid.NewGuid().ToString("N"), HostId = host.Id, Alias = alias, Title = title, Tagline = "", Listed = true };
        state.Services[site.Id] = site;
        return Reply(state, true, $"{alias}.meridian ist im Verzeichnis. Besuch: site visit {alias}. Blöcke: site card|depot|shop|text {alias}.");
    }

    private static CommandResult Unpublish(GameState state, Player player, string[] tokens)
    {
        var service = Require(state, player, tokens, SiteAccess.Admin, out var error);
        if (error is not null) return error;
        // Unpublishing only hides the site from guests. The service, its blocks and its publishers
        // remain.
        service!.Listed = false;
        return Reply(state, true, $"{service.Alias}.meridian ist nicht mehr im Verzeichnis. Die Seite bleibt für Admin/Publisher erreichbar.");
    }

    private static CommandResult Visit(GameState state, Player player, string[] tokens)
    {
        if (tokens.Length < 3) return Reply(state, false, "site visit [alias]");
        var service = FindByAlias(state, tokens[2]);
        if (service is null) return Reply(state, false, "Keine solche Seite.");
        var access = AccessOf(state, player.Id, service);
        // Guests get the same answer for an unlisted site as for a missing one, so its existence
        // is not revealed.
        if (!service.Listed && access == SiteAccess.Guest) return Reply(state, false, "Keine solche Seite.");
        var dto = ToDto(state, service, access);
        // The second line shows the tagline, or profile and owner label when no tagline is set.
        var lines = new List<string> { $"{dto.Alias}.meridian · {dto.Title}", string.IsNullOrWhiteSpace(dto.Tagline) ? $"{dto.Profile} · {dto.OwnerLabel}" : dto.Tagline };
        if (dto.Blocks.Count == 0) lines.Add("Noch keine Blöcke. Publisher: site card|depot|text.");
        foreach (var block in dto.Blocks)
            lines.Add(block.Kind switch
            {
                "CrewCard" => $"Visitenkarte: {block.Text}",
                "Depot" => $"Depot: {(block.Assets.Count > 0 ? string.Join(", ", block.Assets) : "leer")}",
                "Shop" => $"Gebrauchtmarkt: {(block.Assets.Count == 0 ? "keine Angebote — Kauf über markt" : string.Join("; ", block.Assets))}",
                _ => block.Text
            });
        return Reply(state, true, lines.ToArray());
    }

    private static CommandResult Set(GameState state, Player player, string[] tokens)
    {
        var service = Require(state, player, tokens, SiteAccess.Publisher, out var error);
        if (error is not null) return error;
        // Tokens: [3] field name, [4…] value joined with spaces.
        string field = tokens.ElementAtOrDefault(3)?.ToLowerInvariant() ?? "";
        string value = tokens.Length > 4 ? string.Join(' ', tokens.Skip(4)) : "";
        if (field == "title")
        {
            string t = Sanitize(value, MaxTitle);
            // A title cannot be cleared, whereas a tagline may be set to "" to remove it.
            if (t.Length == 0) return Reply(state, false, "Titel fehlt.");
            service!.Title = t;
            return Reply(state, true, $"Titel gesetzt: {t}");
        }
        if (field == "tagline")
        {
            service!.Tagline = Sanitize(value, MaxTagline);
            return Reply(state, true, "Untertitel gesetzt.");
        }
        return Reply(state, false, "site set [alias] title|tagline [text]");
    }

    private static CommandResult AddCard(GameState state, Player player, string[] tokens)
    {
        var service = Require(state, player, tokens, SiteAccess.Publisher, out var error);
        if (error is not null) return error;
        // This count also includes an existing card, so a site at eight blocks rejects this call
        // even if it only refreshes the card.
        if (service!.Blocks.Count >= MaxBlocks) return Reply(state, false, "Höchstens acht Blöcke auf einer Seite.");
        // Die Karte zeigt die Betreiber-Crew: die des Hosts, sonst die eigene.
        var host = HostYard.Find(state, service.HostId);
        // The crew of a crew-owned host wins. A player-owned host falls back to the caller's own
        // crew.
        Crew? crew = host is { OwnerKind: HostOwnerKind.Crew } && state.Crews.TryGetValue(host.OwnerId, out var c)
            ? c : null;
        if (crew is null && player.CrewId is not null) state.Crews.TryGetValue(player.CrewId, out crew);
        if (crew is null) return Reply(state, false, "Keine Crew für die Visitenkarte. Gründe zuerst eine Crew oder nutze einen Crew-Server.");
        // When the crew owner is not among the players, the card shows "Leiter".
        string leader = state.Players.TryGetValue(crew.OwnerId, out var owner) ? owner.Alias : "Leiter";
        string text = Sanitize($"{crew.Name} · {crew.Roles.Count} Mitglieder · Leitung {leader}", MaxText);
        // A site has at most one card, and calling again overwrites its text with current crew
        // data.
        var existing = service.Blocks.FirstOrDefault(b => b.Kind == SiteBlockKind.CrewCard);
        if (existing is null) service.Blocks.Add(new SiteBlock { Id = Guid.NewGuid().ToString("N"), Kind = SiteBlockKind.CrewCard, Text = text });
        else existing.Text = text;
        return Reply(state, true, $"Visitenkarte: {text}");
    }

    private static CommandResult AddDepot(GameState state, Player player, string[] tokens)
    {
        var service = Require(state, player, tokens, SiteAccess.Publisher, out var error);
        if (error is not null) return error;
        // The limit applies only when no depot exists yet, because an existing depot is replaced
        // rather than added.
        if (service!.Blocks.Count >= MaxBlocks && service.Blocks.All(b => b.Kind != SiteBlockKind.Depot))
            return Reply(state, false, "Höchstens acht Blöcke auf einer Seite.");
        // Der Artefakt-Katalog ist nur Namensquelle; der Block zeigt das Angebot als
        // Schaufenster. Kauf bleibt dezentral bei den Betreibern (§15.11.2/§15.6.7).
        var assets = tokens.Skip(3).Select(NormalizeAlias).Where(id => id.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Entries are normalized like aliases (trimmed, lowercased, suffix and prefix stripped),
        // emptied ones are dropped, and duplicates are removed ignoring case.
        if (assets.Length == 0) return Reply(state, false, "site depot [alias] [eintrag…]. Erlaubt: scan-fein, scan-rausch, own_relay.");
        // The risk check runs before the catalog check, so a risk id gets the risk message even if
        // the catalog would also reject it.
        if (assets.Any(RiskCatalog.IsRiskId)) return Reply(state, false, "Nur saubere Pakete. Risikopakete gehören nicht in den sicheren Shop.");
        if (assets.Any(id => !SiteAssetCatalog.IsAllowed(id)))
            return Reply(state, false, "Nur Katalog-Einträge im Depot: scan-fein, scan-rausch, own_relay. Kein freier Inhalt.");
        var depot = service.Blocks.FirstOrDefault(b => b.Kind == SiteBlockKind.Depot);
        if (depot is null) { depot = new SiteBlock { Id = Guid.NewGuid().ToString("N"), Kind = SiteBlockKind.Depot }; service.Blocks.Add(depot); }
        // The depot's list is replaced as a whole, not merged with earlier entries.
        depot.Assets.Clear(); depot.Assets.AddRange(assets);
        depot.Text = Sanitize("Software-Depot", MaxText);
        return Reply(state, true, $"Depot: {string.Join(", ", assets.Select(id => SiteAssetCatalog.NameOf(id)))}");
    }

    // Block 3 (§15.6.7/§15.11.2): Kein eigener Zahlungsbestand des Dienstes, keine
    // Gegenstandsverschiebung auf der Website. Der Block BINDET die öffentlichen
    // Gebrauchtmarkt-Angebote der Meridian-Betreiber (reine Leseprojektion) und weist
    // ehrlich als markt-kauf aus.
    private static CommandResult AddShop(GameState state, Player player, string[] tokens)
    {
        var service = Require(state, player, tokens, SiteAccess.Publisher, out var error);
        if (error is not null) return error;
        // As with the depot, a full site may still refresh its existing shop block.
        if (service!.Blocks.Count >= MaxBlocks && service.Blocks.All(b => b.Kind != SiteBlockKind.Shop))
            return Reply(state, false, "Höchstens acht Blöcke auf einer Seite.");
        var block = service.Blocks.FirstOrDefault(b => b.Kind == SiteBlockKind.Shop);
        if (block is null) service.Blocks.Add(new SiteBlock
        {
            Id = Guid.NewGuid().ToString("N"), Kind = SiteBlockKind.Shop, Text = "Gebrauchtmarkt"
        });
        else block.Text = "Gebrauchtmarkt";
        // Offers are read only to build the reply. The block itself stores just its text.
        var lines = UsedExchange.ShopLines(state, service);
        return Reply(state, true,
            lines.Count == 0
                ? "Shop-Block gesetzt. Offene Angebote des Betreibers erscheinen hier; Kauf bleibt markt kaufen."
                : $"Shop-Block: {string.Join("; ", lines)}");
    }

    private static CommandResult AddText(GameState state, Player player, string[] tokens)
    {
        var service = Require(state, player, tokens, SiteAccess.Publisher, out var error);
        if (error is not null) return error;
        // Text blocks accumulate: each call appends a new block until the limit is reached.
        if (service!.Blocks.Count >= MaxBlocks) return Reply(state, false, "Höchstens acht Blöcke auf einer Seite.");
        string text = Sanitize(string.Join(' ', tokens.Skip(3)), MaxText);
        if (text.Length == 0) return Reply(state, false, "site text [alias] [text]");
        service.Blocks.Add(new SiteBlock { Id = Guid.NewGuid().ToString("N"), Kind = SiteBlockKind.Text, Text = text });
        return Reply(state, true, "Textblock gesetzt.");
    }

    private static CommandResult Grant(GameState state, Player player, string[] tokens)
    {
        var service = Require(state, player, tokens, SiteAccess.Admin, out var error);
        if (error is not null) return error;
        var target = ResolvePlayer(state, tokens.ElementAtOrDefault(3));
        if (target is null) return Reply(state, false, "Kein Spieler mit diesem Alias.");
        // Admins are never added to Publishers, because their rights come from the host.
        if (AccessOf(state, target.Id, service!) == SiteAccess.Admin) return Reply(state, true, $"{target.Alias} verwaltet die Seite bereits.");
        service!.Publishers.Add(target.Id);
        return Reply(state, true, $"{target.Alias} darf die Seite bearbeiten, aber nicht verwalten.");
    }

    private static CommandResult Revoke(GameState state, Player player, string[] tokens)
    {
        var service = Require(state, player, tokens, SiteAccess.Admin, out var error);
        if (error is not null) return error;
        var target = ResolvePlayer(state, tokens.ElementAtOrDefault(3));
        if (target is null) return Reply(state, false, "Kein Spieler mit diesem Alias.");
        // Reports success even if the target was not a publisher. Host-based Admin rights are
        // unaffected.
        service!.Publishers.Remove(target.Id);
        return Reply(state, true, $"{target.Alias} ist wieder Gast.");
    }

    private static PublishedService? Require(GameState state, Player player, string[] tokens, SiteAccess needed, out CommandResult? error)
    {
        error = null;
        if (tokens.Length < 3) { error = Reply(state, false, "Alias fehlt."); return null; }
        var service = FindByAlias(state, tokens[2]);
        if (service is null) { error = Reply(state, false, "Keine solche Seite."); return null; }
        var access = AccessOf(state, player.Id, service);
        // The comparison relies on the enum ordering Guest below Publisher below Admin. Admin
        // therefore passes Publisher checks.
        if (access < needed)
        {
            error = Reply(state, false, needed == SiteAccess.Admin
                ? "Nur die Serververwaltung darf das (Owner/Admin des C03-Assets)."
                : "Nur Publisher oder Verwaltung dürfen die Seite ändern.");
            return null;
        }
        return service;
    }

    /// <summary>
    /// Matches id or alias ignoring case and returns the first such player. A null token yields
    /// null.
    /// </summary>
    private static Player? ResolvePlayer(GameState state, string? token)
        => token is null ? null : state.Players.Values.FirstOrDefault(p =>
            p.Id.Equals(token, StringComparison.OrdinalIgnoreCase) || p.Alias.Equals(token, StringComparison.OrdinalIgnoreCase));

    private static string OwnerLabel(GameState state, HostedServer? host)
    {
        // Fallback chain: crew name for a known crew owner, then the alias of a known player
        // owner, then a generic label chosen by owner kind.
        if (host is null) return "Unbekannt";
        if (host.OwnerKind == HostOwnerKind.Crew && state.Crews.TryGetValue(host.OwnerId, out var crew)) return $"Crew {crew.Name}";
        if (state.Players.TryGetValue(host.OwnerId, out var owner)) return owner.Alias;
        return host.OwnerKind == HostOwnerKind.Crew ? "Crew" : "Betreiber";
    }
}
