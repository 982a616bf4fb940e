/*
 * Runs one game session. Execute splits a text command, lets the Revier and Rival desks veto it,
 * routes it by its first word to a desk or handler, syncs the campaign and raises Changed. Tick
 * advances the world clock second by second, calling Tick on the Risiko, Reviere, Rival and
 * Operations desks and expiring board entries and jobs, then checks mission deadlines once per
 * call. Handler results are wrapped by Reply or Lines, which bump State.Revision, while Refuse
 * leaves it unchanged. Every desk is reached through State.Alpha, which the engine expects to be
 * set.
 */
namespace BlackHatCity.Core;

/// <summary>Die Autorität eines Spiels: nimmt Textbefehle an, leitet sie an die Desks und lässt die Uhr laufen.</summary>
public sealed partial class GameEngine
{
    /// <summary>Ticks je Spielstunde (ein Tick ist eine Sekunde).</summary>
    public const int TicksPerHour = 60;

    public GameEngine(GameState state)
    {
        State = state;
        Exchange = new UsedExchange(state);
        Workbench = new ModuleWorkbench(state);
        Campaign = new CampaignRuntime(state);
        // Desk changes reported by Alpha are forwarded to this engine's Changed event.
        if (state.Alpha is { } alpha) alpha.Changed += () => Changed?.Invoke();
        // Das Spiel beginnt mit dem Auftrag, bei dem die Kampagne steht (neu: der erste, geladen: der gespeicherte Index).
        if (!state.Campaign.IsComplete) Campaign.StartCurrentMission();
    }

    public GameState State { get; }
    public UsedExchange Exchange { get; }
    public ModuleWorkbench Workbench { get; }
    public CampaignRuntime Campaign { get; }
    private OnlineAlpha Alpha => State.Alpha!;

    /// <summary>Meldet jede Änderung am Spielstand: nach jedem Befehl, jedem Tick und jeder Desk-Änderung.</summary>
    public event Action? Changed;

