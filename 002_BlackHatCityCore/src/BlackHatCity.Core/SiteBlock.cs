/*
 * Data shapes for a published site: a PublishedService on a host node holds ordered SiteBlocks,
 * each with a kind, text and asset ids, plus the set of publisher ids.
 */
using System;
using System.Collections.Generic;

namespace BlackHatCity.Core;

public sealed class SiteBlock
{
    public required string Id { get; init; }
    public SiteBlockKind Kind { get; set; }
    public string Text { get; set; } = "";
    public List<string> Assets { get; } = new();
}

public sealed class PublishedService
{
    public required string Id { get; init; }
    public required string HostId { get; set; }
    public required string Alias { get; set; }
    public bool Listed { get; set; }
    public string Title { get; set; } = "";
    public string Tagline { get; set; } = "";
    public List<SiteBlock> Blocks { get; } = new();
    /// <summary>
    /// Publisher ids compare ordinally, so ids that differ only in case count as separate entries.
    /// </summary>
    public HashSet<string> Publishers { get; } = new(StringComparer.Ordinal);
}
