/*
 * Immutable, value-equal records holding map data: positioned nodes, links between two string
 * endpoints, and a three-part text briefing.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Parameters from Layer onward have defaults, so callers may omit them.
/// </summary>
public sealed record MapNode(
    string Id,
    string Ip,
    string Name,
    string Kind,
    MapRole Role,
    int Column,
    int Row,
    KnowledgeLevel Level,
    bool Access,
    bool Shared,
    string Source,
    int Security,
    bool OnRoute,
    bool Connected,
    bool Tracer,
    string Layer = "",
    string Company = "",
    long LearnedAt = 0,
    string Region = "",
    float WorldX = 0f,
    float WorldY = 0f,
    bool HasIds = false,
    MapGlyph Glyph = MapGlyph.Server,
    string ScopeLabel = "");

public sealed record MapLink(string From, string To, string Kind);

public sealed record MapBriefing(string Objective, string Path, string Risk);
