/*
 * Checks that the engine routes text commands to its desks (crafting, risk runs, territories,
 * rival, licenses) and reports unknown verbs. Also checks that Tick advances tick and hour and
 * ends a desk's running phase.
 */
using BlackHatCity.Core;

namespace BlackHatCity.Tests;

public class EngineTests
{
    [Fact]
    public void NewGameRoutesCommandsToTheDesksAndRefusesUnknownVerbs()
    {
        var engine = new GameEngine(GameFactory.CreateNewGame("Neo"));
        var state = engine.State;
        var me = state.Primary;

        // Crafting scan-fein costs 300 credits.
        Assert.True(engine.Execute(me.Id, "build craft scan-fein").Success);
        Assert.Contains("scan-fein", me.CraftedModules);
        Assert.Equal(GameFactory.StartMoney - 300, me.Money);
        Assert.True(engine.Execute(me.Id, "risiko start").Success);
        Assert.Equal("active", state.Alpha!.Risiko.View(me.Id).Phase);
        Assert.True(engine.Execute(me.Id, "revier open harbor").Success);
        Assert.Equal("Open", state.Alpha.Reviere.View(me.Id).Territories.Single(t => t.Id == "harbor").Phase);
        Assert.True(engine.Execute(me.Id, "rival create").Success);
        Assert.NotNull(state.Alpha.Rival.View(me.Id));
        Assert.True(engine.Execute(me.Id, "lizenz holen hinweis-scan").Success);
        Assert.NotEmpty(LicenseDesk.Project(state, me.Id).Held);

        // An unknown verb fails with a single line naming it.
        var unknown = engine.Execute(me.Id, "tanzen");
        Assert.False(unknown.Success);
        Assert.Equal("Unbekannter Befehl: tanzen.", unknown.Lines.Single());
    }

    [Fact]
    public void TickMovesTheClockAndEndsADeskDeadline()
    {
        var engine = new GameEngine(GameFactory.CreateNewGame("Neo"));
        var me = engine.State.Primary;
        engine.Execute(me.Id, "risiko start");
        var hour = engine.State.World.Hour;

        // Ten hours of ticks. The tick count equals the total because the game starts at tick 0,
        // and the hour wraps modulo 24.
        engine.Tick(GameEngine.TicksPerHour * 10);

        Assert.Equal(GameEngine.TicksPerHour * 10, engine.State.World.Tick);
        Assert.Equal((hour + 10) % 24, engine.State.World.Hour);
        // Ten hours runs past the risk run's deadline, so it is no longer active.
        Assert.NotEqual("active", engine.State.Alpha!.Risiko.View(me.Id).Phase);
    }
}
