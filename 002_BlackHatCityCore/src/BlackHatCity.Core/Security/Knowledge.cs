namespace BlackHatCity.Core;

/// <summary>What one holder knows about a node. Knowledge is per-player and never shared by default.</summary>
public sealed record KnowledgeEntry(string NodeId, KnowledgeLevel Level, string Source, long Tick);

/// <summary>
/// Per-holder knowledge store: map presence vs exposure vs owned data are independent levels.
/// Most entries are keyed by a player id. A few reads/tools may instead use <see cref="OperationHolder"/>:
/// cooperative participant-group memory, deliberately keyed by one id so it is still never a global cache.
/// </summary>
public sealed class KnowledgeBook
{
    public const string OperationHolder = "*";
    readonly Dictionary<string, Dictionary<string, KnowledgeEntry>> _entries =
        new(StringComparer.Ordinal);

    /// <summary>Records knowledge, keeping the strongest level per (holder, node); true if higher was learned.</summary>
    public bool Learn(string holder, string nodeId, KnowledgeLevel level, string source, long tick)
    {
        if (!_entries.TryGetValue(holder, out var nodes)) _entries[holder] = nodes = new(StringComparer.Ordinal);
        if (nodes.TryGetValue(nodeId, out var current) && current.Level >= level) return false;
        nodes[nodeId] = new KnowledgeEntry(nodeId, level, source, tick);
        return true;
    }

    public KnowledgeEntry? Own(string holder, string nodeId) =>
        _entries.TryGetValue(holder, out var nodes) && nodes.TryGetValue(nodeId, out var e) ? e : null;

    /// <summary>
    /// Best of the holder's own personal memory and the operation's cooperative memory.
    /// The returned scope says which one won, so UI/provenance can show what kind of knowledge it is.
    /// </summary>
    public (KnowledgeEntry Entry, KnowledgeScope Scope)? Best(string playerId, string nodeId)
    {
        var own = Own(playerId, nodeId);
        var shared = Own(OperationHolder, nodeId);
        if (own is null && shared is null) return null;
        return shared is null || (own is not null && own.Level >= shared.Level)
            ? (own!, KnowledgeScope.Participant)
            : (shared, KnowledgeScope.Operation);
    }

    /// <summary>
    /// Player effects use this stronger resolution, not raw "own only" or "operation only";
    /// this covers cooperative group memory.
    /// </summary>
    public KnowledgeLevel Level(string playerId, string nodeId) => Best(playerId, nodeId)?.Entry.Level ?? KnowledgeLevel.None;
    public bool Knows(string playerId, string nodeId, KnowledgeLevel atLeast) => Level(playerId, nodeId) >= atLeast;

    /// <summary>Everything this holder knows, the best entry per node (inspect/observe renders from this).</summary>
    public IEnumerable<(KnowledgeEntry Entry, KnowledgeScope Scope)> For(string playerId)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (_entries.TryGetValue(playerId, out var own)) ids.UnionWith(own.Keys);
        if (_entries.TryGetValue(OperationHolder, out var shared)) ids.UnionWith(shared.Keys);
        foreach (var nodeId in ids) if (Best(playerId, nodeId) is { } resolved) yield return resolved;
    }

    public void Forget(string holder) => _entries.Remove(holder);

    public IReadOnlyDictionary<string, IReadOnlyList<KnowledgeEntry>> Export() =>
        _entries.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<KnowledgeEntry>)pair.Value.Values.OrderBy(e => e.NodeId, StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);

    public void Import(IReadOnlyDictionary<string, IReadOnlyList<KnowledgeEntry>> saved)
    {
        foreach (var (playerId, entries) in saved ?? new Dictionary<string, IReadOnlyList<KnowledgeEntry>>())
            foreach (var entry in entries) Learn(playerId, entry.NodeId, entry.Level, entry.Source, entry.Tick);
    }
}
