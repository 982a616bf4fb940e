/*
 * Runs a player's Lua blueprint only after it passes the size, CPU and loop checks, and exposes
 * just a `command` callback that forwards one string to the game engine under that player's id.
 * Each call counts against the budget and adds its output lines to a shared list. A successful run
 * returns those lines and the call count; Lua syntax or runtime errors are caught and returned as
 * a failed result with the count reached.
 */
using MoonSharp.Interpreter;

namespace BlackHatCity.Core;

/// <summary>
/// Sandbox für Blueprints: keine freie C#-Ausführung, sondern Lua mit den
/// Modulen der weichen MoonSharp-Sandbox und der Funktion <c>command(...)</c>.
/// Schleifen sowie Betriebssystem- und Dateizugriffe sind nicht verfügbar,
/// und die Zahl der command-Aufrufe ist durch ein Budget begrenzt.
/// </summary>
public sealed class BlueprintSandbox
{
    public BlueprintRunResult Run(Blueprint blueprint, GameEngine engine, Player player, int instructionBudget)
    {
        // The limit counts characters of the source string, not bytes.
        if (blueprint.Source.Length > 8192) return new(false, ["Blueprint zu groß."], 0);
        if (blueprint.RequiredCpu > player.Laptop.Cpu) return new(false, ["CPU-Anforderung nicht erfüllt."], 0);
        // The check is a case-insensitive substring match, so a source that only mentions "while"
        // in a comment or string is rejected as well.
        if (ContainsLoop(blueprint.Source))
            return new(false, ["Schleifen sind in der sicheren Blueprint-Sandbox nicht erlaubt."], 0);

        var lines = new List<string>();
        var used = 0;
        var script = new Script(CoreModules.Preset_SoftSandbox);
        script.Globals["command"] = DynValue.NewCallback((_, arguments) =>
        {
            // The counter rises before the check, so with a budget of 3 the fourth call throws and
            // the failed result reports 4 used.
            if (++used > instructionBudget) throw new ScriptRuntimeException("Instruktionsbudget erschöpft.");
            if (arguments.Count != 1 || arguments[0].Type != DataType.String)
                throw new ScriptRuntimeException("command erwartet genau einen Text.");
            // Each command takes effect in the engine immediately, so earlier calls stay applied
            // if the script aborts later, while the collected lines are left out of the failed
            // result.
            var result = engine.Execute(player.Id, arguments[0].String);
            lines.AddRange(result.Lines);
            return DynValue.NewBoolean(result.Success);
        });

        try
        {
            script.DoString(blueprint.Source);
            return new(true, lines, used);
        }
        catch (SyntaxErrorException e)
        {
            return new(false, ["Lua-Syntaxfehler: " + e.DecoratedMessage], used);
        }
        catch (ScriptRuntimeException e)
        {
            return new(false, ["Blueprint abgebrochen: " + e.DecoratedMessage], used);
        }
    }

    private static bool ContainsLoop(string source) => new[] { "while", "repeat", "for " }
        .Any(keyword => source.Contains(keyword, StringComparison.OrdinalIgnoreCase));
}
