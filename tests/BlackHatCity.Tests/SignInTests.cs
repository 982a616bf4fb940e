/*
 * Drives the real menu through a scene tree against an auth server started in this process on a
 * free loopback port. Registering signs the player in to a game whose crew screen offers an
 * enabled invitation button. A second login on a new tree with a wrong password shows an error and
 * no crew screen. Environment variables point the client at the server and at a temp user
 * directory, and the finally block stops the server and clears the auth URL whatever the outcome.
 */
using System.Net;
using System.Net.Sockets;
using BlackHatCity.Client;
using BlackHatCity.WebServices;
using Godot;

namespace BlackHatCity.Tests;

/// <summary>Sign-in through the menu against the stand-in (stubs/WebServices), started in this process on a free port.</summary>
public class SignInTests
{
    [Fact]
    public void RegisterSignsInToACoopGameAndAWrongPasswordIsRefused()
    {
        var port = FreePort();
        var server = WebServicesStandIn.Start(port, null);
        try
        {
            Environment.SetEnvironmentVariable("HACKERCITY_AUTH_URL", $"http://127.0.0.1:{port}/auth");
            Environment.SetEnvironmentVariable("GODOT_USER_DIR", Directory.CreateTempSubdirectory().FullName);

            var tree = SignIn("neo@example.org", "geheim", "Registrieren");
            Click(tree, "Crew");
            Frame(tree);
            var crew = Assert.Single(Shown<CrewApp>(tree.Root));
            Assert.Contains(Shown<Button>(crew), b => b.Text == "Einladung annehmen" && !b.Disabled); // only with CoopEnabled

            // A new tree with a new Main makes the refused login start from the menu and not from
            // the first session's screens.
            tree = SignIn("neo@example.org", "falsch", "Einloggen");
            Assert.Contains(Shown<Label>(tree.Root), l => l.Text == "Name oder Passwort falsch.");
            Assert.Empty(Shown<CrewApp>(tree.Root));
        }
        finally
        {
            server.Stop();
            Environment.SetEnvironmentVariable("HACKERCITY_AUTH_URL", null);
        }
    }

    static SceneTree SignIn(string name, string password, string button)
    {
        var tree = new SceneTree();
        tree.Root.AddChild(new Main());
        Frame(tree);
        Click(tree, "ONLINE SPIELEN");
        Shown<LineEdit>(tree.Root).First(e => e.PlaceholderText == "Name").Text = name;
        Shown<LineEdit>(tree.Root).First(e => e.PlaceholderText == "Passwort").Text = password;
        Click(tree, button);
        for (var i = 0; i < 3; i++) Frame(tree); // register, then login: one answer a frame
        return tree;
    }

    static void Frame(SceneTree tree)
    {
        // Waiting on pending requests before each frame lets the frame see the server's reply, and
        // the assertion turns a timeout into a test failure instead of a hang.
        Assert.True(tree.WaitForRequests(10), "the stand-in did not answer within 10 s");
        tree.ProcessFrame(1 / 60.0);
    }

    static int FreePort()
    {
        // Binding port 0 makes the operating system pick a free port, and the probe is stopped at
        // once so that the server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static void Click(SceneTree tree, string text) =>
        Assert.True(Shown<Button>(tree.Root).First(b => b.Text.Contains(text)).Click());

    /// <summary>
    /// Depth-first, with each node before its children, yields every node of type T and skips any
    /// invisible CanvasItem together with its whole subtree, so tests find only what is on screen.
    /// </summary>
    static IEnumerable<T> Shown<T>(Node node) => node is CanvasItem { Visible: false } ? [] :
        (node is T t ? [t] : Enumerable.Empty<T>()).Concat(node.GetChildren().SelectMany(Shown<T>));
}
