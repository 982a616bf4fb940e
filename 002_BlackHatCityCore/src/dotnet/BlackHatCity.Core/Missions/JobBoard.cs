/*
 * Builds and tracks the mission offers for a world, moving jobs from Offered to Active to
 * Completed. Generate resets all state and then builds the jobs. Intro jobs go to servers whose
 * role is "Internal Services Server". Faction jobs go to further servers or to public company
 * nodes. Intro jobs are offered one at a time as each is completed. Faction jobs stay held back
 * until CheckFactionOffers sees that the intro chain is done and the reputation is high enough.
 * Generate must run before the other methods.
 */
using System.Text.Json.Serialization;

namespace BlackHatCity.Core;

/// <summary>Mentor start, then faction reputation unlocks Scene, Syndicate and Company jobs.</summary>
public sealed class JobBoard
{
	/// <summary>
	/// The same raw-string sender is set on every intro job.
	/// </summary>
	private const string Mentor = """F. (Mentor) <mentor@nightschool.onion>""";
	public List<Job> Offered { get; } = new();
	public List<Job> Active { get; } = new();
	public HashSet<string> Completed { get; } = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// This counts completed intro jobs; it equals _intro.Count once the chain is finished.
	/// </summary>
	public int IntroIndex { get; private set; }

	/// <summary>
	/// _intro keeps the chain in order, and _faction holds locked jobs until CheckFactionOffers
	/// releases them.
	/// </summary>
	readonly List<Job> _intro = new(), _faction = new();

	public void Generate(World world)
	{
		// Clearing everything lets Generate be called again for a new world without leftover jobs.
		Offered.Clear(); Active.Clear(); Completed.Clear(); _intro.Clear(); _faction.Clear(); IntroIndex = 0;
		// Ordering by Ip fixes which node each index picks, so the same world yields the same
		// targets.
		var servers = world.Nodes.Values.Where(n => n.Role == "Internal Services Server").OrderBy(n => n.Ip).ToArray();
		var companies = world.Nodes.Values.Where(n => n.IsPublic && n.Company.Length > 0).OrderBy(n => n.Ip).ToArray();

		// ── Red intro track (Mentor) ──
		if (servers.Length > 0)
		{
			var a = servers[0];
			// The first job's Difficulty copies the server's Security, while the later intro jobs
			// use fixed values.
			_intro.Add(new Job { Id = "intro-1", Track = JobTrack.Red, IsIntro = true, Sender = Mentor, File = HotFile(a),
				Title = "Aufwärmen",
				TargetIp = a.Ip, TargetName = a.Name,
				Brief = $"Du kennst das Spiel. Routine-Job: {a.Name} ({a.Ip}) — scan, exploit 22, connect, download {HotFile(a)}, dann wipe + disconnect. Zeig, dass du's noch drauf hast.",
				Reward = 800, Difficulty = a.Security });
		}
		// With only two matching servers, just intro-1 and intro-2 exist and no Red faction jobs
		// are built.
		if (servers.Length > 1)
		{
			var b = servers[1];
			// scripted bust on completion
			_intro.Add(new Job { Id = "intro-2", Track = JobTrack.Red, IsIntro = true, ScriptedBust = true,
				Sender = Mentor, File = HotFile(b),
				Title = "Der große Fisch",
				TargetIp = b.Ip, TargetName = b.Name,
				Brief = $"Fetter Auftrag: {b.Name} ({b.Ip}). Zieh {HotFile(b)} — 3000 CR. (Sie sollen aufgerüstet haben, aber das Geld ist es wert.)",
				Reward = 3000, Difficulty = 5 });
		}
		if (servers.Length > 2)
		{
			var c = servers[2];
			// This changes the world node itself, so the third target really has no logging.
			c.HasLogging = false; // target without logging
			_intro.Add(new Job { Id = "intro-3", Track = JobTrack.Red, IsIntro = true,
				Sender = Mentor, File = HotFile(c),
				Title = "Von vorn",
				TargetIp = c.Ip, TargetName = c.Name,
				Brief = $"Raus aus dem Knast — alles weg. Kauf dir in software.onion zuerst das Nötigste: " +
					$"Trace-Tool, IP-Lookup, File-Downloader, File-Deleter. Dann {c.Name} ({c.Ip}): ein ungeloggtes Ziel, da " +
					$"brauchst du (noch) keinen Log-Deleter. Zieh {HotFile(c)} und verschwinde sauber.",
				Reward = 600, Difficulty = 1 });
		}

		// ── Faction tracks (appear via reputation) ──
		if (servers.Length > 3)
			FactionJob("scene-1", JobTrack.Red, Faction.Scene, 1, "lotte <lotte@szene.onion>", "Szene-Auftrag: Datenklau", servers[3], 1400);
		// The Blue job uses the third company node and needs at least three.
		if (companies.Length > 2)
			FactionJob("company-1", JobTrack.Blue, Faction.Company, 2, "SOC-Leitung <soc@meridian-corp.com>", "Firmen-Auftrag: Incident Response", companies[2], 600);
		if (servers.Length > 4)
			FactionJob("syndicate-1", JobTrack.Red, Faction.Syndicate, 2, "Der Kurier <kurier@syndikat.onion>", "Syndikat: heißer Datensatz", servers[4], 2200);

		// Only the first intro job is offered here, and Complete offers each later one.
		OfferNextIntro();
	}

