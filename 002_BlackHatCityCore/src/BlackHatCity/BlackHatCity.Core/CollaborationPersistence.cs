/*
 * Saves and restores the shared board's notes and pings as versioned JSON. Serialize copies both
 * collections into arrays, and Apply checks the version and that both lists are present before
 * handing them to the board's import.
 */
using System.Linq;
using System.Text.Json;

namespace BlackHatCity.Core;

/// <summary>Versionierter Kollaborationsschnappschuss.</summary>
public sealed record BoardSave(
    int Version,
    IReadOnlyList<SharedNote> Notes,
    IReadOnlyList<MapPing> Pings);

public static class CollaborationPersistence
{
    public const string MetaKey = "board";
    public const int CurrentVersion = 1;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(GameState state) => JsonSerializer.Serialize(new BoardSave(
        CurrentVersion, state.Board.Notes.ToArray(), state.Board.Pings.ToArray()), Json);

    public static void Apply(GameState state, string json)
    {
        var save = JsonSerializer.Deserialize<BoardSave>(json, Json);
        // Any failed check throws before Import, so the board stays untouched.
        if (save is null || save.Notes == null || save.Pings == null
            || save.Version is < 1 or > CurrentVersion)
            throw new InvalidOperationException("Nicht unterstützte Board-Version.");
        state.Board.Import(save.Notes, save.Pings);
    }
}
