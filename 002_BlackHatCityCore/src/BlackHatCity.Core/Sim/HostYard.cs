/*
 * Keeps the bought server racks in the shared GameState.Servers dictionary and handles buying,
 * upgrading, switching profile, and using racks for compute offload and file stashing. Static
 * helpers query and register racks directly on a given GameState. The instance methods work on the
 * state passed to the constructor and report changes through the optional Emit callback. Access
 * has two levels: CanUse lets the owner or crew members use a rack, while CanManage limits changes
 * to the owner or crew managers. A rack holds at most one operation reservation; TryOffload and
 * TryStash take it and ReleaseOperation frees it.
 */
using BlackHatCity.Core;

namespace BlackHatCity.Core;

/// <summary>Gekaufte Server-Racks. Kaufen/Upgraden/Profil wechseln —
///   niemals pflichtig, nur eine Option, die CR kostet statt Tempo zu verschenken.</summary>
public sealed class HostYard
{
    /// <summary>
    /// Shared game state; every lookup and change below reads and writes its Servers and Crews
    /// dictionaries.
    /// </summary>
    private readonly GameState _state;
    /// <summary>
    /// Optional event sink taking an event name, the acting player and key/value pairs; when it is
    /// null, state changes happen without any event.
    /// </summary>
    public Action<string, Player, (string, object)[]>? Emit { get; set; }

    public HostYard(GameState state) => _state = state;

    public static HostedServer? Find(GameState state, string id) =>
        state.Servers.TryGetValue(id, out var h) ? h : null;

    /// <summary>
    /// Static variant of CanManage for callers without a HostYard; player racks need an exact
    /// ordinal id match, and crew racks need an existing crew whose CanManageServers accepts the
    /// actor.
    /// </summary>
    public static bool CanManageServers(GameState state, string actorId, HostedServer host) => host.OwnerKind switch
    {
        HostOwnerKind.Player => host.OwnerId.Equals(actorId, StringComparison.Ordinal),
        HostOwnerKind.Crew => state.Crews.TryGetValue(host.OwnerId, out var c) && c.CanManageServers(actorId),
        _ => false
    };

    public static IEnumerable<HostedServer> ManagedBy(GameState state, string actorId) =>
        state.Servers.Values.Where(host => CanManageServers(state, actorId, host));

    /// <summary>
    /// Materialised with ToArray so callers can change ownership while iterating without touching
    /// the live dictionary enumeration.
    /// </summary>
    public static IReadOnlyList<HostedServer> OfOwner(GameState state, HostOwnerKind kind, string ownerId) =>
        state.Servers.Values.Where(h => h.OwnerKind == kind && h.OwnerId == ownerId).ToArray();

