/*
 * Records a node's knowledge level, its source and the tick it was learned.
 */
namespace BlackHatCity.Core;

public sealed record KnowledgeEntry(string NodeId, KnowledgeLevel Level, string Source, long Tick);
