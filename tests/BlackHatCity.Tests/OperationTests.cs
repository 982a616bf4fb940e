/*
 * Covers contract operations through the co-op session. An offer arrives in the mailbox, and op
 * accept and op start open target and relay nodes for a limited window. Delivering the proof file
 * pays and writes a debrief, op abort charges a fee and removes the operation's nodes, and the end
 * of the window settles a proof already secured. Tests place the proof straight into the inventory
 * or grant node access directly. A crew lobby hands out one fragment per member and lets access be
 * handed over, and a running operation must survive save and restore. AssertPaid holds the checks
 * shared by the paying tests.
 */
using System.Text.Json;
using BlackHatCity.Core;

namespace BlackHatCity.Tests;

public class OperationTests
{
    private static (AuthoritativeCoopSession Session, GameState State, Func<string, CommandResponse> Send) NewSession()
    {
        var state = GameFactory.CreateNewGame("Neo");
        var session = new AuthoritativeCoopSession(new GameEngine(state), state.PrimaryPlayerId, "Neo");
        long seq = 0;
        // Send always issues commands as the primary player, with a rising sequence.
        return (session, state, text => session.Apply(new CommandRequest(state.PrimaryPlayerId, ++seq, text)));
    }

    [Fact(Skip = "issue 8: needs the hacking commands")]
    public void AContractIsReachedWithTheHackingCommandsAndPaysOnDelivery()
    {
        var (session, state, send) = NewSession();
        Assert.True(send("op accept signal").Accepted);
        var op = send("op start signal").Delta!.State.Alpha!.Operation!;
        foreach (var command in new[] { "uplink", $"route add {op.RelayIp}", $"scan {op.TargetIp}", $"exploit {op.TargetIp} 22", $"connect {op.TargetIp}", "download fragment_1.bin" })
            Assert.True(send(command).Accepted, command);
        // Advances time at most 120 steps, stopping once the file is in the inventory.
        for (var i = 0; i < 120 && !state.Primary.HasFile("fragment_1.bin"); i++) session.AdvanceTime();
        Assert.True(send("wipe").Accepted);
        Assert.True(send("disconnect").Accepted);
        // Then advances at most 600 steps while the hunt is neither cold nor busted.
        for (var i = 0; i < 600 && state.Primary.Hunt is { Cold: false, Busted: false }; i++) session.AdvanceTime();

        AssertPaid(send("op deliver fragment_1.bin"), state);
    }

    [Fact]
    public void AStartedContractOpensItsTargetAndPaysOnDeliveryWithTheDebrief()
    {
        var (session, state, send) = NewSession();
        // AdvanceTime without a count returns a delta whose mailbox holds the signal offer with
        // its three actions.
        var offer = session.AdvanceTime().State.Alpha!.Messages!.Single(m => m.ContractId == "signal");
        Assert.Equal(["accept", "decline", "archive"], offer.Actions);
        Assert.True(send("op accept signal").Accepted);
        var view = send("op start signal").Delta!.State;
        var op = view.Alpha!.Operation!;
        // A freshly started operation is in phase Einsatz with the whole window left.
        Assert.Equal(("Einsatz", AlphaOperations.Window), (op.Phase, op.SecondsLeft));
        // Starting adds two nodes on the Operation layer: the target and the relay.
        Assert.Equal(["Archivserver", "Nightschool-Relay"], view.Nodes.Where(n => n.Layer == "Operation").Select(n => n.Name).Order().ToArray());
        var target = state.World.Nodes[op.TargetIp];
        Assert.Contains(target.Ports, port => port is { Number: 22, IsVulnerable: true });

        // issue 8: replaced by the download
        state.Primary.Inventory["fragment_1.bin"] = target.Files.Single(f => f.Name == "fragment_1.bin");
        // With the proof in the inventory, the next time step moves the phase to Ready.
        Assert.Equal("Ready", session.AdvanceTime().State.Alpha!.Operation!.Phase);

        AssertPaid(send("op deliver fragment_1.bin"), state);
    }

    private static void AssertPaid(CommandResponse response, GameState state)
    {
        Assert.True(response.Accepted, response.Error);
        var view = response.Delta!.State;
        var me = view.Players.Single(p => p.Id == state.PrimaryPlayerId);
        // Pays 300 on top of the start money and counts one job done; the file leaves the
        // inventory.
        Assert.Equal((GameFactory.StartMoney + 300, 1), (me.Money, me.JobsDone));
        Assert.DoesNotContain("fragment_1.bin", me.Inventory);
        var alpha = view.Alpha!;
        // After delivery the operation is gone. The result carries outcome, reward, loot and
        // unlocks, a receipt message logs the 300, and no Operation-layer nodes remain.
        Assert.Null(alpha.Operation);
        Assert.Equal(("success", 300, "fragment_1.bin"), (alpha.Result!.Outcome, alpha.Result.Reward, alpha.Result.Loot.Single().Name));
        Assert.Contains(alpha.Result.Unlocks, unlock => unlock.Id == "rig.tier2");
        Assert.Contains(alpha.Messages!, m => m.Kind == "receipt" && m.Amount == 300);
        Assert.DoesNotContain(view.Nodes, n => n.Layer == "Operation");
    }

