/*
 * Checks the mod loader against mod folders written into a temporary user directory, and the
 * blueprint sandbox's instruction budget. A mod whose minimumGameVersion is above the game's
 * version is listed as incompatible and is not loaded from a profile. A blueprint script calls
 * command() and fails once its budget is used up.
 */
using BlackHatCity.Client;
using BlackHatCity.Core;

namespace BlackHatCity.Tests;

/// <summary>GODOT_USER_DIR gilt für den ganzen Prozess: diese Tests laufen allein, nach den parallelen.</summary>
[CollectionDefinition(nameof(ModAndBlueprintTests), DisableParallelization = true)]
[Collection(nameof(ModAndBlueprintTests))]
public class ModAndBlueprintTests
{
    [Fact]
    public void LoaderScansModsSavesAProfileAndRefusesATooNewMod()
    {
        // Each run gets a fresh temporary directory, so no mods from earlier runs show up.
        var user = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", user);
        WriteMod(user, "neon", """{ "id": "neon", "name": "Neon", "version": "1.2", "minimumGameVersion": "1.0.0", "type": "Content", "contentFiles": ["neon.pck"] }""");
        // The content file named in the manifest is created empty beside it.
        File.WriteAllBytes(Path.Combine(user, "mods", "neon", "neon.pck"), []);
        // zukunft needs game version 2.0.0 and lists no content files.
        WriteMod(user, "zukunft", """{ "id": "zukunft", "name": "Zukunft", "version": "1.0", "minimumGameVersion": "2.0.0", "type": "Tool" }""");
        var loader = new GodotModLoader();

        var found = loader.ScanAvailable().ToDictionary(entry => entry.Manifest.Id);
        Assert.True(found["neon"].Compatible);
        Assert.Equal(ModType.Content, found["neon"].Manifest.Type);
        Assert.False(found["zukunft"].Compatible);

        // The profile is saved with both mods and read back from the profiles file; the
        // incompatible mod is refused with the required version in its message.
        loader.SaveProfile("abend", ["neon", "zukunft"]);
        var results = loader.LoadProfile(loader.LoadProfilesFile(), "abend").ToDictionary(result => result.Id);
        Assert.True(results["neon"].Loaded);
        Assert.False(results["zukunft"].Loaded);
        Assert.Equal("Braucht Spielversion 2.0.0.", results["zukunft"].Message);
    }

    [Fact]
    public void BlueprintSendsCommandsWithinItsBudgetAndStopsBeyondIt()
    {
        var state = GameFactory.CreateNewGame("Neo");
        var engine = new GameEngine(state);
        var sandbox = new BlueprintSandbox();

        // Budget 2; the single command call uses 1, and the script raises an error if the command
        // fails.
        var run = sandbox.Run(new Blueprint("bau", """if not command("build craft scan-fein") then error("nein") end"""), engine, state.Primary, 2);
        Assert.True(run.Success, string.Join("\n", run.Lines));
        Assert.Equal(1, run.Used);
        Assert.Contains("scan-fein", state.Primary.CraftedModules);
        Assert.Equal(GameFactory.StartMoney - 300, state.Primary.Money);

        // Three calls against a budget of 2: the run fails and reports exactly one line, about the
        // exhausted budget.
        var greedy = sandbox.Run(new Blueprint("gierig", """command("sammlung") command("sammlung") command("sammlung")"""), engine, state.Primary, 2);
        Assert.False(greedy.Success);
        Assert.Contains("Instruktionsbudget erschöpft.", Assert.Single(greedy.Lines));
    }

    /// <summary>
    /// Writes the manifest to mods/&lt;id&gt;/manifest.json under the user directory.
    /// </summary>
    static void WriteMod(string user, string id, string manifest)
    {
        Directory.CreateDirectory(Path.Combine(user, "mods", id));
        File.WriteAllText(Path.Combine(user, "mods", id, "manifest.json"), manifest);
    }
}
