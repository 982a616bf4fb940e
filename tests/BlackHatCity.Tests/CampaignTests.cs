/*
 * Drives the campaign through the co-op session and the engine. A new game starts the first
 * main-line mission, and decide commands settle objectives and move on to the next mission. The
 * chosen ending picks a finale, and once the finale is done, free contracts are offered. Tests put
 * mission files straight into the player's inventory and set node and location fields directly,
 * then let the next command pick up those changes. NewSession returns the same state object the
 * session runs on, so those direct edits are seen by every later command. The file also checks
 * that an overrun deadline raises the police level and that a running mission survives save and
 * restore.
 */
using BlackHatCity.Core;

namespace BlackHatCity.Tests;

public class CampaignTests
{
    /// <summary>
    /// Builds the engine on a fresh game and wraps it in a session for the primary player. The
    /// state is returned alongside the session so tests can edit it between commands.
    /// </summary>
    private static (AuthoritativeCoopSession Session, GameState State, Player Me) NewSession()
    {
        var state = GameFactory.CreateNewGame("Neo");
        var session = new AuthoritativeCoopSession(new GameEngine(state), state.PrimaryPlayerId, "Neo");
        return (session, state, state.Primary);
    }

    /// <summary>
    /// Sends text commands for one player through the session. The sequence is raised before each
    /// request, so the first Apply sends 1, the next 2, and so on; a new Commands instance starts
    /// again from zero.
    /// </summary>
    private sealed class Commands(AuthoritativeCoopSession session, string playerId)
    {
        private long _sequence;
        public CommandResponse Apply(string text) => session.Apply(new CommandRequest(playerId, ++_sequence, text));
    }

    /// <summary>Stand-in für den Download: die Datei der Missions-Node landet im Inventar.</summary>
    private static void TakeFile(GameState state, Player player, string ip, string name) =>
        player.Inventory[name] = state.World.Nodes[ip].Files.Single(file => file.Name == name);

    [Fact]
    public void TheEmbeddedCampaignLoadsAndValidates()
    {
        // Reads the campaign JSON shipped as an embedded resource and parses it; the assertions
        // below pin its ids and their order.
        var campaign = CampaignContent.Load(CampaignContent.ReadEmbedded("campaign.json"));

        Assert.Equal("residential-block", campaign.Locations[0].Id);
        // Main-line order matters: the other tests expect double-contract, then who-was-it, then
        // perfect-hack.
        Assert.Equal(["double-contract", "who-was-it", "perfect-hack"], campaign.MainLine.Select(mission => mission.Id));
        // Finales come in Ghost, Hero, Criminal order, the same order as the options of the ending
        // objective checked next.
        Assert.Equal([Ending.Ghost, Ending.Hero, Ending.Criminal], campaign.Finales.Select(finale => finale.RequiresEnding));
        Assert.Equal(["Ghost", "Hero", "Criminal"], campaign.Find("perfect-hack")!.Objectives.Single(o => o.Id == "ending").Options!);
        Assert.Contains("protect", campaign.Find("double-contract")!.Objectives.Single(o => o.Id == "contract").Options!);
        Assert.Contains(campaign.Find("who-was-it")!.Objectives, objective => objective.Kind == ObjectiveKind.Decide);
        foreach (var id in new[] { "finance-alley", "harbor-warehouse", "underground-hub", "residential-block" })
            Assert.Contains(campaign.Locations, location => location.Id == id);
        // Nur Ziele, die die Befehle des Spiels erfüllen können.
        var playable = new[] { ObjectiveKind.Download, ObjectiveKind.Delete, ObjectiveKind.Upload, ObjectiveKind.Scan, ObjectiveKind.Travel, ObjectiveKind.Decide };
        // Covers main-line and finale objectives together; a single kind outside the list in
        // either one fails the test.
        Assert.All(campaign.MainLine.Concat(campaign.Finales).SelectMany(mission => mission.Objectives), objective => Assert.Contains(objective.Kind, playable));
    }

