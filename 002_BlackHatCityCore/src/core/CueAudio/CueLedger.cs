/*
 * Turns successive game-state, player and collaboration snapshots into one-shot semantic cues.
 * Collect derives a stable string id for every fact that is currently true, and Observe emits only
 * ids it has not heard before, so seeing the same state twice yields nothing. Between calls the
 * ledger keeps the heard ids, the player's last process ids and kinds, and a rejection counter. A
 * process missing from the next view becomes a stop failure. The first call, and any call flagged
 * as a snapshot, only primes this state and returns no cues.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core;

/// <summary>Identity and causal diff for authoritative facts. A cue exists only when a Knowledge stage
/// reaches Located/Verified, when Access becomes true, when Trace newly creates suspicion / location, or when a
/// player's rejected command, stopped process, alpha operation outcome or help signal arrives.</summary>
public sealed class CueLedger
{
    private bool _seeded;
    /// <summary>
    /// Every cue id already emitted or primed. It is cleared only on a snapshot, so each id fires
    /// at most once between snapshots.
    /// </summary>
    private readonly HashSet<string> _heard = new(StringComparer.Ordinal);
    /// <summary>
    /// Process id to process kind from the previous view, used to detect processes that have since
    /// vanished.
    /// </summary>
    private readonly Dictionary<string, string> _procs = new(StringComparer.Ordinal);
    /// <summary>
    /// Counter that makes each rejection id unique, so two rejections with the same detail still
    /// differ.
    /// </summary>
    private int _reject;
    public bool Seeded => _seeded;

    /// <summary>Collects every new fact, preserving causal detail. A reconnect is a snapshot boundary: it primes the
    /// old truth silently. Reduced motion reports the single highest priority (completion/failure before discovery).</summary>
    public IReadOnlyList<SemanticCue> Observe(GameStateDto? state, PlayerViewDto? me, CollaborationDto? board, bool snapshot, bool reduced)
    {
        var observed = Collect(state, me, board);
        // Priming records the current ids and processes without emitting, so facts that were
        // already true at connect stay silent.
        if (snapshot || !_seeded) { _heard.Clear(); foreach (var cue in observed) _heard.Add(cue.Id); Remember(me); _seeded = true; return Array.Empty<SemanticCue>(); }
        var fresh = new List<SemanticCue>();
        // HashSet.Add returns false for a known id, which filters out everything except new facts.
        foreach (var cue in observed) if (_heard.Add(cue.Id)) fresh.Add(cue);
        // This must run before Remember, because Stopped compares the previous processes against
        // the current view.
        fresh.AddRange(Stopped(me, fresh.Any(c => c.Kind == CueKind.Transfer)));
        Remember(me);
        // The lowest rank wins. For example, Access (6) and Failure (1) together yield only
        // Failure. OrderBy is stable, so ties keep collection order.
        return reduced && fresh.Count > 1 ? new[] { fresh.OrderBy(c => Rank(c.Kind)).First() } : fresh;
    }

    /// <summary>A player-issued command failed for an authoritative reason.</summary>
    public SemanticCue Rejection(string detail) =>
        new($"fail|cmd|{++_reject}|{detail}", CueKind.Failure, string.IsNullOrWhiteSpace(detail) ? CueCopy.Caption(CueKind.Failure) : detail);

    private static int Rank(CueKind kind) => kind switch
    {
        CueKind.Completion => 0, CueKind.Failure => 1, CueKind.Locating => 2, CueKind.Help => 3,
        CueKind.Suspicion => 4, CueKind.Transfer => 5, CueKind.Access => 6, _ => 7,
    };

    private List<SemanticCue> Stopped(PlayerViewDto? me, bool transferSecured)
    {
        // A null player counts as having no processes, so every remembered process is treated as
        // stopped.
        var ids = me?.Processes.Select(p => p.Id).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>(StringComparer.Ordinal);
        var result = new List<SemanticCue>();
        foreach (var (id, kind) in _procs)
        {
            if (ids.Contains(id)) continue;
            var cue = "fail|stop|" + id;
            // The id is marked heard even when the cue is suppressed below, so that stop never
            // fires later.
            if (!_heard.Add(cue)) continue;
            // When a transfer cue is new in the same call, a vanished Download, Decrypt or Upload
            // process counts as delivered, not failed.
            var delivered = transferSecured && kind is "Download" or "Decrypt" or "Upload";
            if (!delivered) result.Add(new SemanticCue(cue, CueKind.Failure, "PROZESS GESTOPPT"));
        }
        return result;
    }

    private void Remember(PlayerViewDto? me)
    {
        // The stored process list is replaced, not merged. A null player leaves it empty.
        _procs.Clear(); if (me is null) return;
        foreach (var process in me.Processes) _procs[process.Id] = process.Kind;
    }

    private static List<SemanticCue> Collect(GameStateDto? state, PlayerViewDto? me, CollaborationDto? board)
    {
        var result = new List<SemanticCue>();
        if (state is null || me is null) return result;
        foreach (var node in state.Nodes ?? Array.Empty<NodeDto>())
        {
            if (node.Id.Length == 0) continue;
            var knowledge = Level(node);
            // The level's number is part of the id, so Located and Examined each give their own
            // insight cue for a node.
            if (knowledge is KnowledgeLevel.Located or KnowledgeLevel.Examined)
                result.Add(new($"insight|{node.Id}|{(int)knowledge}", CueKind.Insight, CueCopy.Caption(CueKind.Insight)));
            if (node.Access) result.Add(new("access|" + node.Id, CueKind.Access, CueCopy.Caption(CueKind.Access)));
        }
        var trace = OperationFx.TraceOf(me);
        // Locating takes precedence over suspicion. Its id includes the node, so being located at
        // a different node fires again, while suspicion fires once per player.
        if (trace.Locating && trace.ShowNode && trace.Node is { Length: > 0 } locatedNode)
            result.Add(new("locate|" + me.Id + "|" + locatedNode, CueKind.Locating, CueCopy.Caption(CueKind.Locating)));
        else if (trace.Suspicion || me.Trace >= 1)
            result.Add(new("suspicion|" + me.Id, CueKind.Suspicion, CueCopy.Caption(CueKind.Suspicion)));
        if (me.Jailed) result.Add(new("fail|jailed|" + me.Id, CueKind.Failure, CueCopy.Caption(CueKind.Failure)));
        foreach (var ping in board?.Pings ?? Array.Empty<MapPing>()) if (ping.Kind == PingKind.Help) result.Add(new("help|" + ping.Id, CueKind.Help, CueCopy.Caption(CueKind.Help)));
        var operation = state.Alpha?.Operation;
        var member = operation is null ? null : operation.Members.FirstOrDefault(m => m.Id == me.Id);
        if (operation is not null && member?.Downloaded == true && member.File.Length > 0)
            result.Add(new("xfer|" + operation.Id + "|" + member.File, CueKind.Transfer, CueCopy.Caption(CueKind.Transfer)));
        var alphaResult = state.Alpha?.Result;
        if (alphaResult is not null)
        {
            // The tick is part of the id, so each result fires once. Outcomes other than success,
            // fail or abort produce no cue.
            if (alphaResult.Outcome == "success") result.Add(new($"done|{alphaResult.OperationId}|{alphaResult.Tick}", CueKind.Completion, CueCopy.Caption(CueKind.Completion)));
            else if (alphaResult.Outcome is "fail" or "abort") result.Add(new($"fail|result|{alphaResult.OperationId}|{alphaResult.Tick}|{alphaResult.Outcome}", CueKind.Failure, CueCopy.Caption(CueKind.Failure)));
        }
        return result;
    }

    private static KnowledgeLevel Level(NodeDto node)
    {
        // An explicit Knowledge string wins if it parses to a defined value. Otherwise the level
        // is derived from the flags: access, then discovered, then a known IP, else Hint.
        if (Enum.TryParse<KnowledgeLevel>(node.Knowledge, out var parsed) && Enum.IsDefined(parsed)) return parsed;
        return node.Access ? KnowledgeLevel.Accessible : node.Discovered ? KnowledgeLevel.Examined : node.Ip.Length > 0 ? KnowledgeLevel.Located : KnowledgeLevel.Hint;
    }
}
