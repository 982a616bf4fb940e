namespace BlackHatCity.Core;

/// <summary>One shipped module offered at the shop (O21-OUT.md §2): the design document beside it, never
/// a player number. An NPC never sees this shape.</summary>
/// <param name="Name">German name.</param>
/// <param name="Version">Design document version the price was read at (slice 1 insurance).</param>
/// <param name="Rights">The unprivileged rights under the part (D03), as the shop panel words them.</param>
/// <param name="Reach">Scan reach this module grants (neighbourhood nodes radiated); reads scanReach.</param>
/// <param name="Quiet">Scanning with it equipped leaves no trace (Fein-Scanner).</param>
public sealed record ModuleDto(string Id, string Name, string Benefit, int Version, string Rights,
    bool Owned, bool Equipped, int Reach, bool Quiet, string Family = "scanner");
