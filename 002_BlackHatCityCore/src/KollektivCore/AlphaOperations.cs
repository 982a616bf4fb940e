/*
 * Runs the online alpha's Nightschool operations from lobby to payout. Player commands create or
 * join an operation, and Begin gives each lead a proof file and builds a private 10.66.N network
 * of relay and target nodes in the shared world. Observe records what each member has done, and
 * Deliver, Abort and the deadline check in Tick settle members one at a time. Leave stores each
 * debrief in _results, and once no member is active it removes the operation's nodes, routes and
 * rack reservations. All operations share the _nextNetwork counter, and Restore rebuilds started
 * operations through the same Instantiate path Begin uses.
 */
using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>Ein Nightschool-Einsatz: Lobby oder laufend, Ziel und Relay im eigenen Netz, Zeitfenster, Mitglieder und ihre Belege.</summary>
public sealed class AlphaOperation
{
    /// <summary>
    /// Built from "op" plus the network number given at creation; Restore keeps the saved value.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// Player id of whoever opened the operation; only this player may launch, reserve support
    /// seats, or dissolve the lobby by aborting.
    /// </summary>
    public required string Owner { get; init; }
    /// <summary>
    /// Crew id for crew contracts and null for solo ones; Joinable only offers operations whose
    /// Crew equals the player's CrewId.
    /// </summary>
    public string? Crew { get; init; }
    public required AlphaContract Contract { get; init; }
    /// <summary>
    /// Third octet of every address in the operation: target .20, contract relay .1, crew relay .2
    /// and own relays from .10 upward, so network 3 puts the target at 10.66.3.20.
    /// </summary>
    public int Network { get; init; }
    public string Target => $"10.66.{Network}.20";
    public string Relay => $"10.66.{Network}.1";
    /// <summary>
    /// False while a crew lobby gathers members; Begin sets it, and Tick only looks at started
    /// operations.
    /// </summary>
    public bool Started { get; set; }
    /// <summary>
    /// World tick at which Tick settles everyone still active; Begin sets it to the launch tick
    /// plus Window.
    /// </summary>
    public long Deadline { get; set; }
    public long LaunchedAt { get; set; }
    /// <summary>
    /// Support seats still free after launch; Reserve sets 1 to 3 in the lobby and each late Join
    /// spends one.
    /// </summary>
    public int LateSupportSlots { get; set; }
    /// <summary>
    /// Address of the crew rack's relay, set only when Begin could reserve a crew rack with relay
    /// profile.
    /// </summary>
    public string? CrewRelay { get; set; }
    /// <summary>Alle Mitglieder mit Alias; Leads haben einen Beleg in <see cref="Files"/>, Support nicht.</summary>
    public Dictionary<string, string> Aliases { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Abort removes a lead's entry and, in crew operations, moves the file into Open.
    /// </summary>
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Player ids that joined as support; Begin gives them no proof file.
    /// </summary>
    public HashSet<string> Support { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Members who are done through payout, abort or an expired window; Active and Of ignore them,
    /// and Leave tears the operation down once every alias is in here.
    /// </summary>
    public HashSet<string> Claimed { get; } = new(StringComparer.Ordinal);
    /// <summary>Fragmente ausgestiegener Leads, die die Crew übernehmen kann.</summary>
    public List<string> Open { get; } = [];
    /// <summary>
    /// Kind of counted support work per player (trace, transfer or handoff); Observe keeps the
    /// first kind it finds, while Handoff overwrites it.
    /// </summary>
    public Dictionary<string, string> Contributions { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Address of each member's own relay, filled by Enter in join order.
    /// </summary>
    public Dictionary<string, string> OwnRelays { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Debrief events per player, keyed by event kind, so each kind appears at most once per
    /// player.
    /// </summary>
    public Dictionary<string, Dictionary<string, AlphaEventDto>> Timeline { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest bottleneck fact per player from Observe, used in the debrief and in the transfer
    /// note.
    /// </summary>
    public Dictionary<string, string> Bottlenecks { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Every address the operation may occupy; OfType drops CrewRelay when it is null. Leave,
    /// ProjectNodes and Serialize walk this list.
    /// </summary>
    public IEnumerable<string> Ips => new[] { Relay, Target, CrewRelay }.Concat(OwnRelays.Values).OfType<string>();
    /// <summary>
    /// Members not yet claimed; when this is empty the operation is finished.
    /// </summary>
    public IEnumerable<string> Active => Aliases.Keys.Where(id => !Claimed.Contains(id));
}

/// <summary>Die Einsätze der Online-Alpha: op start/launch/join/reserve/handoff/deliver/abort/answer, das Zeitfenster
/// auf dem Tick, die Abrechnung mit Debrief und die Sicht des Einsatz-Tabs. Die Post schreibt <see cref="Auftragspost"/>.</summary>
public sealed class AlphaOperations
{
    public const string MetaKey = "alpha";
    /// <summary>Das Zeitfenster eines Einsatzes: 20 Minuten zu 60 Ticks.</summary>
    public const int Window = 20 * 60;
    /// <summary>
    /// Correct answer for ermitteln contracts: Deliver compares the trimmed answer to it ignoring
    /// case, and Instantiate writes it into protokoll.txt on the relay as the clue.
    /// </summary>
    private const string Culprit = "Okafor";
    /// <summary>
    /// Starting content of mietkonto.dat; Secured counts the manipulation as done only when the
    /// target file equals this text with the saldo line set to 0.
    /// </summary>
    private const string Ledger = "mieter=Adler\nsaldo=1840\nstand=03";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for both Serialize
    /// and Restore.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly GameState _state;
    /// <summary>
    /// Rack inventory; crew and member relay racks are reserved under the operation id and released
    /// together in Leave.
    /// </summary>
    private readonly HostYard _yard;
    /// <summary>
    /// _index is told about every node Place writes into the world, _forget gets the id of each
    /// node Leave removes, and _dirty is called when Tick changed anything.
    /// </summary>
    private readonly Action<NetworkNode> _index;
    private readonly Action<string> _forget;
    private readonly Action _dirty;
    /// <summary>
    /// Live operations by id, lobbies included; an entry goes away when its owner dissolves the
    /// lobby or Leave finds no active member.
    /// </summary>
    private readonly Dictionary<string, AlphaOperation> _ops = new(StringComparer.Ordinal);
    /// <summary>
    /// Last debrief per player, shown by View only while the player is in no operation; Enter
    /// clears it when the player joins a running one.
    /// </summary>
    private readonly Dictionary<string, AlphaResultDto> _results = new(StringComparer.Ordinal);
    /// <summary>
    /// Next network number and id suffix; it only grows while running, so operations created in one
    /// session get distinct subnets.
    /// </summary>
    private int _nextNetwork = 1;

    public AlphaOperations(GameState state, HostYard yard, Action<NetworkNode> index, Action<string> forget, Action dirty)
    {
        _state = state; _yard = yard; _index = index; _forget = forget; _dirty = dirty;
    }

    /// <summary>Der Einsatz, an dem der Spieler gerade teilnimmt (nach der eigenen Auszahlung keiner mehr).</summary>
    public AlphaOperation? Of(string playerId) =>
        _ops.Values.FirstOrDefault(op => op.Aliases.ContainsKey(playerId) && !op.Claimed.Contains(playerId));

    /// <summary>
    /// Contract ids match regardless of case; Restore also uses this and drops saves whose contract
    /// id is no longer listed.
    /// </summary>
    private static AlphaContract? Find(string id) =>
        OnlineAlpha.Contracts.FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null for a null address or one without a node in the world, for example after Leave removed
    /// it.
    /// </summary>
    private NetworkNode? Node(string? ip) => ip is not null && _state.World.Nodes.TryGetValue(ip, out var node) ? node : null;

    /// <summary>
    /// Every time in this class, Deadline included, is a world tick; Window assumes 60 ticks per
    /// minute.
    /// </summary>
    private long Now => _state.World.Tick;

    // ------------------------------------------------------------- Befehle

    public (bool Ok, string Text) Start(Player p, string contractId)
    {
        var contract = Find(contractId);
        if (contract is null) return (false, "Unbekannter Auftrag. Angebote stehen im Postfach (mail).");
        // The refusal text picks its hint from whether the contract is a crew contract.
        if (!Auftragspost.Available(p, _state).Contains(contract))
            return (false, contract.Crew ? "Gründe zuerst im Crew-Fenster eine Crew." : "Schließe zuerst Das erste Signal ab.");
        if (Of(p.Id) is not null) return (false, "Du bist schon in einem Einsatz. Erst abgeben oder aussteigen (op abort).");
        // Offers are generated first so this round's offer exists before its status is read.
        Auftragspost.EnsureOffers(p, _state);
        // The offer thread is looked up by contract id and Jobs.Done; a paid status there means
        // this round was already settled and cannot be started again.
        if (p.Mailbox.Offer(Auftragspost.Thread(contract.Id, p.Jobs.Done))?.Status == Auftragspost.StatusPaid)
            return (false, "Diese Runde ist abgerechnet; das nächste Angebot liegt im Postfach.");
        // Only one operation per crew id may exist, lobby or running.
        if (contract.Crew && _ops.Values.Any(o => o.Crew == p.CrewId))
            return (false, "Deine Crew hat schon einen Einsatz. Beitreten: op join.");
        // Id and network come from the same counter, which is then incremented: with _nextNetwork
        // at 4 this creates op4 on 10.66.4.x and leaves 5.
        var op = new AlphaOperation { Id = "op" + _nextNetwork, Owner = p.Id, Crew = contract.Crew ? p.CrewId : null, Contract = contract, Network = _nextNetwork++ };
        op.Aliases[p.Id] = p.Alias;
        _ops[op.Id] = op;
        // Crew contracts wait in the lobby until Launch; solo contracts start right away.
        if (contract.Crew)
            return (true, $"Crew-Lobby für {contract.Title} geöffnet. Die Crew tritt mit op join bei, gestartet wird mit op launch.");
        Begin(op);
        return (true, $"{contract.Title} gestartet. Einstieg {op.Relay}, Ziel {op.Target}. Das Zeitfenster läuft: {Window / 60} Minuten.");
    }

    public (bool Ok, string Text) Launch(Player p)
    {
        var op = Of(p.Id);
        // Of skips claimed members, and the Started check keeps a running operation from being
        // launched again.
        if (op is null || op.Started || op.Owner != p.Id) return (false, "Nur die Leitung startet eine Crew-Lobby.");
        // The owner plus at least one more member, support members included.
        if (op.Aliases.Count < 2) return (false, "Mindestens zwei Zusagen sind erforderlich.");
        Begin(op);
        return (true, $"{op.Contract.Title} gestartet. Einstieg {op.Relay}, Ziel {op.Target}. Jeder Lead sichert sein eigenes Fragment.");
    }

    public (bool Ok, string Text) Join(Player p, bool support)
    {
        if (Of(p.Id) is not null) return (false, "Du bist schon in einem Einsatz.");
        // Joinable already skips operations that list the player.
        var op = Joinable(p);
        if (op is null) return (false, "Keine offene Crew-Lobby und kein freier Support-Platz.");
        // Leads must join before launch, because Begin hands out proof files only once.
        if (op.Started && !support) return (false, "Nach dem Start rücken nur reservierte Support-Plätze nach: op join support.");
        // Joinable only returns a started operation with a positive count, so this never goes
        // below zero.
        if (op.Started) op.LateSupportSlots--;
        op.Aliases[p.Id] = p.Alias;
        if (support) op.Support.Add(p.Id);
        // A lobby join waits for Begin to call Enter; a late support joiner enters now and gets no
        // proof file.
        if (op.Started) Enter(op, p);
        return (true, $"{op.Contract.Title}: beigetreten als {(support ? "Support" : "Lead")}.");
    }

    public (bool Ok, string Text) Reserve(Player p, string seats)
    {
        var op = Of(p.Id);
        if (op is null || op.Started || op.Owner != p.Id) return (false, "Support-Plätze reserviert die Leitung in der Bereitschaft.");
        // The seats must fit beside the current members: three members with n = 2 need a SeatCap
        // of at least 5.
        if (!int.TryParse(seats, out var n) || n is < 1 or > 3 || op.Aliases.Count + n > CrewFx.SeatCap)
            return (false, "So viele Plätze hat der Einsatz nicht frei.");
        // Overwrites rather than adds, so a second reserve replaces the earlier number.
        op.LateSupportSlots = n;
        return (true, $"Support-Plätze nach dem Start: {n}.");
    }

    public (bool Ok, string Text) Handoff(Player p, string ip, string who)
    {
        var op = Of(p.Id);
        if (op is null || !op.Started) return (false, "Kein laufender Einsatz.");
        var target = Node(op.Target);
        // Only the own operation's target can be handed over, and only while its node exists.
        if (target is null || ip != op.Target) return (false, "Übergeben lässt sich nur der Zugriff am Einsatzziel.");
        if (!target.HasAccess(p.Id)) return (false, "Du hast selbst keinen Zugriff am Ziel.");
        // Recipients are active members other than the giver: all of them for the word all,
        // otherwise the one whose player id equals who exactly.
        var to = op.Active.Where(id => id != p.Id && (who.Equals("all", StringComparison.OrdinalIgnoreCase) || id == who)).ToArray();
        if (to.Length == 0) return (false, "Kein solches Mitglied in diesem Einsatz.");
        // Each grant carries source handoff and the current tick, which Observe later shows as the
        // access source.
        foreach (var id in to) target.Grant(id, "handoff", Now);
        // Counts as support work for the giver and overwrites any earlier kind.
        op.Contributions[p.Id] = "handoff";
        return (true, "Zugriff übergeben an " + string.Join(", ", to.Select(id => op.Aliases[id])) + ".");
    }

    public (bool Ok, string Text) Answer(Player p, string name)
    {
        var op = Of(p.Id);
        if (op is null || !op.Started || op.Contract.Family != "ermitteln") return (false, "Dieser Einsatz erwartet keine Antwort.");
        if (name.Length == 0) return (false, "op answer [Name]");
        // Stored as an evidence file named antwort, the proof name Begin assigns for this family;
        // a new answer replaces the old one.
        p.Inventory["antwort"] = new SimFile("antwort", 0, FileKind.Evidence, Content: name, Origin: op.Target);
        return (true, $"Antwort notiert: {name}. Abgabe: op deliver antwort.");
    }

    public (bool Ok, string Text) Deliver(Player p, string? file)
    {
        var op = Of(p.Id);
        if (op is null || !op.Started) return (false, "Kein laufender Einsatz.");
        // Observing first records fresh contributions and events so the checks below see the
        // current state.
        Observe(op, p);
        // Retreat means no trace hunt or a cold one, and no open connection.
        var retreated = Clean(p) && !p.Connection.IsConnected;
        // No proof file means a support member; they are paid for any recorded contribution once
        // retreated.
        if (!op.Files.TryGetValue(p.Id, out var expected))
        {
            if (!op.Contributions.ContainsKey(p.Id)) return (false, "Kein zählbarer Support-Beitrag. Übernimm Transfer, Übergabe oder Trace.");
            if (!retreated) return (false, "Zieh dich zuerst zurück: Spur kalt, Verbindung getrennt.");
            // The label goes into the file parameter; since the member is support, Result lists no
            // loot.
            Pay(op, p, "Support-Beitrag", false);
            return (true, $"Beitrag abgerechnet: +{op.Contract.Reward} CR.");
        }
        var family = op.Contract.Family;
        // For these families the proof sits on the target or in the answer, so a bare op deliver
        // uses the expected name.
        if (file is null && family is "manipulieren" or "ermitteln") file = expected;
        // Secured only counts together with a finished retreat.
        var secured = Secured(op, p, expected) && retreated;
        // A manipulieren delivery that names the ledger, secured and retreated, passes without
        // CheckProof; every other case goes to CheckProof with expected name, target name, chosen
        // file and the secured flag.
        var why = family == "manipulieren" && secured && expected.Equals(file, StringComparison.OrdinalIgnoreCase)
            ? null
            : Auftragspost.CheckProof(p, expected, Node(op.Target)?.Name, file, secured);
        // Only after the proof check passed is the ermitteln answer compared to Culprit.
        if (why is null && family == "ermitteln" && !Culprit.Equals(p.Inventory[expected].Content?.Trim(), StringComparison.OrdinalIgnoreCase))
            why = "Die Antwort passt nicht zu den Belegen. Lies freigaben.log und protokoll.txt noch einmal.";
        if (why is not null) return (false, why);
        Pay(op, p, expected, false);
        return (true, $"Beleg {expected} geprüft. Überwiesen: {op.Contract.Reward} CR.");
    }

    public (bool Ok, string Text) Abort(Player p)
    {
        var op = Of(p.Id);
        if (op is null) return (false, "Kein laufender Einsatz.");
        // In a lobby nothing is at stake: the owner dissolves it for everyone, anyone else just
        // drops out.
        if (!op.Started)
        {
            if (op.Owner == p.Id) _ops.Remove(op.Id);
            else op.Aliases.Remove(p.Id);
            return (true, op.Owner == p.Id ? "Lobby aufgelöst." : "Lobby verlassen.");
        }
        // Aborting a running operation costs up to 100 CR without going below zero: a balance of
        // 250 loses 100, 40 loses 40, and a negative balance loses nothing.
        var loss = Math.Min(100, Math.Max(0, p.Money));
        p.Money -= loss;
        if (loss > 0) p.Bank.Record("An", Auftragspost.Contact, "", loss, Now);
        Auftragspost.Closed(p, _state, op.Contract, op.Id, "Du bist aus dem Einsatz ausgestiegen.", loss);
        // A crew lead's unfinished fragment becomes an open fragment that others may fetch; the
        // file stays on the target. In solo operations it is simply dropped.
        if (op.Files.Remove(p.Id, out var file) && op.Crew is not null) op.Open.Add(file);
        op.Support.Remove(p.Id);
        // Leave claims the player and may already dissolve the operation if nobody else is active.
        Leave(op, p, Result(op, p, DebriefFx.OutcomeAbort, $"EINSATZ ABGEBROCHEN / Verlust {loss} CR", 0, 0, loss, [], null));
        // Removing alias and claim afterwards takes the player out of the member list entirely, so
        // Joinable no longer excludes them.
        op.Aliases.Remove(p.Id);
        op.Claimed.Remove(p.Id);
        return (true, $"Ausgestiegen. Verlust: {loss} CR. Hardware und Software bleiben dir.");
    }

    // ------------------------------------------------------------- Uhr

    /// <summary>Ein Tick: Angebote auslegen, Lage beobachten, abgelaufene Zeitfenster abrechnen.</summary>
    public void Tick()
    {
        var changed = false;
        // Offers are topped up for every player each tick; changed records whether any call
        // reported a change.
        foreach (var player in _state.Players.Values) changed |= Auftragspost.EnsureOffers(player, _state);
        // ToArray copies the list because Pay and Leave may remove an operation from _ops during
        // the loop.
        foreach (var op in _ops.Values.Where(op => op.Started).ToArray())
        {
            // Active is copied too, since settling members changes Claimed.
            foreach (var id in op.Active.ToArray())
                if (_state.Players.TryGetValue(id, out var p)) Observe(op, p);
            // Before the deadline an operation is only observed.
            if (Now < op.Deadline) continue;
            foreach (var id in op.Active.ToArray())
            {
                // Players not loaded in the state are skipped and stay active, so the operation
                // keeps its network until a later tick settles them.
                if (!_state.Players.TryGetValue(id, out var p)) continue;
                // A secured proof file is paid automatically even without a retreat; support
                // members have no file and get the failed outcome.
                if (op.Files.TryGetValue(id, out var file) && Secured(op, p, file)) { Pay(op, p, file, true); continue; }
                Auftragspost.Closed(p, _state, op.Contract, op.Id, "Das Zeitfenster ist abgelaufen.", 0);
                Leave(op, p, Result(op, p, DebriefFx.OutcomeFail, "ZEITFENSTER abgelaufen / keine Auszahlung", 0, 0, 0, [], null));
            }
            // Set for each expired operation, even when no member could be settled on this tick.
            changed = true;
        }
        if (changed) _dirty();
    }

    // ------------------------------------------------------------- Ablauf

    private void Begin(AlphaOperation op)
    {
        op.Started = true;
        op.LaunchedAt = Now;
        // Launched at tick 500, the window ends at tick 1700.
        op.Deadline = Now + Window;
        // Every member not marked support is a lead, owner included.
        var leads = op.Aliases.Keys.Where(id => !op.Support.Contains(id)).ToArray();
        // Only the default family numbers fragments per lead, fragment_1.bin for the first lead in
        // alias order; the other families give each lead the same file name.
        for (var i = 0; i < leads.Length; i++)
            op.Files[leads[i]] = op.Contract.Family switch
            {
                "einschleusen" => "korrektur.bin",
                "manipulieren" => "mietkonto.dat",
                "ermitteln" => "antwort",
                _ => $"fragment_{i + 1}.bin",
            };
        // The crew relay exists only if the crew's rack has relay profile and can be reserved for
        // this operation id.
        if (op.Crew is not null && _yard.CrewOf(op.Crew) is { Profile: HostProfile.Relay } rack && _yard.Reserve(rack, op.Id))
            op.CrewRelay = $"10.66.{op.Network}.2";
        // Runs after Files is filled, since the default family creates one target file per
        // assigned fragment.
        Instantiate(op);
        // Members not loaded in the state are skipped here and get no Enter for this operation.
        foreach (var id in op.Aliases.Keys.ToArray())
            if (_state.Players.TryGetValue(id, out var p)) Enter(op, p);
    }

    /// <summary>Ein Mitglied tritt in den laufenden Einsatz: Post, eigenes Relay als Hop, bereitgestellte Datei.</summary>
    private void Enter(AlphaOperation op, Player p)
    {
        // Drops the debrief of an earlier operation so View shows the current one.
        _results.Remove(p.Id);
        Auftragspost.Started(p, _state, op.Contract, op.Id);
        // Only when the player has a usable relay rack that can be reserved for this operation.
        if (_yard.Usable(p, HostProfile.Relay) is { } rack && _yard.Reserve(rack, op.Id))
        {
            // Addresses count up from .10 by the number of own relays so far: first .10, second
            // .11.
            op.OwnRelays[p.Id] = $"10.66.{op.Network}.{10 + op.OwnRelays.Count}";
            Place(Relay(op.OwnRelays[p.Id], $"op-{op.Id}-own-{p.Id}", "Eigenes Relay", "Dein Rack als Hop."));
        }
        // Einschleusen leads get the correction to upload; its content names this operation, which
        // is what Secured looks for on the target.
        if (op.Contract.Family == "einschleusen" && op.Files.ContainsKey(p.Id))
            p.Inventory["korrektur.bin"] = new SimFile("korrektur.bin", op.Contract.SizeMb, FileKind.Data, Content: "korrektur:" + op.Id, Origin: "Nightschool");
    }

    /// <summary>Legt Relay und Ziel des Einsatzes an (auch beim Laden), mit den Dateien seiner Auftragsfamilie.</summary>
    private void Instantiate(AlphaOperation op)
    {
        var c = op.Contract;
        var relay = Relay(op.Relay, $"op-{op.Id}-relay", "Nightschool-Relay", "Der bekannte Hop des Kollektivs.");
        // Security level comes from the contract and the node name from the family.
        var target = new NetworkNode(op.Target, c.Family switch { "beschaffen" => "Archivserver", "ermitteln" => "Freigabesystem", _ => "Ablageserver" },
            NodeKind.Server, c.Security, c.Security >= 3, $"op-{op.Id}-target")
        { Description = c.Brief, Company = "Nightschool-Auftrag", Role = "target", MissionId = op.Id };
        target.Ports.Add(new Port(22, "ssh", true, true));
        // The two links make the relay the hop to the target.
        target.Links.Add(op.Relay);
        relay.Links.Add(op.Target);
        switch (c.Family)
        {
            // The target holds the old correction; Secured waits until a file of this name carries
            // this operation's content.
            case "einschleusen": target.Files.Add(new SimFile("korrektur.bin", c.SizeMb, FileKind.Data, Content: "korrektur:alt", Origin: op.Target)); break;
            case "manipulieren": target.Files.Add(new SimFile("mietkonto.dat", 1, FileKind.Data, Content: Ledger, Origin: op.Target)); break;
            // The clues are split: the target's log names only the session, the relay's protocol
            // names who logged into it.
            case "ermitteln":
                target.Files.Add(new SimFile("freigaben.log", 1, FileKind.Log, Content: "Freigabe 0412 erteilt aus Sitzung 7.", Origin: op.Target));
                relay.Files.Add(new SimFile("protokoll.txt", 1, FileKind.Log, Content: "Sitzung 7 angemeldet: " + Culprit, Origin: op.Relay));
                break;
            default:
                // Open is included so fragments of leads who aborted still exist after a reload;
                // Distinct drops duplicate names.
                foreach (var file in op.Files.Values.Concat(op.Open).Distinct())
                    target.Files.Add(new SimFile(file, c.SizeMb, FileKind.Data, c.Encrypted, c.Reward, Origin: op.Target, IsMission: true));
                target.Files.Add(new SimFile("archiv.log", 2, FileKind.Log, Origin: op.Target));
                break;
        }
        // Place overwrites any node on the same address, so Restore gets freshly built nodes.
        Place(relay);
        Place(target);
        if (op.CrewRelay is not null) Place(Relay(op.CrewRelay, $"op-{op.Id}-crew", "Crew-Relay", "Das Rack der Crew als Hop."));
        // Own relays are placed here for Restore; during Begin, OwnRelays is still empty at this
        // point.
        foreach (var (id, ip) in op.OwnRelays) Place(Relay(ip, $"op-{op.Id}-own-{id}", "Eigenes Relay", "Dein Rack als Hop."));
    }

    /// <summary>
    /// Every caller passes an id starting with op-{operation id}-, the prefix Leave uses to pick
    /// nodes to remove.
    /// </summary>
    private static NetworkNode Relay(string ip, string id, string name, string text)
    {
        var node = new NetworkNode(ip, name, NodeKind.Proxy, 1, false, id) { IsOpenRelay = true, Description = text, Company = "Nightschool-Auftrag", Role = "relay" };
        node.Ports.Add(new Port(22, "ssh", true, true));
        return node;
    }

    private void Place(NetworkNode node)
    {
        // Writing by address replaces any node already there before _index hears about the new
        // one.
        _state.World.Nodes[node.Ip] = node;
        _index(node);
    }

    /// <summary>Abrechnung eines Mitglieds: Honorar, Runde, Freigaben, Beleg weg, Post und Debrief.</summary>
    private void Pay(AlphaOperation op, Player p, string file, bool automatic)
    {
        // Read before Jobs.Done grows, so the mail refers to the round just settled.
        var round = p.Jobs.Done;
        // Unlocks before payment, compared afterwards to list what this payout opened.
        var before = DebriefFx.UnlockedIds(p, _state);
        var amount = op.Contract.Reward;
        // Every payout is the contract's full Reward, for leads and support alike.
        p.Money += amount;
        p.Bank.Record("Von", Auftragspost.Contact, "", amount, Now);
        p.Reputation += 2;
        p.Jobs.Done++;
        p.Jobs.Completed.Add("alpha-paid:" + op.Id); // Unlocks.Migrate schreibt daraus die Freigaben nach dem Laden gut.
        Unlocks.CreditPayout(p, op.Id, op.Contract.Id);
        p.Inventory.Remove(file);
        Auftragspost.Paid(p, _state, op.Contract, op.Id, file, amount, automatic, round);
        var gained = DebriefFx.Gained(before, p, _state);
        // Leave claims again; adding twice to the set changes nothing.
        op.Claimed.Add(p.Id);
        Leave(op, p, Result(op, p, DebriefFx.OutcomeSuccess,
            (automatic ? "AUTOMATISCH ABGERECHNET" : "EINSATZ GESICHERT") + $" / +{amount} CR", amount, 2, 0, gained, file));
    }

    /// <summary>Ein Mitglied ist fertig; ist keins mehr aktiv, verschwinden Netz und Reservierungen.</summary>
    private void Leave(AlphaOperation op, Player p, AlphaResultDto result)
    {
        _results[p.Id] = result;
        op.Claimed.Add(p.Id);
        // Members still working keep the network alive.
        if (op.Active.Any()) return;
        var ips = op.Ips.ToHashSet();
        foreach (var ip in ips)
            if (Node(ip) is { } node && node.Id.StartsWith($"op-{op.Id}-", StringComparison.Ordinal))
            {
                _state.World.Nodes.Remove(ip);
                _forget(node.Id);
            }
        foreach (var player in _state.Players.Values)
        {
            // Any player connected to one of these addresses is disconnected, and the addresses
            // are stripped from every route, members or not.
            if (player.Connection.TargetIp is { } at && ips.Contains(at)) player.Connection.Drop();
            player.Connection.Route.RemoveAll(ips.Contains);
        }
        // Frees crew and own rack reservations made under this operation id.
        _yard.ReleaseOperation(op.Id);
        _ops.Remove(op.Id);
    }

    private AlphaResultDto Result(AlphaOperation op, Player p, string outcome, string headline, int reward, int reputation, int loss,
        IReadOnlyList<AlphaUnlockGainDto> gained, string? file)
    {
        // Loot only for a lead with a file; contributed is true for that or any recorded support
        // work. Label, ordered timeline, bottleneck note and suggestions come from DebriefFx.
        var support = op.Support.Contains(p.Id);
        var own = file is not null && !support;
        var contributed = own || op.Contributions.ContainsKey(p.Id);
        var bottleneck = op.Bottlenecks.GetValueOrDefault(p.Id);
        return new AlphaResultDto(outcome, headline, op.Contract.Id, op.Contract.Title, op.Id, reward, reputation, loss, contributed,
            DebriefFx.ContributionLabel(support, contributed, op.Contributions.GetValueOrDefault(p.Id) ?? "", own),
            own ? [new AlphaLootDto("file", file!, "Auftraggeber", false)] : [],
            gained, DebriefFx.Ordered(op.Timeline.GetValueOrDefault(p.Id)?.Values), bottleneck, DebriefFx.BottleneckNote(bottleneck),
            false, false, DebriefFx.Suggest(p, _state, gained), Now);
    }

    // ------------------------------------------------------------- Lage

    private static bool Clean(Player p) => p.Hunt is null || p.Hunt.Cold;

    /// <summary>Ob der Beleg gesichert ist: im Inventar, beim Einschleusen abgelegt, beim Manipulieren geändert.</summary>
    private bool Secured(AlphaOperation op, Player p, string file) => op.Contract.Family switch
    {
        "einschleusen" => Node(op.Target)?.Files.Any(f => f.Name == file && f.Content == "korrektur:" + op.Id) == true,
        "manipulieren" => Node(op.Target)?.Files.FirstOrDefault(f => f.Name == file)?.Content == Ledger.Replace("saldo=1840", "saldo=0"),
        _ => p.Inventory.ContainsKey(file),
    };

    /// <summary>
    /// Running downloads, uploads or decryption keep a member from counting as retreated.
    /// </summary>
    private bool Busy(Player p) => p.Processes.Any(x => x.Kind is ProcessKind.Download or ProcessKind.Upload or ProcessKind.Decrypt);

    /// <summary>Hält fest, was am Mitglied direkt beobachtet ist: Route, Zugriff, Transfer, Rückzug, Engpass, Support-Beitrag.</summary>
    private void Observe(AlphaOperation op, Player p)
    {
        // Creates the player's timeline on first observation; later calls add to the same
        // dictionary.
        if (!op.Timeline.TryGetValue(p.Id, out var events)) op.Timeline[p.Id] = events = new(StringComparer.Ordinal);
        // TryAdd keeps the first event per kind, so the timeline shows when each step was first
        // seen.
        void Note(string kind, string fact, string note) => events.TryAdd(kind, new AlphaEventDto(kind, fact, note, false));
        var target = Node(op.Target);
        var file = op.Files.GetValueOrDefault(p.Id);
        if (p.Connection.Route.Count > 0) Note("route", $"ROUTE / {p.Connection.Route.Count} Hops", string.Join(" → ", p.Connection.Route));
        if (target?.Access.GetValueOrDefault(p.Id) is { } grant) Note("access", $"ZUGRIFF / {target.Name} über {grant.Source}", $"Tick {grant.Tick}");
        // Transfers of the own fragment or any open fragment are checked; each bottleneck fact
        // found overwrites the previous one.
        foreach (var proc in p.Processes.Where(x => x.FileName is not null && (x.FileName == file || op.Open.Contains(x.FileName))))
            if (DebriefFx.BottleneckFact(proc, p, target) is { } fact) op.Bottlenecks[p.Id] = fact;
        var secured = file is not null && Secured(op, p, file);
        if (secured) Note("transfer", $"TRANSFER / {file} gesichert", DebriefFx.BottleneckNote(op.Bottlenecks.GetValueOrDefault(p.Id)) ?? "");
        // A running monitor bypass counts as trace support.
        if (p.Processes.Any(x => x.Kind == ProcessKind.MonitorBypass)) op.Contributions.TryAdd(p.Id, "trace");
        // Holding another lead's fragment or an open one counts as transfer support; the own file
        // does not.
        if (op.Files.Values.Concat(op.Open).Any(f => f != file && p.Inventory.ContainsKey(f))) op.Contributions.TryAdd(p.Id, "transfer");
        // Retreat is noted only after real work, a secured proof or a contribution, with a cold
        // trace, no connection and no transfer running.
        if ((secured || op.Contributions.ContainsKey(p.Id)) && Clean(p) && !p.Connection.IsConnected && !Busy(p))
            Note("retreat", "RÜCKZUG / Spur kalt, Verbindung getrennt", "");
    }

    // ------------------------------------------------------------- Sicht

    private AlphaOperation? Joinable(Player p) => _ops.Values.FirstOrDefault(op => op.Crew is not null && op.Crew == p.CrewId
        && !op.Aliases.ContainsKey(p.Id) && op.Aliases.Count < CrewFx.SeatCap && (!op.Started || op.LateSupportSlots > 0));

    public AlphaViewDto View(Player me)
    {
        var op = Of(me.Id);
        var dto = op is null ? null : ToDto(op, me);
        // A player already in an operation is offered nothing to join.
        var joinable = op is null ? Joinable(me) : null;
        // The lobby id is filled only for an unstarted joinable lobby, the flag tells whether any
        // join is possible, and the last debrief shows only to players outside an operation.
        return new AlphaViewDto(Auftragspost.Available(me, _state).ToArray(), dto, null,
            joinable is { Started: false } ? joinable.Id : null, joinable is not null,
            op is null ? _results.GetValueOrDefault(me.Id) : null,
            joinable is null ? null : CrewFx.Offer(joinable.Id, joinable.Contract.Title, joinable.Contract.Reward, joinable.Aliases.Count,
                joinable.LateSupportSlots, joinable.Started, !joinable.Started, true),
            Auftragspost.Project(me, _state, dto), Auftragspost.Contact);
    }

    private AlphaOperationDto ToDto(AlphaOperation op, Player me)
    {
        var target = Node(op.Target);
        var members = op.Aliases.Keys.Select(id =>
        {
            var p = _state.Players.GetValueOrDefault(id);
            var file = op.Files.GetValueOrDefault(id) ?? "";
            // Downloaded means the proof is secured by the family's rules, which for some families
            // lies on the target.
            var downloaded = p is not null && file.Length > 0 && Secured(op, p, file);
            var cover = p?.Processes.FirstOrDefault(x => x.Kind == ProcessKind.MonitorBypass);
            // A member not loaded in the state shows as not clean and with trace frozen.
            return new AlphaMemberDto(id, op.Aliases[id], file, downloaded, p is not null && Clean(p), p?.TraceFrozen ?? true,
                op.Claimed.Contains(id), op.Support.Contains(id) ? "support" : "lead", downloaded || op.Contributions.ContainsKey(id),
                target?.HasAccess(id) == true, op.Contributions.GetValueOrDefault(id),
                cover is not null, cover?.CpuLoad ?? 0, cover?.RamLoad ?? 0, cover?.Effect ?? 0, cover?.NodeIp);
        }).ToArray();
        // View only calls this for Of(me.Id), so me is always among the aliases.
        var self = members.First(m => m.Id == me.Id);
        // Ready mirrors the Deliver conditions: secured proof or support contribution, clean
        // trace, disconnected and no transfer running.
        var phase = !op.Started ? "Lobby"
            : (self.Downloaded || CrewFx.IsSupport(self) && self.Contributed) && self.Clean && !me.Connection.IsConnected && !Busy(me) ? "Ready"
            : "Einsatz";
        // Addresses stay hidden in the lobby; remaining time is ticks left until Deadline, never
        // negative.
        return new AlphaOperationDto(op.Id, op.Contract.Title, op.Contract.Brief, op.Owner, op.Started ? op.Target : "", op.Started ? op.Relay : "",
            phase, op.Contract.Reward, op.Started ? (int)Math.Max(0, op.Deadline - Now) : 0, members,
            op.Open.Select(f => new AlphaFragmentDto(f, op.Active.Any(id => _state.Players.GetValueOrDefault(id)?.Inventory.ContainsKey(f) == true))).ToArray(),
            op.OwnRelays.GetValueOrDefault(me.Id), op.CrewRelay, op.LateSupportSlots, op.Contract.Family);
    }

    /// <summary>Die Knoten des eigenen Einsatzes für die Karte (Ebene „Operation“); andere sehen sie nicht.</summary>
    public void ProjectNodes(string viewer, List<NodeDto> nodes)
    {
        // Only the viewer's own started operation is looked up, so its nodes never reach other
        // players' maps.
        if (Of(viewer) is not { Started: true } op) return;
        foreach (var ip in op.Ips)
            if (Node(ip) is { } node)
                nodes.Add(StateReplication.ToNodeDto(node) with { Access = node.HasAccess(viewer), Layer = "Operation" });
    }

    // ------------------------------------------------------------- Spielstand

    public string Serialize() => JsonSerializer.Serialize(new AlphaSave(1, _nextNetwork, _ops.Values.Select(op =>
    {
        var target = Node(op.Target);
        // Target files keep only name, size and encryption, contributions are written as id:kind
        // strings, and grants are saved per node address.
        return new AlphaOperationSave(op.Id, op.Owner, op.Crew, op.Contract.Id, op.Target, op.Relay, op.Started, op.Deadline,
            op.Files, op.Open, [], op.Claimed.ToArray(), op.Aliases,
            target?.Files.Select(f => new AlphaFileSave(f.Name, f.SizeMb, f.IsEncrypted)).ToArray() ?? [], target?.IsCompromised == true,
            target?.IsDiscovered == true, [],
            op.Active.Where(id => _state.Players.GetValueOrDefault(id)?.Hunt is not null).ToDictionary(id => id, id =>
            {
                // Hunts are saved only for active members that have one, keyed by player id.
                var h = _state.Players[id].Hunt!;
                return new AlphaHuntSave(h.Chain.ToArray(), h.Cleared, h.Progress, h.Speed, h.Wiped.ToArray(), h.JobId);
            }),
            op.LaunchedAt, op.Network, op.OwnRelays, null,
            op.Ips.Select(Node).OfType<NetworkNode>().ToDictionary(n => n.Ip, n => (IReadOnlyList<AccessGrant>)n.Access.Values.ToArray()),
            op.Support.ToArray(), op.Contributions.Select(c => c.Key + ":" + c.Value).ToArray(), op.LateSupportSlots, op.CrewRelay,
            op.Timeline.ToDictionary(t => t.Key, t => (IReadOnlyList<AlphaEventSave>)t.Value.Values
                .Select(e => new AlphaEventSave(e.Kind, e.Fact, e.Note, e.Incomplete)).ToArray()),
            op.Bottlenecks);
    }).ToArray(), new Dictionary<string, string>(), null, _results.ToDictionary(r => r.Key, r => DebriefFx.ToSave(r.Value))), Json);

    public void Restore(string json)
    {
        var save = JsonSerializer.Deserialize<AlphaSave>(json, Json);
        if (save is null) return;
        // Never below 1, so a save without this value starts at network 1.
        _nextNetwork = Math.Max(1, save.NextNetwork);
        foreach (var (id, result) in save.Results ?? new Dictionary<string, AlphaResultSave>()) _results[id] = DebriefFx.FromSave(result);
        foreach (var s in save.Operations)
        {
            // Operations whose contract id is no longer listed are dropped.
            if (Find(s.Contract) is not { } contract) continue;
            var op = new AlphaOperation { Id = s.Id, Owner = s.Owner, Crew = s.Crew, Contract = contract, Network = s.Network, Started = s.Started,
                Deadline = s.Deadline, LaunchedAt = s.LaunchedAt, LateSupportSlots = s.LateSupportSlots, CrewRelay = s.CrewRelay };
            foreach (var (k, v) in s.Aliases) op.Aliases[k] = v;
            foreach (var (k, v) in s.Files) op.Files[k] = v;
            foreach (var (k, v) in s.OwnRelays ?? new Dictionary<string, string>()) op.OwnRelays[k] = v;
            foreach (var (k, v) in s.Bottlenecks ?? new Dictionary<string, string>()) op.Bottlenecks[k] = v;
            // Everything before the first colon is the player id, the rest is the kind: a1:trace
            // becomes a1 with trace.
            foreach (var c in s.Contributions ?? []) op.Contributions[c[..c.IndexOf(':')]] = c[(c.IndexOf(':') + 1)..];
            foreach (var (k, v) in s.Timeline ?? new Dictionary<string, IReadOnlyList<AlphaEventSave>>())
                op.Timeline[k] = v.ToDictionary(e => e.Kind, e => new AlphaEventDto(e.Kind, e.Fact, e.Note, e.Incomplete));
            op.Open.AddRange(s.Open);
            op.Claimed.UnionWith(s.Claimed);
            op.Support.UnionWith(s.Support ?? []);
            _ops[op.Id] = op;
            // Lobbies have no world nodes, so only started operations are rebuilt.
            if (!op.Started) continue;
            // Runs after Files, Open and OwnRelays are restored, since it builds fragments and
            // relays from them.
            Instantiate(op);
            if (Node(op.Target) is { } target)
            {
                target.IsDiscovered = s.TargetDiscovered;
                // Built files keep their generated content and take the saved size and encryption;
                // files only the save knows of come back as data files without content.
                var built = target.Files.ToDictionary(f => f.Name);
                // The saved list replaces the built one, so files removed from the target before
                // saving do not return.
                target.Files.Clear();
                target.Files.AddRange(s.TargetFiles.Select(f => built.TryGetValue(f.Name, out var b) ? b with { SizeMb = f.SizeMb, IsEncrypted = f.Encrypted }
                    : new SimFile(f.Name, f.SizeMb, FileKind.Data, f.Encrypted, Origin: op.Target)));
            }
            // Grants are replayed with their saved source and tick onto the rebuilt nodes;
            // addresses without a node are skipped.
            foreach (var (ip, grants) in s.Access ?? new Dictionary<string, IReadOnlyList<AccessGrant>>())
                foreach (var g in grants) Node(ip)?.Grant(g.ActorId, g.Source, g.Tick);
            // Hunts are restored only for players already present in the state.
            foreach (var (id, h) in s.Hunts)
                if (_state.Players.TryGetValue(id, out var p))
                {
                    p.Hunt = new ActiveTrace { Cleared = h.Cleared, Progress = h.Progress, Speed = h.Speed, JobId = h.JobId };
                    p.Hunt.Chain.AddRange(h.Chain);
                    p.Hunt.Wiped.UnionWith(h.Wiped);
                }
        }
    }

    /// <summary>
    /// Null when the player is in no operation or has already been settled.
    /// </summary>
    public string? Scope(string playerId) => Of(playerId)?.Id;
}
