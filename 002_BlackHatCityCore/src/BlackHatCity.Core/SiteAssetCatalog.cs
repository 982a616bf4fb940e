/*
 * A fixed list of site asset ids with display names; lookups ignore case, and an id counts as
 * allowed only when it has a non-empty name.
 */
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core;

public static class SiteAssetCatalog
{
    public static readonly IReadOnlyList<(string Id, string Name)> Items = new[]
    {
        ("scan-fein", "Fein-Scanner"),
        ("scan-rausch", "Rausch-Scanner"),
        ("own_relay", "Eigenes Relay"),
    };

    public static string? NameOf(string id) =>
        Items.FirstOrDefault(item => item.Id.Equals(id, System.StringComparison.OrdinalIgnoreCase)).Name is { Length: > 0 } name
            ? name : null;

    public static bool IsAllowed(string id) => NameOf(id) != null;
}
