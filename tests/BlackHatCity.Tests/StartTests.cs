/*
 * Starts the client menu in a scene tree with a temp user directory, enters a solo game and opens
 * the bank. It then takes a loan of 250 and checks that the bank screen shows the starting money
 * plus 250 in CR.
 */
using BlackHatCity.Client;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Tests;

public class StartTests
{
    [Fact]
    public void MainGoesFromTheMenuToTheBankAndShowsTheLoan()
    {
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", Directory.CreateTempSubdirectory().FullName);
        var tree = new SceneTree();
        tree.Root.AddChild(new Main());
        tree.ProcessFrame(1 / 60.0);

        Click(tree, "SOLO SPIELEN");
        tree.ProcessFrame(1 / 60.0);
        Click(tree, "Bank");
        Shown<LineEdit>(tree.Root).First(e => e.PlaceholderText == "Betrag").Text = "250";
        Click(tree, "Kredit aufnehmen");
        tree.ProcessFrame(1 / 60.0);

        var bank = Assert.Single(Shown<BankApp>(tree.Root));
        // The n0 format adds group separators and no decimals, following the current culture.
        Assert.Contains(Shown<Label>(bank), l => l.Text == $"{GameFactory.StartMoney + 250:n0} CR");
    }

    static void Click(SceneTree tree, string text) =>
        Assert.True(Shown<Button>(tree.Root).First(b => b.Text.Contains(text)).Click());

    static IEnumerable<T> Shown<T>(Node node) => node is CanvasItem { Visible: false } ? [] :
        (node is T t ? [t] : Enumerable.Empty<T>()).Concat(node.GetChildren().SelectMany(Shown<T>));
}
