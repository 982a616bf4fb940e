/*
 * Remembers process ids, the last connection and the route length across successive player
 * snapshots, and compares each new snapshot with the previous one to report one visible
 * interruption. Some interruptions stay active over later calls until their condition clears.
 * ShouldAnimate depends on the live set refreshed by the latest Observe.
 */
namespace BlackHatCity.Core;

/// <summary>PRES-02: lebt nur in der Präsentationsschicht. Aus Spieler-Snapshots
/// erkennt er Transfer-Start, -Abschluss und die vier FX-04-Störungen.</summary>
public sealed class StageMemory
{
    /// <summary>
    /// Holds every process id ever observed and is never cleared.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds ids that reached 100 % at least once, so they never animate again.
    /// </summary>
    private readonly HashSet<string> _completed = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the ids active in the previous snapshot.
    /// </summary>
    private readonly HashSet<string> _live = new(StringComparer.Ordinal);
    private string? _connected;
    private StageInterrupt _last = StageInterrupt.None;
    private int _routeCount;

    public IReadOnlyCollection<string> SeenIds => _seen;
    public IReadOnlyCollection<string> CompletedIds => _completed;

    /// <summary>Ein Spieler-Snapshot gegen die Gemerkten — liefert den sichtbaren Bruch,
    /// nicht die Ursache raten (FX-04).</summary>
    public StageInterrupt Observe(PlayerViewDto me, NodeDto? target, GameStateDto? state)
    {
        var active = me.Processes.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var process in me.Processes)
        {
            _seen.Add(process.Id);
            if (process.Progress >= 100) _completed.Add(process.Id);
        }
        // A process is stopped when it was live, is now gone and never completed.
        var stopped = _live.Where(id => !active.Contains(id) && !_completed.Contains(id)).ToArray();

        StageInterrupt current;
        var isolated = OperationFx.IsIsolated(state, target);
        var hasTransfer = me.Processes.Any(p => p.Kind is "Download" or "Upload" or "Decrypt");
        // Isolation wins, and a connection with a transfer clears all. Link loss comes next and
        // stays while disconnected, then a route loss, then a stopped process, which stays until a
        // transfer reappears. Because link loss is checked first, dropping both the connection and
        // the route shows LinkLost.
        if (isolated) current = StageInterrupt.Isolated;
        else if (!string.IsNullOrEmpty(me.ConnectedTo)
                 && hasTransfer) current = StageInterrupt.None;
        else if (_connected is { Length: > 0 } && me.ConnectedTo is null
                 || _last == StageInterrupt.LinkLost && me.ConnectedTo is null) current = StageInterrupt.LinkLost;
        else if (_routeCount > 0 && me.Route.Count == 0 && me.ConnectedTo is null
                 || _last == StageInterrupt.RouteBroken && me.Route.Count == 0
                 && me.ConnectedTo is null) current = StageInterrupt.RouteBroken;
        else if (stopped.Length > 0 || _last == StageInterrupt.ProcessStopped && !hasTransfer) current = StageInterrupt.ProcessStopped;
        else current = StageInterrupt.None;

        // The state is stored only after deciding, so the next call compares against this
        // snapshot.
        _live.Clear();
        foreach (var id in active) _live.Add(id);
        _connected = me.ConnectedTo;
        _routeCount = me.Route.Count;
        _last = current;
        return current;
    }

    /// <summary>Process-Fortsetzung ist kein zweites Ereignis: ein abgeschlossener
    /// Process-Id animiert nicht erneut.</summary>
    public bool ShouldAnimate(string processId) => _live.Contains(processId) && !_completed.Contains(processId);
    public StageInterrupt Last => _last;
}
