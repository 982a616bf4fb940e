using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core
{
    public sealed class JobCatalog
    {
        public List<Job> Standard { get; } = new();   // fixed one-time jobs: intro arc and entry jobs
        public List<Job> Regular { get; } = new();    // Job pool, sorted by difficulty
        public List<Job> BountyPool { get; } = new(); // Bounty templates
        /// <summary>Open bounties currently posted (capped, refilled after each award).</summary>
        public List<Job> BountiesOpen { get; } = new();
        /// <summary>Awarded bounty IDs → winner.</summary>
        public Dictionary<string, string> BountyWinners { get; } = new(StringComparer.Ordinal);

        // Reputation thresholds for new job tiers (matching faction):
        public const int RepUnlockRegular = 7;       // ≥ this rep → regular jobs join the pool
        public const int DoneUnlockBounties = 15;    // this many jobs done → bounty tier
        private const int MaxOpenBounties = 5;      // max open bounties posted at the same time

        private static readonly string[] RedSenders = ["Fixer 'Ksana' <ksana@bazaar.onion>", "Der Makler <broker@deaddrop.onion>", "V. <v@nachtmarkt.onion>", "Anon <drop@relay.onion>", "Kurier <kurier@syndikat.onion>"];
        private static readonly string[] BlueSenders = ["SOC-Leitung <soc@meridian-corp.com>", "CERT-Meridian <cert@cert.gov>", "IT-Sicherheit <security@bluefin.net>", "Incident-Desk <ir@sentinel.net>"];
        private static readonly string[] BountyPatrons = ["Auktionshaus 'Nachtmarkt' <auktion@nachtmarkt.onion>", "Das Kollektiv <kollektiv@relay.onion>", "Unbekannt <anon@deaddrop.onion>"];
        private const string Mentor = "F. (Mentor) <mentor@nightschool.onion>";

        internal static string TargetFile(NetworkNode n) => n.Files.FirstOrDefault(f => f.Value > 0)?.Name ?? "kundendaten.db";
        internal static int TargetValue(NetworkNode n) => n.Files.Where(f => f.Value > 0).Select(f => f.Value).DefaultIfEmpty(150).Max();

        public void Generate(World world)
        {
            Standard.Clear(); Regular.Clear(); BountyPool.Clear(); BountiesOpen.Clear(); BountyWinners.Clear();
            // Three-step intro arc from the mentor:
            //  Pitch 1: small service server → warm-up (800).
            //  Pitch 2: the big fish (3000) → scripted bust.
            //  Pitch 3: restart with start money on an unlogged target.
            var servers = world.Nodes.Values.Where(n => n.Role == "Internal Services Server").OrderBy(n => n.Ip).ToArray();
            var pubs = world.Nodes.Values.Where(n => n.IsPublic && n.Company.Length > 0).OrderBy(n => n.Ip).ToArray();
            var devs = world.Nodes.Values.Where(n => n.Role == "Development Machine").OrderBy(n => n.Ip).ToArray();
            var terms = world.Nodes.Values.Where(n => n.Role == "Access Terminal").OrderBy(n => n.Ip).ToArray();

            // --- Intro (linear: #1, #2, #3) ---
            if (servers.Length >= 1)
            {
                var a = servers[0];
                Standard.Add(new Job { Id = "intro-1", Track = JobTrack.Red, Category = JobCategory.Standard, IsIntro = true,
                    Sender = Mentor, File = TargetFile(a), Title = "Aufwärmen", TargetIp = a.Ip, TargetName = a.Name,
                    Brief = $"Ich verfolge deine Spuren im Netz, seit Wochen. Du bist nicht schlecht — aber längst nicht so unsichtbar, wie du glaubst. Sonst hätte ich dich nicht gefunden.\n\nBevor ich dir vertraue: ein Aufwärmen. {a.Name}, ein Dienstserver mit dünner Haut. Wo er steht, sage ich dir nicht — das findest du selbst heraus: ip_lookup {a.Name}. Dann rein — exploit 22, connect, zieh {TargetFile(a)}, verwisch die Logs (wipe) und verschwinde. Leise. Zeig mir, dass ich mich nicht getäuscht habe.\n— F.",
                    Reward = 800, Difficulty = a.Security });
            }
            // Pitch 2: the big job (3000 CR) → scripted bust.
            if (servers.Length >= 2)
            {
                var b = servers[1];
                Standard.Add(new Job { Id = "intro-2", Track = JobTrack.Red, Category = JobCategory.Standard, IsIntro = true, ScriptedBust = true,
                    Sender = Mentor, File = TargetFile(b), Title = "Der große Fisch", TargetIp = b.Ip, TargetName = b.Name,
                    Brief = $"Du hast mich überzeugt. Zeit für echtes Geld.\n\n{b.Name} sitzt auf einem Datensatz, für den ein Käufer 3000 CR hinlegt. Angeblich haben sie aufgerüstet — aber Gier war noch nie ein guter Ratgeber. Find die IP (ip_lookup {b.Name}) und zieh {TargetFile(b)}. Was danach kommt, klären wir, wenn es soweit ist.\n— F.",
                    Reward = 3000, Difficulty = 5 });
            }
            // Pitch 3 = restart job: paid start money on acceptance.
            if (servers.Length >= 3)
            {
                var c = servers[2];
                c.HasLogging = false;   // unlogged target — the restart job needs no Log-Deleter.
                Standard.Add(new Job { Id = "intro-3", Track = JobTrack.Red, Category = JobCategory.Standard, IsIntro = true,
                    Sender = Mentor, File = TargetFile(c), Stipend = 500,
                    Title = "Von vorn", TargetIp = c.Ip, TargetName = c.Name,
                    Brief = $"Sie haben dich gekriegt. Ich hab's kommen sehen — und dich trotzdem laufen lassen. Nenn es eine Lektion: Gier tötet, Vorsicht überlebt.\n\nDu hast alles verloren, also fangen wir klein an. Hier sind 500 CR (kommen beim Annehmen aufs Konto). Kauf dir in software.onion zuerst das Nötigste — File-Downloader; ein Trace-Tool schadet nie. Dann {c.Name} (ip_lookup {c.Name}): ein ungeloggtes Ziel, da brauchst du noch keinen Log-Deleter. Zieh {TargetFile(c)} und verschwinde sauber. Diesmal denkst du nach, bevor du zugreifst.\n— F.",
                    Reward = 600, Difficulty = 1 });
            }

            // --- Entry jobs: four beginner jobs on distinct targets. ---
            int ei = 1;
            AddEntryJob(ei++, JobTrack.Blue, pubs.ElementAtOrDefault(0),                                                   "Erste eigene Spur", $"Dein erster Job auf eigene Faust — harmlos: {pubs.ElementAtOrDefault(0)?.Name}. Finde die IP (ip_lookup {pubs.ElementAtOrDefault(0)?.Name}), dann analyze das Ziel und dokumentier, was du siehst. Kein Risiko.", 300);
            AddEntryJob(ei++, JobTrack.Red,  servers.ElementAtOrDefault(3),                                                "Kleiner Fisch",     $"Ein einfaches Ziel für den Wiedereinstieg: {servers.ElementAtOrDefault(3)?.Name}. Zieh die Kundendaten und verschwinde sauber.", 700);
            AddEntryJob(ei++, JobTrack.Blue, terms.ElementAtOrDefault(0) ?? pubs.ElementAtOrDefault(1), "Routine-Audit", $"Ein Kunde will einen Sicherheits-Check: {(terms.ElementAtOrDefault(0) ?? pubs.ElementAtOrDefault(1))?.Name}. analyze das Ziel.", 500);
            AddEntryJob(ei++, JobTrack.Red,  servers.ElementAtOrDefault(4),                                                "Etwas Größeres",  $"Jetzt etwas mehr Widerstand: {servers.ElementAtOrDefault(4)?.Name}. Beschaff den Datensatz — achte auf den Trace.", 1100);

            var idx = 0;
            foreach (var n in pubs) AddOp(n, JobTrack.Blue, JobScope.Solo, $"Incident Response — {n.Company}", BlueSenders[idx % BlueSenders.Length], 240 + n.Security * 150, ref idx);
            foreach (var n in terms) AddOp(n, JobTrack.Blue, JobScope.Solo, $"Zugangs-Audit — {n.Company}", BlueSenders[idx % BlueSenders.Length], 300 + n.Security * 170, ref idx);
            // Red jobs: solo below security 4, team contracts above.
            foreach (var n in servers) AddOp(n, JobTrack.Red, n.Security < 4 ? JobScope.Solo : JobScope.TeamOnly, $"Datenklau — {n.Company}", RedSenders[idx % RedSenders.Length], 500 + n.Security * 300 + TargetValue(n), ref idx);
            Regular.Sort((a, b) => a.Difficulty.CompareTo(b.Difficulty));   // cheap ones first

            // Open bounties (separate, high tier): public research targets —
            // whoever gets there first collects.
            var bountyIdx = 0;
            foreach (var n in devs)
            {
                var diff = Math.Clamp(n.Security, 4, 5);
                var scope = bountyIdx % 2 == 0 ? JobScope.TeamOnly : JobScope.Team;   // every other one team-only
                var reward = (650 + diff * 350 + TargetValue(n)) * 3;   // triple reward
                BountyPool.Add(new Job { Id = $"bounty-{bountyIdx}", Track = JobTrack.Red, Category = JobCategory.Bounty,
                    Scope = scope, Sender = BountyPatrons[bountyIdx % BountyPatrons.Length],
                    Title = $"AUSSCHREIBUNG: Quellcode {n.Company}",
                    Brief = $"Öffentliche Ausschreibung ({(scope == JobScope.TeamOnly ? "NUR als Crew" : "Crew empfohlen")}): Wer zuerst {TargetFile(n)} von {n.Name} zieht (ip_lookup {n.Company} für die IP), bekommt {reward} CR. Wettlauf — nur der/die Erste kassiert.",
                    TargetIp = n.Ip, TargetName = n.Name, File = TargetFile(n), Reward = reward, Difficulty = diff,
                    RepReward = diff + 2 });   // high rep
                bountyIdx++;
            }
        }

        private void AddEntryJob(int i, JobTrack track, NetworkNode? node, string title, string brief, int reward)
        {
            if (node is null) return;
            Standard.Add(new Job { Id = $"entry-{i}", Track = track, Category = JobCategory.Standard,
                Sender = track == JobTrack.Red ? RedSenders[i % RedSenders.Length] : BlueSenders[i % BlueSenders.Length],
                Title = title, TargetIp = node.Ip, TargetName = node.Name,
                File = track == JobTrack.Red ? TargetFile(node) : null,
                Brief = brief, Reward = reward, Difficulty = Math.Clamp(node.Security, 1, 5), RepReward = 2 });
        }

        /// <summary>Regular job: timed contract. Red: file from the best loot.
        /// Blue: no file — report is the analysis.</summary>
        private void AddOp(NetworkNode node, JobTrack track, JobScope scope, string title, string sender, int reward, ref int idx)
        {
            var diff = Math.Clamp(node.Security, 1, 5);
            var deadline = 480 + diff * 260;   // scales with difficulty
            var brief = track == JobTrack.Red
                ? $"{title}: Ziel {node.Name}. Finde die IP (ip_lookup {node.Company}), Zugang verschaffen (exploit), connect, download {TargetFile(node)}, dann wipe (bei Logging) + disconnect, bevor der Trace dich einholt."
                : $"{title}: Ziel {node.Name}. Finde die IP (ip_lookup {node.Company}), dann analyze — dokumentiere die Angreiferspur. Sauber, kein Trace bei niedriger Stufe.";
            Regular.Add(new Job { Id = $"op-{idx++}", Track = track, Category = JobCategory.Regular, Scope = scope,
                Sender = sender, Title = title, TargetIp = node.Ip, TargetName = node.Name,
                File = track == JobTrack.Red ? TargetFile(node) : null, Brief = brief,
                Reward = reward, Difficulty = diff, DeadlineTicks = deadline, RepReward = diff, RepPenalty = diff + 1 });
        }

        /// <summary>Posts up to 5 pool bounties that are neither claimed nor already on the board.</summary>
        public void RefillBounties(long tick)   // tick: unused (bounties don't expire)
        {
            foreach (var def in BountyPool)
            {
                if (BountiesOpen.Count >= MaxOpenBounties) break;
                if (BountyWinners.ContainsKey(def.Id) || BountiesOpen.Any(o => o.Id == def.Id)) continue;   // claimed/on board
                BountiesOpen.Add(def.Clone());
            }
        }

        /// <summary>Open bounty that a theft hits (ip + file) — player and rival NPC crews.</summary>
        public Job? OpenBounty(string ip, string file) =>
            BountiesOpen.FirstOrDefault(j => !BountyWinners.ContainsKey(j.Id) && j.TargetIp == ip
                && (j.File is null || (file is not null && j.File.Equals(file, StringComparison.OrdinalIgnoreCase))));

        /// <summary>Mark an open bounty as awarded, remove it from the board and restock it.</summary>
        public void AwardBounty(Job bounty, string winner)
        {
            BountyWinners[bounty.Id] = winner;
            BountiesOpen.RemoveAll(j => j.Id == bounty.Id);
            RefillBounties(0);   // tick only for signature symmetry (bounties have no deadline)
        }
    }
}
