/*
 * Builds a running Mission from a MissionDefinition and writes its network into the shared world.
 * Instantiate copies the plain fields, replaces missing lists with empty ones, and sets the
 * deadline relative to the current world tick. It registers every node under its IP and makes
 * those IPs reachable from the entry locations. It then copies the objectives and hands off to
 * Scale, which adds harder replica nodes and objectives for extra players. BuildNode and Parse
 * turn definition records into nodes and faction tables.
 */
namespace BlackHatCity.Core;

public static class MissionLoader
{
    /// <summary>Instanziiert eine Auftragsvorlage in den Spielzustand — mit Skalierung.</summary>
    public static Mission Instantiate(GameState state, MissionDefinition definition, int playerCount)
    {
        var mission = new Mission
        {
            Id = definition.Id, Title = definition.Title, Type = definition.Type, Act = definition.Act,
            Source = definition.Source, Briefing = definition.Briefing, Reward = definition.Reward,
            PaysOut = definition.PaysOut, AllowsDynamicObjective = definition.Dynamic,
            TrapFile = definition.TrapFile, DisablesIdsOnInject = definition.DisablesIdsOnInject,
            UnlocksOnAccept = definition.Unlocks ?? Array.Empty<string>(),
            FeedOnComplete = definition.OnComplete?.Feed ?? Array.Empty<string>(),
            PoliceOnComplete = definition.OnComplete?.Police ?? 0,
            DeadlineTick = state.World.Tick + definition.DeadlineTicks,
        };
        // Reputation tables use faction names as strings; Parse drops names that match no Faction,
        // so a misspelled key has no effect.
        foreach (var (faction, amount) in Parse(definition.OnComplete?.Reputation)) mission.ReputationOnComplete[faction] = amount;
        foreach (var (option, table) in definition.OnComplete?.ReputationByOption ?? new Dictionary<string, Dictionary<string, int>>())
            mission.ReputationByOption[option] = new Dictionary<Faction, int>(Parse(table));

        foreach (var nodeDefinition in definition.Nodes)
        {
            var node = BuildNode(nodeDefinition);
            node.MissionId = mission.Id;
            // Nodes are keyed by IP, so a node already in the world under that IP is replaced and
            // tagged with this mission's id.
            state.World.Nodes[node.Ip] = node;
            mission.NodeIps.Add(node.Ip);
        }

        foreach (var entry in definition.Entries)
            if (state.World.Locations.TryGetValue(entry.Location, out var location)) location.ReachableIps.Add(entry.Ip);

        foreach (var objective in definition.Objectives)
        {
            mission.Objectives.Add(new MissionObjective
            {
                Id = objective.Id, Kind = objective.Kind, Description = objective.Description,
                TargetIp = objective.TargetIp, File = objective.File, LocationId = objective.Location,
                Threshold = objective.Threshold, Options = objective.Options ?? Array.Empty<string>(),
                RequiresDecision = objective.RequiresDecision, RequiresOption = objective.RequiresOption,
            });
        }

        // Scaling runs after the base objectives are in place, so replica objectives come after
        // them in the list.
        Scale(state, mission, definition, playerCount);
        return mission;
    }