    /// <summary>
    /// Empty input and unknown player ids are refused before any veto. Reviere's Validate runs
    /// first, and Rival's runs only when Reviere returns null; a non-null text becomes the refusal.
    /// Campaign.Sync and Changed also run after vetoed or refused routes, though not after the two
    /// early refusals.
    /// </summary>
    public CommandResult Execute(string playerId, string text)
    {
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) return Refuse("Kein Befehl.");
        if (!State.Players.TryGetValue(playerId, out var player)) return Refuse("Spieler unbekannt.");
        var blocked = Alpha.Reviere.Validate(player, tokens) ?? Alpha.Rival.Validate(player, tokens);
        var result = blocked is not null ? Refuse(blocked) : Route(player, tokens);
        Campaign.Sync(player);
        Changed?.Invoke();
        return result;
    }

    /// <summary>
    /// Arms are tested top to bottom, so "op upgrade" must stay above the plain "op" arm; a third
    /// token of "relay" buys a standard rack, and any other goes to the workshop upgrade. Verbs are
    /// matched ignoring case, and the top-level theme and build theme both call Wear.
    /// </summary>
    private CommandResult Route(Player player, string[] tokens)
    {
        var verb = tokens[0].ToLowerInvariant();
        var sub = (tokens.ElementAtOrDefault(1) ?? "").ToLowerInvariant();
        return verb switch
        {
            "sammlung" or "bilanz" or "balance" or "karte" or "card" or "projekt" or "project" => Alpha.Sammlung.Execute(player, tokens),
            "risiko" => Alpha.Risiko.Execute(player, tokens),
            "markt" => Exchange.Execute(player, tokens),
            "lizenz" or "tausch" or "swap" => Alpha.Licenses.Execute(player, tokens),
            "revier" or "reviere" => Alpha.Reviere.Execute(player, tokens),
            "rival" or "pvp" => Alpha.Rival.Execute(player, tokens),
            "site" => PublicSites.Execute(State, player, tokens),
            "rack" => Rack(player, tokens),
            "crew" => Crew(player, tokens),
            "rig" => Rig(player, tokens),
            "op" when sub == "upgrade" => Reply(tokens.ElementAtOrDefault(2)?.ToLowerInvariant() == "relay"
                ? Alpha.Yard.Buy(player, "standard")
                : Alpha.Workshop.UpgradeNext(player, (tokens.ElementAtOrDefault(2) ?? "").ToLowerInvariant())),
            "op" => Op(player, tokens),
            "mail" => Mail(player, tokens),
            "build" => Build(player, tokens),
            "theme" => Reply(Workbench.Wear(player, tokens.ElementAtOrDefault(1) ?? "")),
            "loan" => Loan(player, tokens.ElementAtOrDefault(1)),
            "transfer" => Reply(Transfer(player, tokens)),
            "buy" => Reply(Buy(player, tokens)),
            "accept" => Reply(AcceptJob(player, tokens.ElementAtOrDefault(1) ?? "")),
            "abandon" => Reply(AbandonJob(player, tokens.ElementAtOrDefault(1) ?? "")),
            "travel" => Reply(Travel(player, tokens.ElementAtOrDefault(1) ?? "")),
            "uplink" => Reply(Uplink(player)),
            "breach" => Reply(Breach(player, tokens)),
            "decide" or "contract" => CampaignCommand(player, tokens),
            _ => Refuse($"Unbekannter Befehl: {tokens[0]}."),
        };
    }

    /// <summary>
    /// Unknown or missing subcommands fall back to the Yard's Describe listing.
    /// </summary>
    private CommandResult Rack(Player player, string[] tokens) => (tokens.ElementAtOrDefault(1) ?? "").ToLowerInvariant() switch
    {
        "buy" or "kaufen" => Reply(Alpha.Yard.Buy(player, tokens.ElementAtOrDefault(2) ?? "", tokens.ElementAtOrDefault(3) ?? "")),
        "upgrade" => Reply(Alpha.Yard.Upgrade(player, tokens.ElementAtOrDefault(2) ?? "")),
        "profile" or "profil" => Reply(Alpha.Yard.SetProfile(player, tokens.ElementAtOrDefault(2) ?? "", tokens.ElementAtOrDefault(3) ?? "")),
        "take" or "holen" => Reply(Alpha.Yard.Take(player, tokens.ElementAtOrDefault(2) ?? "")),
        _ => Lines(Alpha.Yard.Describe(player)),
    };

    private CommandResult Rig(Player player, string[] tokens) => (tokens.ElementAtOrDefault(1) ?? "").ToLowerInvariant() switch
    {
        "buy" or "kaufen" => Reply(Alpha.Workshop.Buy(player, tokens.ElementAtOrDefault(2) ?? "")),
        "install" or "einbauen" => Reply(Alpha.Workshop.Install(player, tokens.ElementAtOrDefault(2) ?? "")),
        _ => Lines(Alpha.Workshop.Describe(player)),
    };

    private CommandResult Build(Player player, string[] tokens)
    {
        var id = tokens.ElementAtOrDefault(2) ?? "";
        return (tokens.ElementAtOrDefault(1) ?? "").ToLowerInvariant() switch
        {
            "craft" or "bauen" => Reply(Workbench.Craft(player, id)),
            "equip" => Reply(Workbench.Equip(player, id)),
            "unequip" => Reply(Workbench.Unequip(player, id)),
            "theme" => Reply(Workbench.Wear(player, id)),
            _ => Lines(Workbench.Describe(player)),
        };
    }

    /// <summary>Lässt die Welt <paramref name="ticks"/> Sekunden weiterlaufen.</summary>
    public void Tick(int ticks)
    {
        // Each iteration is one second: it advances the tick and then runs every desk and expiry
        // against that tick.
        for (var i = 0; i < ticks; i++)
        {
            var world = State.World;
            world.Tick++;
            // Every 60th tick advances the hour. Because the increment happens inside the
            // condition, the rollover check sees the new value: hour 23 becomes 24, resets to 0,
            // and the day advances.
            if (world.Tick % TicksPerHour == 0 && ++world.Hour == 24) { world.Hour = 0; world.Day++; }
            Alpha.Risiko.Tick();
            Alpha.Reviere.Tick();
            Alpha.Rival.Tick();
            Alpha.Operations.Tick();
            State.Board.Expire(world.Tick);
            ExpireJobs(world.Tick);
        }
        // Mission deadlines and Changed run once per call after all the seconds, even when ticks
        // is zero or negative.
        WatchMission();
        Changed?.Invoke();
    }

    /// <summary>Ein Spieler tritt der Session bei (oder kehrt zurück).</summary>
    public void Attach(Player player)
    {
        // Workshop.Ensure runs before the three desks attach, and Drop mirrors only the desk
        // calls.
        Alpha.Workshop.Ensure(player);
        Alpha.Risiko.Attach(player);
        Alpha.Reviere.Attach(player);
        Alpha.Rival.Attach(player);
    }

    /// <summary>Ein Spieler verlässt die Session.</summary>
    public void Drop(string playerId)
    {
        Alpha.Risiko.Drop(playerId);
        Alpha.Reviere.Drop(playerId);
        Alpha.Rival.Drop(playerId);
    }

    /// <summary>
    /// Reply and Lines take a new revision even when the wrapped result is a failure; only Refuse
    /// reports the current revision.
    /// </summary>
    private CommandResult Reply((bool Ok, string Message) result) => new(result.Ok, [result.Message], ++State.Revision);
    private CommandResult Lines(IReadOnlyList<string> lines) => new(true, lines, ++State.Revision);
    private CommandResult Refuse(string message) => new(false, [message], State.Revision);
}