	void OfferNextIntro()
	{
		// The IsKnown check keeps a job from being offered twice.
		if (IntroIndex < _intro.Count && !IsKnown(_intro[IntroIndex].Id))
			Offered.Add(_intro[IntroIndex]);
	}

	/// <summary>
	/// Completed ignores case, but the Offered and Active checks compare ids exactly.
	/// </summary>
	bool IsKnown(string id) => Completed.Contains(id) || Offered.Any(j => j.Id == id) || Active.Any(j => j.Id == id);

	/// <summary>
	/// Completed jobs are not searched, so they return null.
	/// </summary>
	public Job? Find(string id) => Offered.Concat(Active).FirstOrDefault(j => j.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

	public Job? Accept(string id)
	{
		var job = Offered.FirstOrDefault(j => j.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
		// Only offered jobs can be accepted, so an unknown or already active id gives null.
		if (job == null) return null;
		Offered.Remove(job); Active.Add(job);
		return job;
	}

	/// <summary>
	/// A job goes back to Offered only if it was active and is not listed elsewhere.
	/// </summary>
	public void Abandon(Job job) { if (Active.Remove(job) && !IsKnown(job.Id)) Offered.Add(job); }

	public void Complete(Job job)
	{
		Active.Remove(job); Completed.Add(job.Id);
		// An intro completion advances IntroIndex, and the next chain job is then offered.
		if (job.IsIntro) { IntroIndex++; OfferNextIntro(); }
	}

	/// <summary>Called when faction reputation changes: unlock faction offers.</summary>
	public void CheckFactionOffers(IReadOnlyDictionary<Faction, int> reputation)
	{
		// intro chain must finish first
		if (IntroIndex < _intro.Count) return;
		foreach (var job in _faction)
		{
			if (IsKnown(job.Id)) continue;
			if (job.Faction is not { } fac) continue;
			// For example, scene-1 has threshold 1, so Scene reputation 1 unlocks it, while a
			// missing faction entry keeps the job locked.
			if (!reputation.TryGetValue(fac, out int rep) || rep < job.RepThreshold) continue;
			Offered.Add(job);
		}
	}

	/// <summary>
	/// This picks the first file with a Value above zero, and the fallback name is used when none
	/// is found.
	/// </summary>
	internal static string HotFile(NetworkNode n)
		=> n.Files.FirstOrDefault(f => f.Value > 0)?.Name ?? "kundendaten.db";

	/// <summary>
	/// Red jobs name a file to steal; Blue jobs have a null File and a forensic brief instead.
	/// </summary>
	void FactionJob(string id, JobTrack track, Faction faction, int threshold, string sender, string title, NetworkNode target, int reward)
		=> _faction.Add(new Job { Id = id, Track = track, Faction = faction, RepThreshold = threshold,
			Sender = sender, Title = title, TargetIp = target.Ip, TargetName = target.Name,
			File = track == JobTrack.Red ? HotFile(target) : null,
			Brief = $"{title}: Ziel {target.Name} ({target.Ip}). " + (track == JobTrack.Red ? $"Beschaff {HotFile(target)}." : $"Forensik: analyze {target.Ip}."),
			Reward = reward, Difficulty = target.Security });
}
