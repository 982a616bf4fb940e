using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core
{
    public sealed class Job
    {
        public required string Id { get; init; }       // "intro-1", "entry-2"
        public required JobTrack Track { get; init; }

        /// <summary>Kind of job. Standard = a fixed, one-time step. Regular = from the pool. Bounty = a public bounty with a separate pool.</summary>
        public JobCategory Category { get; init; } = JobCategory.Standard;

        /// <summary>Who may accept it: Solo = anyone, TeamOnly = team contract.</summary>
        public JobScope Scope { get; init; } = JobScope.Solo;

        /// <summary>Minimum crew size: 2 for team-only jobs, else 1.</summary>
        public int MinCrew => Scope == JobScope.TeamOnly ? 2 : 1;

        public required string Title { get; init; }
        public required string Brief { get; init; }    // From the sender, including hints at the commands to use.
        public required string TargetIp { get; init; }
        public required string TargetName { get; init; }   // Target name — a hint for "ip_lookup <name>".
        public string? File { get; init; }            // Red: file to steal. Blue: null (no file, just an analysis report).
        public required int Reward { get; init; }      // Credits
        public required int Difficulty { get; init; }  // 1..5
        public required string Sender { get; init; }   // Fictitious role/identity

        // --- Time limit ---
        public int DeadlineTicks { get; init; }
        public long ExpiryTick { get; set; }
        public int RepPenalty { get; init; }            // rep taken on expiry
        public int RepReward { get; init; } = 1;        // rep on reporting

        // --- Intro arc ---
        public bool IsIntro { get; init; }               // the mentor's opener (chain of three Red jobs, JobCatalog.Generate)
        /// <summary>Intro job #2 ends in a scripted bust.</summary>
        public bool ScriptedBust { get; init; }
        /// <summary>Start money for the restart job (#3), paid on acceptance.</summary>
        public int Stipend { get; init; }
        /// <summary>Faction of the job; nullable.</summary>
        public Faction? Faction { get; init; }
        /// <summary>Reputation threshold (matching faction).</summary>
        public int RepThreshold { get; init; }

        public Job Clone() => (Job)MemberwiseClone();
    }

    public sealed class Crew
    {
        public required string Id { get; init; }     // "crew-1"
        public required string Name { get; init; }
        public HashSet<string> Members { get; } = new(StringComparer.Ordinal);  // Player + NPC IDs

        public string OwnerId { get; set; } = "";
        public Dictionary<string, CrewRole> Roles { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, CrewInvite> Invites { get; } = new(StringComparer.Ordinal);
        public List<SharedNote> Board { get; } = new();
        public int Treasury { get; set; }
        private readonly Dictionary<string, string> _aliases = new(StringComparer.Ordinal);

        public bool IsMember(string playerId) => Roles.ContainsKey(playerId);
        public CrewRole RoleOf(string playerId) => Roles.GetValueOrDefault(playerId, CrewRole.Member);
        /// <summary>Owner und Admins dürfen handeln (Kasse, Markt, Lizenzen) und Racks verwalten.</summary>
        public bool CanTrade(string playerId) => IsMember(playerId) && RoleOf(playerId) >= CrewRole.Admin;
        public bool CanManageServers(string playerId) => CanTrade(playerId);
        public bool CanDeleteNote(string playerId, SharedNote note) => IsMember(playerId) && (note.AuthorId == playerId || CanTrade(playerId));
        public void Remember(string playerId, string? alias) { if (!string.IsNullOrWhiteSpace(alias)) _aliases[playerId] = alias; }
        public string AliasOf(string playerId) => _aliases.GetValueOrDefault(playerId, playerId);
    }
}