    [Fact]
    public void ANewGameStartsTheFirstMissionAndCompletingItStartsTheNext()
    {
        var (session, state, me) = NewSession();
        var commands = new Commands(session, me.Id);

        // The first mission is already running straight after CreateNewGame, before any command.
        var mission = state.Mission!;
        Assert.Equal("double-contract", mission.Id);
        // The mission's node carries its mission id and is reachable from the starting location
        // residential-block.
        Assert.Equal("double-contract", state.World.Nodes["10.20.0.5"].MissionId);
        Assert.Contains("10.20.0.5", state.World.Locations["residential-block"].ReachableIps);
        Assert.Contains("Hol kontrakt.db und entscheide, wem du ihn gibst: decide contract protect oder decide contract sell.", state.Feed);

        // An unknown decision id is refused before its option is looked at. A known id with an
        // unknown option gets the usage text listing the allowed options.
        Assert.Equal("Keine offene Entscheidung wohin.", commands.Apply("decide wohin protect").Error);
        Assert.Equal("decide contract [protect|sell]", commands.Apply("decide contract verschenken").Error);
        // issue 8: replaced by "download kontrakt.db" (after scan/exploit/connect 10.20.0.5) once the hacking commands land
        TakeFile(state, me, "10.20.0.5", "kontrakt.db");

        // With the file already in the inventory, this decision closes the last open objective, so
        // the mission completes within the same command.
        var decided = commands.Apply("decide contract protect");

        Assert.True(decided.Accepted);
        Assert.Equal(["Entscheidung contract: protect."], decided.Lines!);
        Assert.Equal(MissionPhase.Completed, mission.Phase);
        // Decisions are stored under the key missionId:objectiveId.
        Assert.Equal("protect", state.Campaign.Decisions["double-contract:contract"]);
        Assert.Equal(["double-contract"], state.Campaign.CompletedMissionIds);
        // Reward for protect: 400 credits on top of the start money, Activists at 2 and Scene at
        // 1.
        Assert.Equal(GameFactory.StartMoney + 400, me.Money);
        Assert.Equal(2, state.Reputation[Faction.Activists]);
        Assert.Equal(1, state.Reputation[Faction.Scene]);

        // Der nächste Auftrag läuft, seine Nodes stehen in der Welt, und der Stand geht mit dem Delta an die Apps.
        Assert.Equal("who-was-it", state.Mission!.Id);
        // Index is the position in the main line; 1 means the second mission.
        Assert.Equal(1, state.Campaign.Index);
        Assert.True(state.World.Nodes.ContainsKey("10.30.0.7"));
        // The next mission's view already arrives in the delta of the command that finished the
        // previous one.
        var view = decided.Delta!.State.Mission!;
        Assert.Equal("who-was-it", view.Id);
        Assert.Equal(["look", "log", "friend"], view.Objectives.Select(objective => objective.Id));
    }

