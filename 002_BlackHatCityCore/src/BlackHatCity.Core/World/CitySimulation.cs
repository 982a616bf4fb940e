/*
 * Moves a player along a direct route and reports the trip as a PhysicalEvent carrying an
 * encounter count and the route's travel ticks.
 */
namespace BlackHatCity.Core;

public sealed class CitySimulation(World world)
{
    private readonly World _world = world;

    public PhysicalEvent Travel(Player player, string destination)
    {
        // Only a direct route from the current location counts, matched ignoring case; failures
        // return zero encounters and do not move the player.
        var route = _world.Routes.FirstOrDefault(candidate => candidate.From.Equals(player.LocationId, StringComparison.OrdinalIgnoreCase) && candidate.To.Equals(destination, StringComparison.OrdinalIgnoreCase));
        if (route is null) return new PhysicalEvent("route_missing", $"Kein direkter Weg von {player.LocationId} nach {destination}.", 0, 0);
        if (!_world.Locations.ContainsKey(route.To)) return new PhysicalEvent("route_missing", "Unbekanntes Ziel.", 0, 0);
        player.LocationId = route.To;
        var security = _world.Districts[_world.Locations[route.To].DistrictId].Security;
        // Example: Medium risk gives 1, Fog makes it 0, police level 2 adds 1, and hour 3 in a
        // district above security 2 adds 1, for 2.
        var encounter = route.Risk switch { PhysicalRisk.None => 0, PhysicalRisk.Low => 0, PhysicalRisk.Medium => 1, _ => 2 };
        if (_world.Weather == Weather.Fog) encounter = Math.Max(0, encounter - 1);
        if (_world.PoliceLevel >= 2) encounter++;
        if (_world.Hour is >= 0 and <= 5 && security > 2) encounter++;
        return new PhysicalEvent("travel", $"Unterwegs nach {_world.Locations[route.To].Name}. {route.Risk}-Risiko, Bezirkssicherheit {security}.", encounter, route.TravelTicks);
    }
}
