/*
 * Changes mission state as play goes on and generates endless free-play contracts. EvaluateDynamic
 * looks at the running mission and the acting player and may raise target-node security or the
 * police level, at most once per mission. RepairLaptop exchanges money for a repaired laptop.
 * GenerateContract derives a complete two-node contract from a per-campaign counter alone, so the
 * same counter value always yields the same job.
 */
namespace BlackHatCity.Core;

public sealed class MissionDirector
{
    /// <summary>
    /// Returns at most one consequence per call. Both escalations set the same SecurityEscalated
    /// flag, so whichever fires first blocks the other for the rest of the mission.
    /// </summary>
    public MissionConsequence EvaluateDynamic(GameState state, Player actor)
    {
        var mission = state.Mission;
        if (mission is null || mission.IsOver)
        {
            return MissionConsequence.None;
        }

        // Needs all three: a mission that allows it, a trace of 4 or more, and earlier detection.
        // The flag is set before nodes change, so repeated calls cannot stack security.
        if (mission.AllowsDynamicObjective && actor.Trace >= 4 && mission.WasDetected && !mission.SecurityEscalated)
        {
            mission.SecurityEscalated = true;
            // Sicherheitsniveau aller Ziel-Nodes steigt
            foreach (var ip in mission.NodeIps)
            {
                // Mission IPs not present in the world are skipped silently.
                if (state.World.Nodes.TryGetValue(ip, out var node))
                {
                    node.Security += 1;
                }
            }
            return new MissionConsequence(ConsequenceKind.SecurityEscalated, "Der Admin ist zurück: Sicherheitsniveau der Ziel-Nodes steigt.");
        }

        // Only fires while objectives remain open and no escalation has happened yet; the police
        // level is clamped to 0..5.
        if (state.World.Tick > mission.DeadlineTick && !mission.AllObjectivesComplete && !mission.SecurityEscalated)
        {
            mission.SecurityEscalated = true;
            // Der Zeitdruck kommt von der Polizei.
            state.World.PoliceLevel = Math.Clamp(state.World.PoliceLevel + 1, 0, 5);
            return new MissionConsequence(ConsequenceKind.SecurityEscalated, "Deadline überschritten: die Polizei erhöht den Druck. Beeil dich.");
        }

        return MissionConsequence.None;
    }

    /// <summary>
    /// Fails without side effects if the player cannot pay. On success it clears damage and sets
    /// the battery to 100, regardless of capacity.
    /// </summary>
    public bool RepairLaptop(Player player, int cost)
    {
        if (player.Money < cost)
        {
            return false;
        }

        player.Money -= cost;
        player.Laptop.Damage = 0;
        player.Laptop.Battery = 100;
        return true;
    }

    public MissionDefinition GenerateContract(GameState state)
    {
        var campaign = state.Campaign;
        // Pre-increment stores the new count in the campaign first, so each call gets a fresh
        // number and later calls never repeat a contract.
        var number = ++campaign.GeneratedContracts;
        // Every choice below is a remainder of this one seed. Example: number 1 gives seed
        // 2654435761; seed % 5 = 1 selects the type, seed % 4 = 1 picks "harbor-warehouse", seed %
        // 12 = 1 gives a payout of 1050, seed % 8 = 1 gives file size 5, and seed % 2 = 1 yields
        // false.
        long seed = number * 2654435761L;
        var type = (MissionType)(int)(seed % 5);
        var districts = new[] { "finance-alley", "harbor-warehouse", "underground-hub", "residential-block" };
        var district = districts[seed % districts.Length];
        var gatewayIp = $"10.200.{number}.1";
        var targetIp = $"10.200.{number}.9";
        var fileName = type switch
        {
            MissionType.DataDeletion => "cleanup.dat",
            MissionType.Surveillance => "intel.pcap",
            MissionType.Sabotage => "payload.bin",
            _ => "loot.db"
        };
        var objective = type switch
        {
            MissionType.DataDeletion => ObjectiveKind.Delete,
            MissionType.Surveillance => ObjectiveKind.Sniff,
            MissionType.Sabotage => ObjectiveKind.Inject,
            _ => ObjectiveKind.Download
        };
        var payout = 800 + (int)(seed % 12) * 250;
        // Only download and delete jobs get a target file; sniff and inject jobs target the node
        // with an empty file list.
        var fileBased = objective is ObjectiveKind.Download or ObjectiveKind.Delete;
        var files = fileBased
            ? new List<FileDefinition> { new FileDefinition(fileName, 4 + (int)(seed % 8), FileKind.Data, false, payout, null) }
            : new List<FileDefinition>();

        // The gateway and target list each other as links, so the target is reached through the
        // gateway that serves as the mission's only entry.
        var nodes = new[]
        {
            new NodeDefinition(gatewayIp, "Kontakt-Gateway", NodeKind.Router, 2, false, false, "",
                new[] { new PortDefinition(22, "ssh", true, true) }, null, new[] { targetIp }),
            new NodeDefinition(targetIp, "Zielsystem", NodeKind.Server, 3, seed % 2 == 0, false, "",
                new[] { new PortDefinition(443, "https", true, true) }, files, new[] { gatewayIp })
        };
        var objectiveDefinition = fileBased
            ? new ObjectiveDefinition($"job-{number}", objective, fileName + " auf " + targetIp + " bearbeiten", targetIp, fileName, null, 0, null, null, null)
            : new ObjectiveDefinition($"job-{number}", objective, "Aktion auf " + targetIp + " ausführen", targetIp, null, null, 0, null, null, null);

        return new MissionDefinition(
            $"contract-{number}",
            CampaignAct.Freedom,
            $"Freier Auftrag #{number}",
            type,
            new[] { $"Ein Kontakt aus dem Kiez-Board bietet {payout} CR. Ziel {targetIp} über {district}.", "Freispiel: die Stadt hört nie auf, Arbeit zu haben." },
            payout,
            360,
            nodes,
            new[] { new EntryDefinition(gatewayIp, district) },
            new[] { objectiveDefinition },
            "Ein Freund",
            false,
            true,
            null,
            null,
            null,
            new CompletionDefinition(new Dictionary<string, int> { ["Scene"] = 1 }, 0, new[] { "Auftrag erledigt. Der Kontakt zahlt und verschwindet." }, null),
            Ending.Undecided);
    }
}
