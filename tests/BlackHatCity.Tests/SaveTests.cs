/*
 * Builds a state that touches many desks: crew, software, rig stock, bank, crafting, licenses,
 * territories, risk run, used market, project, site, rival and board. It then saves, restores and
 * compares the two DTOs as indented JSON. A second test shows that restore refuses a save with an
 * unsupported Version. Dto sorts the node list before serializing, so a different node order alone
 * does not fail the comparison.
 */
using System.Text.Json;
using BlackHatCity.Core;

namespace BlackHatCity.Tests;

public class SaveTests
{
    /// <summary>
    /// Indented output keeps the two JSON strings readable line by line when they differ.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    [Fact]
    public void SaveAndRestoreKeepTheDesksInTheStateDto()
    {
        var engine = new GameEngine(GameFactory.CreateNewGame("Neo"));
        var state = engine.State;
        var me = state.Primary;
        var crew = new Crew { Id = "nachtschicht", Name = "Nachtschicht", OwnerId = me.Id, Treasury = 120 };
        crew.Roles[me.Id] = CrewRole.Owner;
        state.Crews[crew.Id] = crew;
        me.CrewId = crew.Id;
        me.Software.Add("own_relay");
        Unlocks.Migrate(me, state); // Crew und Relay entstehen hier ohne Befehl: ihre Freigaben so, wie das Laden sie ableitet
        // A used part with a long id goes into stock; the market command below offers it by the
        // first eight characters of that id.
        me.Rig!.Stock.Add(new PartItem { Id = "a1b2c3d4e5f60718293a4b5c6d7e8f90", Model = "ram-8", Slot = PartSlot.Ram, Name = "Riegel 8", Value = 8 });
        me.Money += 250;
        // The money change happens without a command, so its bank line is recorded by hand.
        me.Bank.Record("Von", "Hafenkasse", "9001", 250, state.World.Tick);

        // Every desk command must succeed; the command text serves as the failure message.
        foreach (var command in new[] { "build craft scan-fein", "lizenz holen hinweis-scan", "revier open harbor", "risiko start",
                     "markt anbieten a1b2c3d4 100", "projekt start labor-signatur", "projekt pay 100", "site publish hafen Hafenseite", "rival create" })
            Assert.True(engine.Execute(me.Id, command).Success, command);
        engine.Tick(5);
        // The note is added after the ticks and goes into the board, which Dto serializes next to
        // the state.
        state.Board.AddNote(me.Id, "Tor am Hafen offen.", state.World.Tick);

        var restored = new GameEngine(SaveGames.Restore(SaveGames.Serialize(state)));

        var again = restored.State;
        Assert.Equal(me.Id, again.Primary.Id);
        Assert.Equal("active", again.Alpha!.Risiko.View(me.Id).Phase);
        Assert.Equal("nachtschicht", again.Primary.CrewId);
        // Exactly one open listing: the part offered above.
        Assert.Single(again.Market.Listings.Values, listing => listing.Status == UsedListingStatus.Open);
        Assert.Equal(state.Servers.Keys, again.Servers.Keys);
        Assert.Equal("hafen", again.Services.Values.Single().Alias);
        // The full DTO together with the board must match as JSON text.
        Assert.Equal(Dto(state), Dto(again));
    }

    [Fact]
    public void RestoreRefusesAnUnsupportedVersion()
    {
        // The replacement only takes effect if the serialized text contains exactly "Version": 2,
        // with that spacing.
        var json = SaveGames.Serialize(GameFactory.CreateNewGame("Neo")).Replace("\"Version\": 2,", "\"Version\": 9,");

        var error = Assert.Throws<NotSupportedException>(() => SaveGames.Restore(json));
        Assert.Equal("Spielstand-Version 9 wird nicht unterstützt.", error.Message);
    }

    // Die Revier-Knoten kommen in der Reihenfolge des Wissensbuchs: live in Lernreihenfolge, geladen nach
    // Knoten-Id (KnowledgeBook.Export sortiert). Die Knoten selbst sind gleich, also wird nach Id verglichen.
    private static string Dto(GameState state)
    {
        var dto = StateReplication.ToDto(state);
        // Sorts by Id, then by Ip, with ordinal comparison; with builds a copy holding the sorted
        // array.
        dto = dto with { Nodes = dto.Nodes.OrderBy(node => node.Id, StringComparer.Ordinal).ThenBy(node => node.Ip, StringComparer.Ordinal).ToArray() };
        return JsonSerializer.Serialize(new object[] { dto, StateReplication.ToDto(state.Board) }, Indented);
    }
}
