/*
 * Builds a new session from the standard campaign: world data is copied in, the public directory
 * and Alpha desks are attached, then the first player gets start money, an own PC and the job
 * offers. Alpha must be set before Workshop.Ensure, which goes through state.Alpha.
 */
namespace BlackHatCity.Core;

/// <summary>Baut ein neues Spiel: Stadt und Netz aus dem Kampagnen-Content, die Firmen, die Desks und den ersten Spieler.</summary>
public static class GameFactory
{
    public const int StartMoney = 500;

    public static GameState CreateNewGame(string alias, string? playerId = null)
    {
        var state = new GameState(CampaignContent.Standard);
        var world = state.World;
        foreach (var district in state.Content.Districts) world.Districts[district.Id] = district;
        foreach (var location in state.Content.Locations)
            world.Locations[location.Id] = new Location(location.Id, location.Name, location.District, location.AccessModes ?? [], []);
        world.Routes.AddRange(state.Content.Routes);
        world.Buildings.AddRange(CityMap.Buildings());
        PublicDirectory.Install(world);
        state.Alpha = new OnlineAlpha(state);

        // Without playerId the id comes from the alias, e.g. " Neo Zero " gives "player-neo-zero".
        var player = state.AddPlayer(playerId ?? PlayerIdOf(alias), alias);
        player.Money = StartMoney;
        state.Alpha.Workshop.Ensure(player);
        var pc = PublicDirectory.CreateOwnPc(player);
        world.Nodes[pc.Ip] = pc;

        state.Jobs.Generate(world);
        state.Jobs.RefillBounties(world.Tick);
        player.Jobs.OfferStandard(state.Jobs);
        return state;
    }

    /// <summary>Stabile Spieler-Id aus dem Alias.</summary>
    public static string PlayerIdOf(string alias) => "player-" + alias.Trim().ToLowerInvariant().Replace(' ', '-');
}
