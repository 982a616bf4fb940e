/*
 * Immutable display records for license facets, two-sided swaps and collectibles, compared by
 * value as C# records are.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Each of the four facet texts has a matching color string, given in the same order after them.
/// </summary>
public sealed record LicenseFacets(string Ownership,string Right,string CrewUse,string Transfer,string OwnershipColor,string RightColor,string CrewColor,string TransferColor);
public sealed record SwapSideFace(string Alias,string Kind,string Label,ConsentMark Consent,string ConsentLabel);
public sealed record SwapFace(string Id,int Version,SwapSideFace Left,SwapSideFace Right,string Note,bool Stale);

public sealed record CollectibleFace(string Id,CollectibleKind Kind,string KindLabel,string Name,string Origin,string Benefit,string Downside,string Place);
