using System.Collections.Generic;

namespace BlackHatCity.Core;

// Public view of a site.

public sealed record PublicSiteDto(
    string Alias,
    string Title,
    string Tagline,
    string Profile,
    string OwnerLabel,
    string Access,
    bool Listed,
    IReadOnlyList<SiteBlockDto> Blocks,
    string? HostId = null,
    IReadOnlyList<string>? Publishers = null);
