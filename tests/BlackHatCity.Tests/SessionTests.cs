/*
 * Tests AuthoritativeCoopSession over a fresh game. An accepted craft command must return a delta
 * whose view shows the theme as owned and the money reduced. A repeated sequence number and an
 * unknown player id must each be refused with a fixed error text.
 */
using BlackHatCity.Core;

namespace BlackHatCity.Tests;

public class SessionTests
{
    /// <summary>
    /// Returns the primary player's id alongside the session so that tests can address commands to
    /// that player.
    /// </summary>
    private static (AuthoritativeCoopSession Session, string Me) NewSession()
    {
        var state = GameFactory.CreateNewGame("Neo");
        return (new AuthoritativeCoopSession(new GameEngine(state), state.PrimaryPlayerId, "Neo"), state.PrimaryPlayerId);
    }

    [Fact]
    public void ApplyRunsACommandAndTheDeltaCarriesTheDeskPanel()
    {
        var (session, me) = NewSession();

        var response = session.Apply(new CommandRequest(me, 1, "build craft scan-fein"));

        Assert.True(response.Accepted);
        var view = response.Delta!.State;
        Assert.Contains(view.Sammlung!.Themes, theme => theme.Id == "gehaeuse-carbon" && theme.Owned);
        Assert.Equal(GameFactory.StartMoney - 300, view.Players.Single(p => p.Id == me).Money);
    }

    [Fact]
    public void ApplyRefusesStaleSequencesAndStrangers()
    {
        var (session, me) = NewSession();
        Assert.True(session.Apply(new CommandRequest(me, 5, "sammlung")).Accepted);

        // Sequence 5 was just accepted, so sending 5 again is refused; the test fixes only that an
        // equal number fails.
        Assert.Equal("Command-Reihenfolge ungültig.", session.Apply(new CommandRequest(me, 5, "sammlung")).Error);
        Assert.Equal("Spieler ist nicht Teil der Session.", session.Apply(new CommandRequest("fremd", 1, "sammlung")).Error);
    }
}
