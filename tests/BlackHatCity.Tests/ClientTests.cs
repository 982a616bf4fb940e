/*
 * Renders the Godot bank app from a replicated state DTO and checks that it shows the balance and
 * turns the loan form into a loan command. The app hands its commands to the callback given to its
 * constructor, here a list that collects them. PlayerLocator.LocalPlayerId is set to the primary
 * player before anything is drawn.
 */
using BlackHatCity.Client;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Tests;

public class ClientTests
{
    [Fact]
    public void BankAppShowsTheBalanceAndSendsTheLoan()
    {
        var game = GameFactory.CreateNewGame("Neo");
        PlayerLocator.LocalPlayerId = game.PrimaryPlayerId;
        var sent = new List<string>();
        var app = new BankApp(sent.Add);
        // The app is attached to a scene tree's root before it is refreshed.
        new SceneTree().Root.AddChild(app);

        app.Refresh(StateReplication.ToDto(game));
        Assert.Contains(All<Label>(app), l => l.Text == $"{GameFactory.StartMoney:n0} CR");

        All<LineEdit>(app).First(e => e.PlaceholderText == "Betrag").Text = "250";
        All<Button>(app).First(b => b.Text == "Kredit aufnehmen").EmitSignal("pressed");
        Assert.Equal(["loan 250"], sent);
    }

    /// <summary>
    /// Yields every descendant of type T in pre-order: each child first, then its own subtree.
    /// </summary>
    static IEnumerable<T> All<T>(Node node) =>
        node.GetChildren().SelectMany(c => (c is T t ? new[] { t } : []).Concat(All<T>(c)));
}
