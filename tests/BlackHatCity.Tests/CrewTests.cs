/*
 * Runs a two-member crew through the co-op session. Founding is gated by a granted unlock, and
 * then come invite and accept, treasury deposit and withdraw with role checks, board notes, and
 * leaving until the crew is gone. A second test saves every crew's treasury and writes the values
 * back with CrewTreasury.
 */
using BlackHatCity.Core;

namespace BlackHatCity.Tests;

public class CrewTests
{
    [Fact]
    public void TwoPlayersRunACrewThroughTheSession()
    {
        var state = GameFactory.CreateNewGame("Neo");
        // Co-op is switched on before the session is built.
        state.CoopEnabled = true;
        var session = new AuthoritativeCoopSession(new GameEngine(state), state.PrimaryPlayerId, "Neo");
        var neo = state.PrimaryPlayerId;
        Assert.True(session.TryJoin(new PlayerPresence("trinity", "Trinity", 2, true, 0), [], out _, out _));
        long seq = 0;
        CommandResponse Send(string who, string text) => session.Apply(new CommandRequest(who, ++seq, text));

        // Without the crew.found grant, founding is refused; the test adds the grant directly.
        Assert.StartsWith("Noch nicht freigeschaltet: Crew gründen.", Send(neo, "crew create Zion").Error);
        state.Players[neo].Progress.Granted.Add("crew.found");
        Assert.True(Send(neo, "crew create Zion").Accepted);
        Assert.True(Send(neo, "crew invite trinity").Accepted);
        // Trinity accepts using zion, the crew name in lower case.
        Assert.True(Send("trinity", "crew accept zion").Accepted);

        Assert.True(Send(neo, "crew deposit 100").Accepted);
        Assert.Equal("Nur Owner oder Admin dürfen die Crew-Kasse bewegen. Mitglieder können sie nicht leeren.", Send("trinity", "crew withdraw 50").Error);
        // 100 in, 40 out leaves Neo at start money minus 60 and the treasury at 60.
        Assert.True(Send(neo, "crew withdraw 40").Accepted);
        Assert.Equal(GameFactory.StartMoney - 60, state.Players[neo].Money);

        var noted = Send("trinity", "crew note Treffpunkt am Bahnhof");
        // A plain member may not kick the owner.
        Assert.Equal("Nur Owner oder Admin schließen aus, Admins nur einfache Mitglieder. Den Owner schließt niemand aus.", Send("trinity", $"crew kick {neo}").Error);
        var view = noted.Delta!.State.Crew!;
        Assert.Equal(("Zion", "Owner", 60), (view.Name, view.MyRole, view.Treasury));
        Assert.Equal(["Neo:Owner", "Trinity:Member"], view.Members.Select(m => $"{m.Alias}:{m.Role}").Order().ToArray());
        var note = Assert.Single(view.Board);
        // CanDelete is true for the note in this view, and the owner then deletes it by its id.
        Assert.Equal(("Trinity", "Treffpunkt am Bahnhof", true), (note.AuthorAlias, note.Text, note.CanDelete));

        var response = Send(neo, $"crew unnote {note.Id}");
        Assert.True(response.Accepted);
        Assert.Empty(response.Delta!.State.Crew!.Board);

        Assert.True(Send("trinity", "crew leave").Accepted);
        // Once both have left, the crew is removed. The 60 left in the treasury goes back to Neo,
        // who leaves last, and restores his start money.
        Assert.True(Send(neo, "crew leave").Accepted);
        Assert.Empty(state.Crews);
        Assert.Equal(GameFactory.StartMoney, state.Players[neo].Money);
    }

    [Fact]
    public void TheTreasurySaveCarriesEachCrewsBalance()
    {
        var state = GameFactory.CreateNewGame("Neo");
        state.Crews["a"] = new Crew { Id = "a", Name = "Zion", Treasury = 60 };
        state.Crews["b"] = new Crew { Id = "b", Name = "Nebukadnezar", Treasury = 7 };
        // Serialize captures every crew's treasury. Zeroing the crews afterwards shows that Apply
        // restores the values from the saved text.
        var saved = CrewTreasury.Serialize(state);
        foreach (var crew in state.Crews.Values) crew.Treasury = 0;

        CrewTreasury.Apply(state, saved);

        Assert.Equal((60, 7), (state.Crews["a"].Treasury, state.Crews["b"].Treasury));
    }
}
