namespace BlackHatCity.Core;

/// <summary>The projected map: nodes, visible links, briefing lines and explored regions.</summary>
public sealed record MapProjection(
    IReadOnlyList<MapNode> Nodes,
    IReadOnlyList<MapLink> Links,
    MapBriefing Briefing,
    IReadOnlyList<MapRegion>? Regions = null);