    [Fact]
    public void TheWholeCampaignRunsToItsFinaleAndThenOffersFreeContracts()
    {
        var (session, state, me) = NewSession();
        var commands = new Commands(session, me.Id);
        // issue 8: replaced by "download kontrakt.db" once the hacking commands land
        TakeFile(state, me, "10.20.0.5", "kontrakt.db");
        // Here the first decision is sell, and the who-was-it decision below builds on it.
        Assert.True(commands.Apply("decide contract sell").Accepted);

        // who-was-it: der Freund steht auf der Seite, der die erste Entscheidung nicht half.
        // issue 8: replaced by "scan 10.30.0.7" once the hacking commands land
        state.World.Nodes["10.30.0.7"].IsDiscovered = true;
        // issue 8: replaced by "download zugriff.log" once the hacking commands land
        TakeFile(state, me, "10.30.0.7", "zugriff.log");
        // After sell, deciding confront with the log taken sets FriendFaction to CreativeMinds.
        Assert.True(commands.Apply("decide friend confront").Accepted);
        Assert.Equal(Faction.CreativeMinds, state.Campaign.FriendFaction);

        // perfect-hack: die Wahl bei "ending" bestimmt das Finale.
        Assert.Equal("perfect-hack", state.Mission!.Id);
        // issue 8: replaced by "download kern.bin" once the hacking commands land
        TakeFile(state, me, "10.40.0.9", "kern.bin");
        // The lower-case input hero matches the option Hero and sets Ending.Hero.
        Assert.True(commands.Apply("decide ending hero").Accepted);
        Assert.Equal(Ending.Hero, state.Campaign.Ending);

        // The Hero ending starts finale-hero as the next mission.
        Assert.Equal("finale-hero", state.Mission!.Id);
        // issue 9: replaced by "travel finance-alley" once travel lands
        me.LocationId = "finance-alley";
        // When this command is checked, the campaign is not yet complete. By the next assertion
        // finale-hero is listed as completed, and the second contract request is accepted.
        Assert.Equal("Freie Aufträge gibt es erst nach der Kampagne.", commands.Apply("contract").Error);
        Assert.Equal(["double-contract", "who-was-it", "perfect-hack", "finale-hero"], state.Campaign.CompletedMissionIds);
        Assert.Contains("Die Kampagne ist abgeschlossen. Meridian bleibt offen — neue Aufträge über 'contract'.", state.Feed);

        // The first free contract is numbered #1 and runs as mission contract-1.
        var free = commands.Apply("contract");
        Assert.True(free.Accepted);
        Assert.Equal("== Freier Auftrag #1 (Freedom) — Quelle: Ein Freund ==", free.Lines![0]);
        Assert.Equal("contract-1", state.Mission!.Id);
        // The contract adds its own node to the world and makes one of its IPs reachable from some
        // location.
        Assert.True(state.World.Nodes.ContainsKey("10.200.1.9"));
        Assert.Contains(state.World.Locations.Values, location => location.ReachableIps.Contains("10.200.1.1"));
        // While one free contract is running, a new request is refused and names the running one.
        Assert.Equal("Erst den laufenden Auftrag abschließen: Freier Auftrag #1.", commands.Apply("contract").Error);
    }

    [Fact]
    public void TheDeadlinePassesOnTheClockAndRaisesThePolice()
    {
        var engine = new GameEngine(GameFactory.CreateNewGame("Neo"));
        var state = engine.State;
        var police = state.World.PoliceLevel;

        // At exactly 3600 ticks the police level is unchanged; it rises only on the following
        // tick, at 3601.
        engine.Tick(3600);
        Assert.Equal(police, state.World.PoliceLevel);
        engine.Tick(1);

        Assert.Equal(police + 1, state.World.PoliceLevel);
        Assert.Contains("Deadline überschritten: die Polizei erhöht den Druck. Beeil dich.", state.Feed);
        // Ten further ticks leave the level at police + 1, so the overrun does not raise it again
        // on every tick.
        engine.Tick(10);
        Assert.Equal(police + 1, state.World.PoliceLevel);
    }

    [Fact]
    public void ASavedGameContinuesTheRunningMissionWithItsProgress()
    {
        var engine = new GameEngine(GameFactory.CreateNewGame("Neo"));
        var state = engine.State;
        var me = state.Primary;
        // issue 8: replaced by "download kontrakt.db" once the hacking commands land
        TakeFile(state, me, "10.20.0.5", "kontrakt.db");
        // Runs directly on the engine without a session; the decision completes double-contract
        // and starts who-was-it.
        Assert.True(engine.Execute(me.Id, "decide contract protect").Success);
        engine.Tick(7);
        // issue 8: replaced by "scan 10.30.0.7" once the hacking commands land
        state.World.Nodes["10.30.0.7"].IsDiscovered = true;
        // The result of the bare decide is ignored. It is sent only for the pass after the
        // command, which counts the now-discovered node toward the look objective.
        engine.Execute(me.Id, "decide"); // Sync läuft nach jedem Befehl

        // Serializes, restores and builds a new engine on the copy; the checks read the copy and
        // compare it with the original.
        var again = new GameEngine(SaveGames.Restore(SaveGames.Serialize(state))).State;

        var mission = again.Mission!;
        Assert.Equal("who-was-it", mission.Id);
        Assert.Equal(state.Mission!.DeadlineTick, mission.DeadlineTick);
        // Only look is completed; the other objectives come back open after the save.
        Assert.Equal(["look"], mission.Objectives.Where(objective => objective.IsCompleted).Select(objective => objective.Id));
        Assert.True(again.World.Nodes.ContainsKey("10.30.0.7"));
        Assert.Equal(1, again.Campaign.Index);
        Assert.Equal("protect", again.Campaign.Decisions["double-contract:contract"]);
    }
}
