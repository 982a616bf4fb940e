using System.Linq;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>Resolves "me" from a snapshot. The session assigns the local player id once known;
/// until then the first player stands in (debug/fixture sessions).</summary>
public static class PlayerLocator
{
    public static string? LocalPlayerId { get; set; }

    public static PlayerViewDto? Me(GameStateDto? state)
    {
        if (state is null || state.Players.Count == 0)
        {
            return null;
        }
        if (LocalPlayerId is { } id)
        {
            var found = state.Players.FirstOrDefault(p => p.Id == id);
            if (found is not null)
            {
                return found;
            }
        }
        return state.Players.FirstOrDefault();
    }
}
