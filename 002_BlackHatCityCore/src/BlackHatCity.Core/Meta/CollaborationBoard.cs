/*
 * Holds a shared board of notes, timed map pings and live player positions, each in an
 * ordinal-keyed dictionary. Notes and pings get fresh GUID ids when added, while positions are
 * keyed by player id, so each player has one entry. Import replaces notes and pings but leaves
 * positions alone. Expire, called with the current tick, drops pings whose lifetime has run out.
 */
namespace BlackHatCity.Core;

/// <summary>Gemeinsame Karte, Notizen und Live-Positionen.</summary>
public sealed class CollaborationBoard
{
    private readonly Dictionary<string, SharedNote> _notes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, MapPing> _pings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PlayerPosition> _positions = new(StringComparer.Ordinal);

    /// <summary>
    /// Each read builds a new array sorted by creation tick.
    /// </summary>
    public IReadOnlyCollection<SharedNote> Notes => _notes.Values.OrderBy(note => note.CreatedAtTick).ToArray();
    public IReadOnlyCollection<MapPing> Pings => _pings.Values.OrderBy(ping => ping.CreatedAtTick).ToArray();
    public IReadOnlyCollection<PlayerPosition> Positions => _positions.Values.ToArray();

    public SharedNote AddNote(string authorId, string text, long tick)
    {
        // The 500-character limit is checked on the untrimmed text.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 500) throw new ArgumentException("Notiz muss 1 bis 500 Zeichen enthalten.", nameof(text));
        var note = new SharedNote(Guid.NewGuid().ToString("N"), authorId, text.Trim(), tick);
        _notes[note.Id] = note;
        return note;
    }

    public MapPing AddPing(string authorId, PingKind kind, string targetId, long tick, int ttlTicks = 24)
    {
        if (string.IsNullOrWhiteSpace(targetId)) throw new ArgumentException("Ping benötigt ein Ziel.", nameof(targetId));
        // The lifetime is kept within 1 to 240 ticks, so 0 becomes 1 and 1000 becomes 240.
        var ping = new MapPing(Guid.NewGuid().ToString("N"), authorId, kind, targetId, tick, Math.Clamp(ttlTicks, 1, 240));
        _pings[ping.Id] = ping;
        return ping;
    }

    public void UpdatePosition(string playerId, string locationId, float progress, long tick) =>
        _positions[playerId] = new PlayerPosition(playerId, locationId, Math.Clamp(progress, 0f, 1f), tick);

    public void RemovePosition(string playerId) => _positions.Remove(playerId);

    /// <summary>Übernimmt gespeicherte Notizen und Pings (ersetzt den bisherigen Stand).</summary>
    public void Import(IEnumerable<SharedNote> notes, IEnumerable<MapPing> pings)
    {
        _notes.Clear(); _pings.Clear();
        // If two items share an id, the later one wins.
        foreach (var note in notes) _notes[note.Id] = note;
        foreach (var ping in pings) _pings[ping.Id] = ping;
    }

    public void Expire(long tick)
    {
        // The ids are copied to an array before removal because changing the dictionary while
        // enumerating it would throw. A ping created at tick 10 with lifetime 24 is removed once
        // tick reaches 34.
        foreach (var id in _pings.Values.Where(ping => ping.CreatedAtTick + ping.TtlTicks <= tick).Select(ping => ping.Id).ToArray())
            _pings.Remove(id);
    }
}