    /// <summary>
    /// Skaliert die Mission mit der Spielerzahl: pro zusätzlichem Spieler (höchstens drei) wird
    /// das Zielsystem des ersten datenbezogenen Ziels als schwerere Kopie dupliziert, samt eigenem Ziel.
    /// Jeder muss dasselbe tun wie der Solo-Spieler — nur kopiert sich die Arbeit mit.
    /// </summary>
    public static void Scale(GameState state, Mission mission, MissionDefinition definition, int playerCount)
    {
        // At most three replicas; e.g. 2 players give 1 and 6 players give 3.
        int extra = Math.Clamp(playerCount - 1, 0, 3);
        if (extra == 0) return;

        // The `is` pattern binds tighter than &&, so this picks the first Download, Upload, Delete
        // or Sniff objective that also has a target IP.
        var primaryDataObjective = definition.Objectives.FirstOrDefault(objective =>
            objective.Kind is ObjectiveKind.Download or ObjectiveKind.Upload or ObjectiveKind.Delete or ObjectiveKind.Sniff
            && objective.TargetIp != null);
        // Without such an objective, or without a node definition for its IP, the mission stays at
        // solo size.
        if (primaryDataObjective?.TargetIp == null) return;

        var original = definition.Nodes.FirstOrDefault(node =>
            node.Ip.Equals(primaryDataObjective.TargetIp, StringComparison.OrdinalIgnoreCase));
        if (original == null) return;

        for (int i = 1; i <= extra; i++)
        {
            string ip = ReplicaIp(original.Ip, i);
            // An IP that already exists is skipped along with its objective, so rescaling after a
            // restart adds nothing twice.
            if (state.World.Nodes.ContainsKey(ip)) continue;

            // Each replica is a copy of the original record with a new IP, a name such as "Server
            // #2", and Security one higher.
            var copyDefinition = original with { Ip = ip, Name = $"{original.Name} #{i + 1}", Security = original.Security + 1 };
            var node = BuildNode(copyDefinition);
            node.MissionId = mission.Id;
            state.World.Nodes[ip] = node;
            mission.NodeIps.Add(ip);
            // Replicas are reachable from the same entry locations as the original mission nodes.
            foreach (var entry in definition.Entries)
                if (state.World.Locations.TryGetValue(entry.Location, out var location)) location.ReachableIps.Add(ip);

            mission.Objectives.Add(new MissionObjective
            {
                Id = $"{primaryDataObjective.Id}-{i + 1}", Kind = primaryDataObjective.Kind,
                Description = $"{primaryDataObjective.Description} (Kopie {i + 1})", TargetIp = ip,
                File = primaryDataObjective.File, Threshold = primaryDataObjective.Threshold,
                Options = primaryDataObjective.Options ?? Array.Empty<string>(), IsScaled = true,
            });
        }
    }

    /// <summary>Erzeugt eine plausible Replik-IP (z.B. 10.0.0.10 mit Index 1 → 10.0.0.111).</summary>
    private static string ReplicaIp(string baseIp, int index)
    {
        var parts = baseIp.Split('.');
        if (parts.Length == 4 && int.TryParse(parts[3], out var lastOctet))
            return $"{parts[0]}.{parts[1]}.{parts[2]}.{Math.Min(254, lastOctet + 100 + index)}";
        // IPs that are not four dot-separated parts with a numeric last part get a suffix instead,
        // e.g. "gateway" with index 2 becomes "gateway-r2".
        return baseIp + "-r" + index;
    }

    private static NetworkNode BuildNode(NodeDefinition definition)
    {
        var node = new NetworkNode(definition.Ip, definition.Name, definition.Kind, definition.Security, definition.Ids)
        {
            IsHoneypot = definition.Honeypot, Description = definition.Description,
        };
        // Null ports, files or links in the definition produce a node with empty collections.
        foreach (var port in definition.Ports ?? Array.Empty<PortDefinition>())
            node.Ports.Add(new Port(port.Number, port.Service, port.Open, port.Vulnerable));
        foreach (var file in definition.Files ?? Array.Empty<FileDefinition>())
            node.Files.Add(new SimFile(file.Name, file.Size, file.Kind, file.Encrypted, file.Value, file.Content));
        foreach (var link in definition.Links ?? Array.Empty<string>()) node.Links.Add(link);
        return node;
    }

    private static IEnumerable<KeyValuePair<Faction, int>> Parse(Dictionary<string, int>? table)
    {
        // Lazy and case-insensitive; a null table yields nothing.
        foreach (var (name, amount) in table ?? new Dictionary<string, int>())
            if (Enum.TryParse<Faction>(name, ignoreCase: true, out var faction)) yield return new KeyValuePair<Faction, int>(faction, amount);
    }
}
