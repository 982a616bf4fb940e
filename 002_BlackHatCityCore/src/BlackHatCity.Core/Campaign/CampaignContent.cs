/*
 * Turns campaign JSON into a checked CampaignDefinition. The built-in campaign is read from an
 * embedded resource and validated once, on first access to Standard. Mod fragments are parsed
 * without checks and then folded onto a baseline by Merge, which validates the combined result.
 * Validate rejects dangling references between districts, locations, routes, nodes and objectives
 * before play, and all ID and IP comparisons ignore case.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BlackHatCity.Core;

public static class CampaignContent
{
    /// <summary>
    /// Lazy runs the read and Load only on the first Standard access, and only once; with the
    /// default Lazy mode an exception from Load is cached and rethrown on later accesses.
    /// </summary>
    private static readonly Lazy<CampaignDefinition> Default = new(() => Load(ReadEmbedded("campaign.json")));

    /// <summary>
    /// JSON-Optionen für Kampagnen-Content und Mod-Fragmente.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public static CampaignDefinition Standard => Default.Value;

    public static CampaignDefinition Load(string json)
    {
        // A JSON literal null deserializes to null and becomes an exception here.
        var definition = JsonSerializer.Deserialize<CampaignDefinition>(json, JsonOptions)
            ?? throw new InvalidOperationException("Ungültiger Kampagnen-Content.");
        Validate(definition);
        return definition;
    }
    /// <summary>
    /// Validate is skipped because a fragment may reference districts, locations or nodes that
    /// exist only in the baseline; Merge checks the result.
    /// </summary>
    public static CampaignDefinition LoadFragment(string json) => JsonSerializer.Deserialize<CampaignDefinition>(json, JsonOptions)
        ?? throw new InvalidOperationException("Ungültiges Mod-Fragment.");

    public static string ReadEmbedded(string name)
    {
        var assembly = typeof(CampaignContent).Assembly;
        // The resource name is matched by case-insensitive suffix, so namespace prefixes don't
        // matter; the first match wins, and a missing resource throws.
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(candidate => candidate.EndsWith(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Eingebettete Ressource {name} fehlt.");
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Missions keep baseline order: a same-ID extension mission replaces the baseline one in
    /// place, and new missions are appended. For example, baseline a, b plus extension B, c gives
    /// a, B, c.
    /// </summary>
    public static CampaignDefinition Merge(CampaignDefinition baseline, CampaignDefinition extension)
    {
        var missions = baseline.Missions.ToList();
        foreach (var mission in extension.Missions)
        {
            var index = missions.FindIndex(existing => existing.Id.Equals(mission.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) missions[index] = mission;
            else missions.Add(mission);
        }
        // For districts and locations, baseline entries win and same-ID extension entries are
        // dropped; routes have no ID and are all appended; `with` copies every other property from
        // the baseline.
        var merged = baseline with
        {
            Districts = baseline.Districts.Concat(extension.Districts.Where(district => baseline.Districts.All(existing =>
                !existing.Id.Equals(district.Id, StringComparison.OrdinalIgnoreCase)))).ToArray(),
            Locations = baseline.Locations.Concat(extension.Locations.Where(location => baseline.Locations.All(existing =>
                !existing.Id.Equals(location.Id, StringComparison.OrdinalIgnoreCase)))).ToArray(),
            Routes = baseline.Routes.Concat(extension.Routes).ToArray(),
            Missions = missions
        };
        Validate(merged);
        return merged;
    }

    /// <summary>
    /// Erzwingt die Mindestform jedes Contents vor der Ausführung, nicht durch
    /// einen Absturz während des Spiels.
    /// </summary>
    public static void Validate(CampaignDefinition definition)
    {
        if (definition.Missions.Count == 0) throw new InvalidOperationException("Kampagne enthält keine Missionen.");
        var missionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var locationIds = definition.Locations.Select(location => location.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var districtIds = definition.Districts.Select(district => district.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var location in definition.Locations)
        {
            if (!districtIds.Contains(location.District))
                throw new InvalidOperationException($"Location {location.Id} verweist auf unbekannten Bezirk {location.District}.");
        }
        foreach (var route in definition.Routes)
        {
            if (!locationIds.Contains(route.From) || !locationIds.Contains(route.To))
                throw new InvalidOperationException($"Route {route.From}->{route.To} verweist auf unbekannte Orte.");
        }
        foreach (var mission in definition.Missions)
        {
            // HashSet.Add returns false on a repeat, so duplicate mission IDs fail even when they
            // differ only in case.
            if (!missionIds.Add(mission.Id)) throw new InvalidOperationException($"Doppelte Missions-ID {mission.Id}.");
            if (mission.Objectives.Count == 0) throw new InvalidOperationException($"Mission {mission.Id} hat keine Ziele.");
            var nodeIps = mission.Nodes.Select(node => node.Ip).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in mission.Entries)
            {
                if (!nodeIps.Contains(entry.Ip)) throw new InvalidOperationException($"Mission {mission.Id}: Einstieg {entry.Ip} ist keine Missions-Node.");
                if (!locationIds.Contains(entry.Location)) throw new InvalidOperationException($"Mission {mission.Id}: Einstiegsort {entry.Location} unbekannt.");
            }
            foreach (var objective in mission.Objectives)
            {
                if (objective.TargetIp is not null && !nodeIps.Contains(objective.TargetIp))
                    throw new InvalidOperationException($"Mission {mission.Id}: Ziel {objective.Id} verweist auf unbekannte Node {objective.TargetIp}.");
                if (objective.Location is not null && !locationIds.Contains(objective.Location))
                    throw new InvalidOperationException($"Mission {mission.Id}: Ziel {objective.Id} verweist auf unbekannten Ort {objective.Location}.");
                if (objective.Kind == ObjectiveKind.Decide && (objective.Options is null || objective.Options.Count < 2))
                    throw new InvalidOperationException($"Mission {mission.Id}: Entscheidung {objective.Id} braucht mindestens zwei Optionen.");
                if ((objective.Kind is ObjectiveKind.Download or ObjectiveKind.Upload or ObjectiveKind.Plant) && objective.File is null)
                    throw new InvalidOperationException($"Mission {mission.Id}: Ziel {objective.Id} braucht eine Datei.");
                // Only downloads and plants need the named file on the target; an upload needs a
                // file name but no matching file there.
                if (objective.File is not null && objective.TargetIp is not null && objective.Kind is ObjectiveKind.Download or ObjectiveKind.Plant)
                {
                    // First cannot fail here, because the earlier TargetIp check already found
                    // this IP among the mission's nodes.
                    var target = mission.Nodes.First(candidate => candidate.Ip.Equals(objective.TargetIp, StringComparison.OrdinalIgnoreCase));
                    // A node with no Files list counts as lacking the file, since null is not
                    // equal to true.
                    if (target.Files?.Any(file => file.Name.Equals(objective.File, StringComparison.OrdinalIgnoreCase)) != true)
                        throw new InvalidOperationException($"Mission {mission.Id}: Datei {objective.File} existiert nicht auf {objective.TargetIp}.");
                }
            }
            foreach (var node in mission.Nodes)
            {
                // A link may leave its own mission: it passes if any node in any mission of the
                // definition has that IP.
                foreach (var link in node.Links ?? Array.Empty<string>())
                    if (!nodeIps.Contains(link) && definition.Missions.All(other => other.Nodes.All(candidate => !candidate.Ip.Equals(link, StringComparison.OrdinalIgnoreCase))))
                        throw new InvalidOperationException($"Mission {mission.Id}: Node {node.Ip} verlinkt unbekannte Node {link}.");
            }
        }
        var finales = definition.Finales;
        // Each finale must require a different ending. Two finales with the same RequiresEnding
        // give one distinct value for a count of two, so this throws; a campaign with no finales
        // passes.
        if (finales.Count > 0 && finales.Select(mission => mission.RequiresEnding).Distinct().Count() != finales.Count)
            throw new InvalidOperationException("Jedes Ende braucht genau eine Finale-Mission.");
    }
}