    [Fact]
    public void DeliveryRefusesTheWrongProofAndAbortCostsUpToAHundred()
    {
        var (_, state, send) = NewSession();
        // Delivering without a running operation is refused.
        Assert.Equal("Kein laufender Einsatz.", send("op deliver fragment_1.bin").Error);
        // The operation is started here without a prior op accept.
        Assert.True(send("op start signal").Accepted);
        state.Primary.Inventory["notizen.txt"] = new SimFile("notizen.txt", 1, FileKind.Data);

        // A wrong file is refused with the expected file and its server named. The right name, not
        // yet in the inventory, gets the transfer message instead.
        Assert.Equal("notizen.txt ist nicht der angeforderte Beleg. Der Auftraggeber erwartet fragment_1.bin vom Archivserver.", send("op deliver notizen.txt").Error);
        Assert.Equal("fragment_1.bin ist noch nicht vollständig übertragen. Sichere die Datei am Archivserver und ziehe dich zurück.", send("op deliver fragment_1.bin").Error);

        var alpha = send("op abort").Delta!.State.Alpha!;
        // Abort takes 100 credits, and the result records them as Loss.
        Assert.Equal(GameFactory.StartMoney - 100, state.Primary.Money);
        Assert.Equal(("abort", 100), (alpha.Result!.Outcome, alpha.Result.Loss));
        // After the abort the signal offer is open again.
        Assert.Equal("open", alpha.Messages!.Single(m => m.Kind == "offer" && m.ContractId == "signal").Status);
        // The operation's nodes sit under 10.66., and none of them remain after the abort.
        Assert.DoesNotContain(state.World.Nodes.Keys, ip => ip.StartsWith("10.66.", StringComparison.Ordinal));
    }

    [Fact]
    public void TheEndOfTheWindowPaysASecuredProofAutomatically()
    {
        var (session, state, send) = NewSession();
        var ip = send("op start signal").Delta!.State.Alpha!.Operation!.TargetIp;
        state.Primary.Inventory["fragment_1.bin"] = state.World.Nodes[ip].Files.Single(f => f.Name == "fragment_1.bin");

        // Advancing by the whole window ends it, and the proof already in the inventory is paid
        // automatically with the same 300.
        var alpha = session.AdvanceTime(AlphaOperations.Window).State.Alpha!;

        Assert.Equal("AUTOMATISCH ABGERECHNET / +300 CR", alpha.Result!.Headline);
        Assert.Equal(GameFactory.StartMoney + 300, state.Primary.Money);
    }

    [Fact]
    public void ACrewLobbyLaunchesWithOneFragmentPerLeadAndHandsAccessOver()
    {
        var (session, state, send) = NewSession();
        Assert.True(session.TryJoin(new PlayerPresence("trinity", "Trinity", 2, true, 0), [], out _, out _));
        var crew = new Crew { Id = "zion", Name = "Zion", OwnerId = state.PrimaryPlayerId };
        state.Crews[crew.Id] = crew;
        // Both players are made members with one finished job each, set directly on the state.
        foreach (var p in state.Players.Values) { p.CrewId = crew.Id; p.Jobs.Done = 1; crew.Roles[p.Id] = CrewRole.Member; }
        long seq = 0;
        CommandResponse Trinity(string text) => session.Apply(new CommandRequest("trinity", ++seq, text));

        // op start crew opens a lobby instead of starting at once.
        Assert.Equal("Lobby", send("op start crew").Delta!.State.Alpha!.Operation!.Phase);
        // Launch needs two commitments: the starter alone is refused, and Trinity's join makes
        // two.
        Assert.Equal("Mindestens zwei Zusagen sind erforderlich.", send("op launch").Error);
        Assert.True(Trinity("op join").Accepted);
        var op = send("op launch").Delta!.State.Alpha!.Operation!;
        // Each member gets a separate fragment file.
        Assert.Equal(["fragment_1.bin", "fragment_2.bin"], op.Members.Select(m => m.File).Order().ToArray());

        // A handoff requires the sender to hold access on the target first.
        Assert.Equal("Du hast selbst keinen Zugriff am Ziel.", send($"op handoff {op.TargetIp} trinity").Error);
        state.World.Nodes[op.TargetIp].Grant(state.PrimaryPlayerId, "exploit", 1); // issue 8: replaced by exploit
        Assert.True(send($"op handoff {op.TargetIp} trinity").Accepted);
        Assert.True(state.World.Nodes[op.TargetIp].HasAccess("trinity"));

        // When Trinity aborts, her fragment returns to the open list, marked as not secured.
        Assert.True(Trinity("op abort").Accepted);
        var open = Assert.Single(session.CreateSnapshot().State.Alpha!.Operation!.OpenFragments!);
        Assert.Equal(new AlphaFragmentDto(op.Members.Single(m => m.Id == "trinity").File, false), open);
    }

    [Fact]
    public void ARunningOperationSurvivesSaveAndRestore()
    {
        var (_, state, send) = NewSession();
        var ip = send("op start signal").Delta!.State.Alpha!.Operation!.TargetIp;
        // Access is granted before saving, so the restored node can be checked for it.
        state.World.Nodes[ip].Grant(state.PrimaryPlayerId, "exploit", 3);

        var again = SaveGames.Restore(SaveGames.Serialize(state));

        // Compares the Alpha part of both DTOs as JSON text, so every serialized field of
        // operation, messages and result must match.
        Assert.Equal(JsonSerializer.Serialize(StateReplication.ToDto(state).Alpha), JsonSerializer.Serialize(StateReplication.ToDto(again).Alpha));
        Assert.True(again.World.Nodes[ip].HasAccess(again.PrimaryPlayerId));
        Assert.Equal(state.Primary.Mailbox.Messages.Count, again.Primary.Mailbox.Messages.Count);
    }
}