    /// <summary>
    /// A blank or whitespace id gets a fresh 32-character hex GUID, and tier is clamped so 0 or
    /// negatives become 1. An existing entry with the same id is overwritten.
    /// </summary>
    public static HostedServer Register(GameState state, HostOwnerKind ownerKind, string ownerId,
        HostProfile profile = HostProfile.Relay, int tier = 1, string? id = null)
    {
        var host = new HostedServer
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id!,
            OwnerKind = ownerKind, OwnerId = ownerId, Profile = profile,
            Tier = Math.Max(1, tier), CreatedAtTick = state.World.Tick
        };
        state.Servers[host.Id] = host;
        return host;
    }

    /// <summary>Stabile ID des persönlichen Relay-Racks, das aus `own_relay` übernommen wird.</summary>
    public static string PersonalRelayId(string playerId) => HostCatalog.MigratedId(playerId);

    /// <summary>Übergangsweg: Spielstände mit bestehendem `own_relay` bekommen
    ///   einmalig ein persönliches Relay-Rack, ohne Startgeld oder Stufenanhebung.</summary>
    public static HostedServer? EnsureFromOwnRelay(GameState state, Player player)
    {
        // Any rack the player already owns wins, so a player who bought a rack never gets a second
        // migrated one.
        var owned = state.Servers.Values.FirstOrDefault(h => h.OwnerKind == HostOwnerKind.Player && h.OwnerId == player.Id);
        if (owned is not null) return owned;
        if (!player.Software.Contains("own_relay")) return null;
        var id = HostCatalog.MigratedId(player.Id);
        // The migrated id is derived from the player id, so repeated calls return the same rack
        // instead of creating duplicates.
        if (state.Servers.TryGetValue(id, out var existing)) return existing;
        var host = new HostedServer
        {
            Id = id, OwnerKind = HostOwnerKind.Player, OwnerId = player.Id,
            Profile = HostProfile.Relay, Tier = 1, CreatedAtTick = state.World.Tick
        };
        state.Servers[host.Id] = host;
        return host;
    }

    /// <summary>
    /// Instance version of the migration, run before Buy, Describe and ToDto; unlike
    /// EnsureFromOwnRelay it returns nothing and emits host_migrate when it creates the rack.
    /// </summary>
    public void Ensure(Player player)
    {
        if (!player.Software.Contains("own_relay")) return;
        if (PersonalOf(player.Id) is not null) return;
        var host = new HostedServer
        {
            Id = HostCatalog.MigratedId(player.Id), OwnerKind = HostOwnerKind.Player, OwnerId = player.Id,
            Profile = HostProfile.Relay, Tier = 1, CreatedAtTick = _state.World.Tick
        };
        _state.Servers[host.Id] = host;
        Emit?.Invoke("host_migrate", player, [("host", host.Id), ("from", "own_relay")]);
    }

    public HostedServer? PersonalOf(string playerId) => _state.Servers.Values
        .FirstOrDefault(h => h.OwnerKind == HostOwnerKind.Player && h.OwnerId == playerId);

    public HostedServer? CrewOf(string crewId) => _state.Servers.Values
        .FirstOrDefault(h => h.OwnerKind == HostOwnerKind.Crew && h.OwnerId == crewId);

    public IEnumerable<HostedServer> VisibleTo(Player player)
    {
        foreach (var host in _state.Servers.Values)
            if (CanUse(player, host)) yield return host;
    }

    /// <summary>
    /// Crew racks need both the player's CrewId to match and the crew to still list the player as a
    /// member, so a stale CrewId alone grants nothing.
    /// </summary>
    public bool CanUse(Player player, HostedServer host) => host.OwnerKind switch
    {
        HostOwnerKind.Player => host.OwnerId == player.Id,
        HostOwnerKind.Crew => player.CrewId == host.OwnerId
            && _state.Crews.TryGetValue(host.OwnerId, out var c) && c.IsMember(player.Id),
        _ => false
    };

    public bool CanManage(Player player, HostedServer host) => host.OwnerKind switch
    {
        HostOwnerKind.Player => host.OwnerId == player.Id,
        HostOwnerKind.Crew => _state.Crews.TryGetValue(host.OwnerId, out var c) && c.CanManageServers(player.Id),
        _ => false
    };

    /// <summary>
    /// Returns the first visible rack with the profile that is either unreserved or reserved by the
    /// player's current operation; with several candidates the dictionary enumeration order
    /// decides.
    /// </summary>
    public HostedServer? Usable(Player player, HostProfile profile) =>
        VisibleTo(player).FirstOrDefault(h => h.Profile == profile &&
            (h.ReservedOpId is null || h.ReservedOpId == CurrentOpId(player)));

    /// <summary>
    /// Idempotent for the same operation id; only a different, existing reservation makes it fail.
    /// </summary>
    public bool Reserve(HostedServer host, string operationId)
    {
        if (host.ReservedOpId is not null && host.ReservedOpId != operationId) return false;
        host.ReservedOpId = operationId;
        return true;
    }

    /// <summary>
    /// Ending an operation clears everything it booked: the reservation, both busy counters, and
    /// any fragment_ files left in the stash, while other stashed files stay.
    /// </summary>
    public void ReleaseOperation(string operationId)
    {
        foreach (var host in _state.Servers.Values.Where(h => h.ReservedOpId == operationId))
        {
            host.ReservedOpId = null;
            host.BusyCpu = 0;
            host.BusyRam = 0;
            host.Stash.RemoveAll(IsFragment);
        }
    }

    /// <summary>Gibt die auf der Servermaschine gebuchte CPU und RAM eines Prozesses wieder frei.</summary>
    public void ReleaseProcess(HackProcess proc)
    {
        // proc.HostedOn must hold the server id; an empty or unknown id leaves every rack
        // untouched.
        var id = proc.HostedOn;
        if (string.IsNullOrEmpty(id) || !_state.Servers.TryGetValue(id, out var host)) return;
        // Each release subtracts at least 1 and never drops below 0, e.g. BusyCpu 3 with HostCpu 0
        // becomes 2, and BusyCpu 1 with HostCpu 4 becomes 0.
        host.BusyCpu = Math.Max(0, host.BusyCpu - Math.Max(1, proc.HostCpu));
        host.BusyRam = Math.Max(0, host.BusyRam - Math.Max(1, proc.HostRam));
    }

    /// <summary>
    /// The out host can be non-null even when the result is false, for example when capacity or the
    /// reservation check fails.
    /// </summary>
    public bool TryOffload(Player player, int cpu, int ram, out HostedServer? host)
    {
        host = Usable(player, HostProfile.Compute);
        if (host is null || !host.CanCompute(cpu, ram)) return false;
        var op = CurrentOpId(player);
        // Without a current operation nothing is reserved, but CPU and RAM are still booked and
        // must be returned through ReleaseProcess or ReleaseOperation.
        if (op is not null && !Reserve(host, op)) return false;
        host.BusyCpu += cpu; host.BusyRam += ram;
        return true;
    }

    public bool CanStash(Player player, int mb)
    {
        var host = Usable(player, HostProfile.Dropzone);
        return host is not null && host.CanStash(mb);
    }

    public bool TryStash(Player player, SimFile file)
    {
        var host = Usable(player, HostProfile.Dropzone);
        if (host is null || !host.CanStash(file.SizeMb)) return false;
        var op = CurrentOpId(player);
        if (op is not null && !Reserve(host, op)) return false;
        // A stashed file with the same name, compared case-insensitively, is replaced, so the
        // depot holds at most one file per name.
        host.Stash.RemoveAll(f => f.Name.Equals(file.Name, StringComparison.OrdinalIgnoreCase));
        host.Stash.Add(file);
        return true;
    }

    public void OnCrewMemberLeft(string crewId, string playerId, bool crewGone)
    {
        if (!crewGone) return;
        // ToArray copies the matching racks first because the loop rewrites OwnerKind and OwnerId,
        // which the filter reads.
        foreach (var host in _state.Servers.Values.Where(h => h.OwnerKind == HostOwnerKind.Crew && h.OwnerId == crewId).ToArray())
            if (PersonalOf(playerId) is not null)
            {
                host.OwnerKind = HostOwnerKind.Player; host.OwnerId = playerId;
            }
            else
            {
                // Crew geloest: fruehere Crew-Racks werden dem letzten Mitglied zugeordnet.
                host.OwnerKind = HostOwnerKind.Player; host.OwnerId = playerId;
            }
    }

    public (bool Ok, string Message) Buy(Player player, string kind, string extra = "")
    {
        // Migrating first makes a legacy own_relay player count as already owning a rack in the
        // personal check below.
        Ensure(player);
        // kind and extra are merged, trimmed and lowercased, so word order and case do not matter:
        // ("crew", "Compact") gives crew = true and model = "compact".
        var words = new[] { kind, extra }
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim().ToLowerInvariant())
            .ToArray();
        if (words.Any(t => t is "rent" or "miete"))
            return (false, "Mieten folgt, sobald Laufzeit, Pause und Archiv feststehen. Jetzt nur kaufen: rack buy [compact] oder rack buy crew [compact].");
        var crew = words.Any(t => t is "crew" or "crew-server" or "crewserver");
        var model = words.Any(t => t == "compact") ? "compact" : "standard";
        var price = HostCatalog.PriceOf(model);
        var label = model == "compact" ? "Kompakt-Rack" : "Standard-Rack";
        if (crew)
        {
            // Crew checks run in a fixed order (membership, manage right, existing rack, unlock,
            // money), so the player sees the first unmet condition.
            if (player.CrewId is null || !_state.Crews.TryGetValue(player.CrewId, out var c))
                return (false, "Ohne Crew kein gemeinsames Rack. Erst im Crew-Fenster gründen oder eine Einladung annehmen.");
            if (!c.CanManageServers(player.Id))
                return (false, "Nur Owner oder Admin kaufen ein Crew-Rack. Mitglieder nutzen es, verwalten es nicht.");
            if (CrewOf(c.Id) is not null) return (false, "Eure Crew hat bereits ein Rack.");
            if (!Unlocks.AllowCrewServerAdmin(player, _state, out var crewMsg)) return (false, crewMsg);
            // The price comes from the buyer's own money; crew funds are never touched.
            if (player.Money < price) return (false, $"Du brauchst {price} CR für das Crew-{label}. Die Crew-Kasse zahlt das Rack nicht automatisch — du zahlst persönlich.");
            var host = new HostedServer
            {
                Id = Guid.NewGuid().ToString("N"),
                OwnerKind = HostOwnerKind.Crew, OwnerId = c.Id,
                Model = model,
                Profile = HostProfile.Relay, Tier = 1, CreatedAtTick = _state.World.Tick
            };
            return Place(player, host, price, "Crew-" + label);
        }
        if (PersonalOf(player.Id) is not null) return (false, "Du betreibst bereits ein eigenes Rack.");
        if (!Unlocks.AllowPersonalRack(player, out var admin, _state)) return (false, admin);
        if (player.Money < price) return (false, $"Du brauchst {price} CR für ein {label}.");
        var personal = new HostedServer
        {
            Id = Guid.NewGuid().ToString("N"),
            OwnerKind = HostOwnerKind.Player, OwnerId = player.Id,
            Model = model,
            Profile = HostProfile.Relay, Tier = 1, CreatedAtTick = _state.World.Tick
        };
        var result = Place(player, personal, price, "Persönliches " + label);
        // Marks the player as rack owner so later Ensure calls recognise them.
        if (result.Ok) player.Software.Add("own_relay");
        return result;
    }

    public (bool Ok, string Message) Upgrade(Player player, string idOrEmpty)
    {
        // An empty idOrEmpty picks the first managed rack; see FindManaged for matching.
        var host = FindManaged(player, idOrEmpty);
        if (host is null) return (false, "Kein Rack, das du verwalten darfst.");
        if (!UnlockedToManage(player, host, out var msg)) return (false, msg);
        // Tier 2 is the cap, so each rack can be upgraded exactly once from tier 1.
        if (host.Tier >= 2) return (false, $"Ausbaustufe erreicht. Mehr Dienstslots kommen später.");
        const int cost = 800;
        if (player.Money < cost) return (false, $"Du brauchst {cost} CR für die nächste Rack-Stufe.");
        player.Money -= cost;
        // The bank entry stores the cost as a negative amount at the current tick, matching the
        // money deduction above.
        player.Bank.Record("An", "Rack", player.AccountNumber.ToString(), -cost, _state.World.Tick);
        host.Tier++;
        Emit?.Invoke("host_upgrade", player, [
            ("host", host.Id), ("tier", host.Tier), ("cost", cost), ("money", player.Money)]);
        var cap = HostCatalog.Capacity(host.Model, host.Tier);
        return (true, $"Rack auf Stufe {host.Tier} ausgebaut (−{cost} CR). CPU {cap.Cpu} · RAM {cap.Ram} · Depot {cap.Storage} MB · Leitung {cap.Bandwidth} MB/s. {HostCatalog.ProfileHint(host.Profile, host.Tier, host.Model)}");
    }

    public (bool Ok, string Message) SetProfile(Player player, string text, string idOrEmpty)
    {
        if (HostCatalog.ParseProfile(text) is not { } profile) return (false, "rack profile relay | compute | dropzone");
        var host = FindManaged(player, idOrEmpty);
        if (host is null) return (false, "Kein Rack, das du verwalten darfst.");
        if (!UnlockedToManage(player, host, out var msg)) return (false, msg);
        // Profile changes are refused while the rack is reserved or still has booked CPU or RAM,
        // so no running work is orphaned.
        if (host.ReservedOpId is not null)
            return (false, "Das Rack ist in einem Einsatz belegt. Erst abgeben oder abbrechen, dann das Profil wechseln.");
        if (host.BusyCpu > 0 || host.BusyRam > 0)
            return (false, "Auf dem Rack läuft noch ein Auftrag. Erst den Prozess beenden.");
        // Stashed files only block leaving the Dropzone profile, since switching to Dropzone keeps
        // the depot usable.
        if (host.Stash.Count > 0 && profile != HostProfile.Dropzone)
            return (false, "Im Depot liegen noch Dateien. Erst rack take [Datei] oder das Depot leeren.");
        host.Profile = profile;
        Emit?.Invoke("host_profile", player, [("host", host.Id), ("profile", profile.ToString())]);
        return (true, $"Dienst umgestellt: {HostCatalog.ProfileName(profile)}. {HostCatalog.ProfileHint(profile, host.Tier, host.Model)} Die anderen Profile ruhen — Kapazität wird nicht addiert.");
    }

    public (bool Ok, string Message) Take(Player player, string fileName)
    {
        // Searches only racks the player can use, taking the first one holding a case-insensitive
        // name match.
        var host = VisibleTo(player).FirstOrDefault(h => h.Stash.Any(f => f.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase)));
        if (host is null) return (false, "Keine solche Datei im Rack-Depot.");
        if (!CanManage(player, host) && !CanUse(player, host)) return (false, "Kein Zugriff auf dieses Depot.");
        var file = host.Stash.First(f => f.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        if (player.DiskFreeMb < file.SizeMb) return (false, $"Laptop-Platte voll ({player.DiskFreeMb} MB frei, Datei {file.SizeMb} MB).");
        host.Stash.Remove(file);
        // Inventory is keyed by file name, so a same-named item already on the laptop is replaced
        // while UsedStorageMb still grows by the new file's size.
        player.Inventory[file.Name] = file;
        player.Laptop.UsedStorageMb += file.SizeMb;
        return (true, $"{file.Name} aus dem Depot auf den Laptop geholt ({file.SizeMb} MB).");
    }

    public IReadOnlyList<string> Describe(Player player)
    {
        Ensure(player);
        var lines = new List<string> { "RACK / rack buy [compact|crew] · rack upgrade · rack profile relay|compute|dropzone · rack take [Datei]" };
        var owned = VisibleTo(player).ToArray();
        if (owned.Length == 0)
        {
            lines.Add($"Kein eigener Server. Kauf {1200} CR (persönlich oder als Owner/Admin für die Crew). Miete ist zurückgestellt.");
            return lines;
        }
        foreach (var h in owned)
        {
            // A crew rack whose crew no longer exists is shown as personal.
            var scope = h.OwnerKind == HostOwnerKind.Crew && _state.Crews.TryGetValue(h.OwnerId, out var c) ? "Crew " + c.Name : "persönlich";
            var busy = h.ReservedOpId is null ? "frei" : "im Einsatz belegt";
            lines.Add($"{HostCatalog.ProfileName(h.Profile),-8} {h.Model} Stufe {h.Tier} ({scope}) · CPU {h.BusyCpu}/{h.Cpu} · RAM {h.BusyRam}/{h.Ram} · Depot {h.StashUsed}/{h.Storage} MB · Leitung {h.Bandwidth} · {busy}");
            lines.Add("  " + HostCatalog.ProfileHint(h.Profile, h.Tier, h.Model));
            if (h.Stash.Count > 0)
                lines.Add("  Depot: " + string.Join(", ", h.Stash.Select(f => $"{f.Name} ({f.SizeMb} MB)")));
        }
        return lines;
    }

    public HostYardDto ToDto(Player player)
    {
        Ensure(player);
        var offers = new List<HostOfferDto>();
        // Offer prices are fixed here (1200 standard, 800 compact) and are not read from
        // HostCatalog.
        if (PersonalOf(player.Id) is null)
        {
            offers.Add(new("personal", "Persönliches Standard-Rack", 1200, "Relay", "Gekauft, kein Abo. Startet als Relay; Profil später umstellbar.", "standard"));
            offers.Add(new("personal", "Persönliches Kompakt-Rack", 800, "Relay", "Günstiger, stärkere Bremse, weniger Depot und Rechnen.", "compact"));
        }
        if (player.CrewId is { } crewId && _state.Crews.TryGetValue(crewId, out var crew) &&
            crew.CanManageServers(player.Id) && CrewOf(crewId) is null)
        {
            offers.Add(new("crew", "Crew-Standard-Rack", 1200, "Relay", "Du zahlst persönlich; die Crew nutzt. Die Kasse bleibt getrennt.", "standard"));
            offers.Add(new("crew", "Crew-Kompakt-Rack", 800, "Relay", "Günstiger Crew-Relay. Du zahlst persönlich.", "compact"));
        }
        var servers = VisibleTo(player).Select(host =>
        {
            var scope = host.OwnerKind == HostOwnerKind.Crew && _state.Crews.TryGetValue(host.OwnerId, out var c) ? c.Name : player.Alias;
            return new HostDto(host.Id, host.OwnerKind.ToString(), host.OwnerId, scope, host.Profile.ToString(), host.Tier, host.Cpu, host.Ram,
                host.Storage, host.Bandwidth, host.StashUsed, host.BusyCpu, CanManage(player, host), host.ReservedOpId is not null,
                HostCatalog.ProfileHint(host.Profile, host.Tier, host.Model),
                host.Stash.Select(f => new HostStashDto(f.Name, f.SizeMb)).ToArray(),
                host.Tier < 2 ? 800 : 0, host.Tier < 2 && CanManage(player, host), host.Model);
        }).ToArray();
        bool crewAdmin = false; string? crewId2 = player.CrewId;
        // crewAdmin is true only for a crew manager whose crew has no rack yet, matching when crew
        // offers are listed.
        if (crewId2 is not null && _state.Crews.TryGetValue(crewId2, out var crew2) && crew2.CanManageServers(player.Id))
            crewAdmin = CrewOf(crewId2) is null;
        return new HostYardDto(servers, offers, PersonalOf(player.Id) is null, crewAdmin);
    }

    /// <summary>
    /// Callers must check the price against the player's money first, because the deduction here is
    /// unconditional and can go negative otherwise.
    /// </summary>
    private (bool Ok, string Message) Place(Player player, HostedServer host, int price, string label)
    {
        player.Money -= price;
        player.Bank.Record("An", "Rack", player.AccountNumber.ToString(), -price, _state.World.Tick);
        _state.Servers[host.Id] = host;
        Emit?.Invoke("host_buy", player, [("host", host.Id), ("ownerKind", host.OwnerKind.ToString()), ("cost", price), ("money", player.Money)]);
        return (true, $"{label} gekauft (−{price} CR). Dienst: Relay. rack profile stellt um; rack upgrade baut aus. {HostCatalog.ProfileHint(HostProfile.Relay, 1, host.Model)}");
    }

    private bool UnlockedToManage(Player player, HostedServer host, out string message)
    {
        message = "";
        // Personal racks always pass with an empty message; crew racks also need the crew server
        // unlock.
        return host.OwnerKind != HostOwnerKind.Crew || Unlocks.AllowCrewServerAdmin(player, _state, out message);
    }

    private HostedServer? FindManaged(Player player, string idOrEmpty)
    {
        var owned = VisibleTo(player).Where(h => CanManage(player, h)).ToArray();
        if (owned.Length == 0) return null;
        if (string.IsNullOrWhiteSpace(idOrEmpty)) return owned[0];
        // Matches by full id, id prefix or profile name, all case-insensitive, e.g. "compute"
        // picks a rack with profile Compute, and "a3" picks the first id starting with a3.
        return owned.FirstOrDefault(h => h.Id.Equals(idOrEmpty, StringComparison.OrdinalIgnoreCase) ||
            h.Id.StartsWith(idOrEmpty, StringComparison.OrdinalIgnoreCase) ||
            h.Profile.ToString().Equals(idOrEmpty, StringComparison.OrdinalIgnoreCase));
    }

    private string? CurrentOpId(Player player)
    {
        // A missing Alpha or an empty scope both count as no operation, so reservations are
        // skipped.
        var op = _state.Alpha?.OperationScope(player.Id);
        return op is null or { Length: 0 } ? null : op;
    }

    /// <summary>
    /// Fragment files are recognised by the case-insensitive "fragment_" name prefix and are
    /// cleared when an operation ends.
    /// </summary>
    private static bool IsFragment(SimFile file) => file.Name.StartsWith("fragment_", StringComparison.OrdinalIgnoreCase);
}
