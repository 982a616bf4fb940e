using System.Linq;

namespace BlackHatCity.Core;

/// <summary>
/// The Internet Revier: contested public-infrastructure territory. Each grid is reached through
/// a public world gate and holds internal logistics/grid hosts plus deliberately exposed
/// endpoints; private worlds stay closed.
/// </summary>
public static class RevierCatalog
{
    public const string Layer    = "Revier";
    public const string Prefix   = "revier:";      // internal host nodes: revier:<grid>:<role>
    public const string WorldPrefix = "world:revier:";

    public const string Harbor   = "harbor";
    public const string Gridlane = "gridlane";

    public static readonly Def[] All =
    {
        new("harbor", "Hafen-Revier",
            "Öffentlicher Logistik-Knoten. Nur ausdrücklich exponierte Endpunkte sind angreifbar — nicht die Privatwelt.",
            "198.51.100.80", "10.40.1.10", "10.40.1.20"),
        new("gridlane", "Leitungsrevier",
            "Öffentlicher Rechen-Knoten. Teilnahme und Angriffsfenster sind sichtbar; private Rigs bleiben geschlossen.",
            "203.0.113.80", "10.40.2.10", "10.40.2.20"),
    };

    public static Def Find(string id)
    {
        id = (id ?? "").Trim().ToLowerInvariant();
        return All.FirstOrDefault(d => d.Id == id || d.Name.Equals(id, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Public world gate node id.</summary>
    public static string GateId(string slug) => WorldPrefix + slug + ":gate";

    /// <summary>Internal grid host node id.</summary>
    public static string HostId(string slug, string role) => Prefix + slug + ":" + role;

    /// <summary>An exposed public endpoint (a grid node deliberately published as an asset).</summary>
    public static string ExposedId(string slug, string assetId) => Prefix + slug + ":exposed:" + assetId;

    /// <summary>Scope namespace for one grid.</summary>
    public static string Scope(string slug) => Prefix + slug;

    public static bool IsGate(string nodeId)
        => nodeId.StartsWith(WorldPrefix, System.StringComparison.Ordinal) && nodeId.EndsWith(":gate", System.StringComparison.Ordinal);
    public static bool IsHost(string nodeId)
        => nodeId.StartsWith(Prefix, System.StringComparison.Ordinal)
        && (nodeId.EndsWith(":logistics", System.StringComparison.Ordinal) || nodeId.EndsWith(":grid", System.StringComparison.Ordinal));
    public static bool IsExposed(string nodeId)
        => nodeId.Contains(":exposed:", System.StringComparison.Ordinal);
    public static bool IsInternal(string nodeId)
        => nodeId.StartsWith(Prefix, System.StringComparison.Ordinal);

    /// <summary>Grid slug from any Revier node id (gate/host/exposed).</summary>
    public static string SlugOf(string nodeId)
    {
        if (nodeId.StartsWith(WorldPrefix, System.StringComparison.Ordinal))
            return nodeId.Substring(WorldPrefix.Length).Split(':')[0];
        if (nodeId.StartsWith(Prefix, System.StringComparison.Ordinal))
            return nodeId.Substring(Prefix.Length).Split(':')[0];
        return null;
    }

    public static string HostRole(string nodeId)
        => nodeId.EndsWith(":grid", System.StringComparison.Ordinal) ? "grid"
         : nodeId.Contains(":exposed:", System.StringComparison.Ordinal) ? "exposed" : "logistics";

    public static string HostLabel(string nodeId) => HostRole(nodeId) switch
    {
        "grid" => "Rechen-Host",
        "exposed" => "Exponierter Endpunkt",
        _ => "Logistik-Host",
    };

    public sealed record Def(string Id, string Name, string Brief, string GateIp, string LogisticsIp, string GridIp);
}
