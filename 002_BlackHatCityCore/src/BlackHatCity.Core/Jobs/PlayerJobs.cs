namespace BlackHatCity.Core;

/// <summary>Player jobs offered on the board: once accepted they are completed, removed or expire.</summary>
public sealed class PlayerJobs
{
    /// <summary>Index of the next job in the catalog's standard chain.</summary>
    public int StandardIndex { get; set; }

    public int Done { get; set; }

    /// <summary>Bounties unlock once enough jobs are done.</summary>
    public bool BountiesUnlocked => Done >= 15;

    public List<Job> Offered { get; } = [];

    public List<Job> Active { get; } = [];

    public HashSet<string> Completed { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Job? FindOffered(string id) =>
        Offered.FirstOrDefault(j => j.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public Job? ActiveMatch(string ip, string? file, JobTrack track) =>
        Active.FirstOrDefault(j => j.Track == track && j.TargetIp == ip &&
                                   (track == JobTrack.Blue || (j.File != null && file != null &&
                                                              j.File.Equals(file, StringComparison.OrdinalIgnoreCase))));

    // ----- board offering -----

    /// <summary>Offers the next uncompleted standard job when nothing standard is open or active.</summary>
    public void OfferStandard(JobCatalog cat)
    {
        IReadOnlyList<Job> standard = cat.Standard;
        if (StandardIndex >= standard.Count) return;
        Job j = standard[StandardIndex];
        if (!Known(j.Id) && Offered.All(o => o.Category != JobCategory.Standard) &&
            Active.All(a => a.Category != JobCategory.Standard))
            Offered.Add(j.Clone());
    }

    /// <summary>Once the standard chain is exhausted, fills the regular offers up to the cap, preferring the track with
    /// fewer open offers. Jobs above the difficulty cap, or of a faction whose reputation threshold isn't met, are skipped.</summary>
    public void RefillRegular(JobCatalog cat, int reputation)
    {
        if (StandardIndex < cat.Standard.Count) return; // standard chain first
        // the difficulty cap grows with progress
        int cap = Math.Clamp(2 + Math.Max(0, Done - 7) / 2, 2, 5);
        bool Pickable(Job j) => !Known(j.Id) && j.Difficulty <= cap &&
                                (j.Faction is null || reputation >= j.RepThreshold);
        while (Offered.Count(j => j.Category == JobCategory.Regular) < MaxOpenRegular)
        {
            int red = Offered.Count(j => j.Category == JobCategory.Regular && j.Track == JobTrack.Red);
            int blue = Offered.Count(j => j.Category == JobCategory.Regular && j.Track == JobTrack.Blue);
            var wanted = red > blue ? JobTrack.Blue : JobTrack.Red;
            Job? j = cat.Regular.FirstOrDefault(x => Pickable(x) && x.Track == wanted) ?? cat.Regular.FirstOrDefault(Pickable);
            if (j is null) break;
            Offered.Add(j.Clone());
        }
    }

    // ----- lifecycle -----

    /// <summary>Accepts an offered job and starts its deadline, if it has one.</summary>
    public Job? Accept(string id, long tick)
    {
        Job? j = FindOffered(id);
        if (j is null) return null;
        Offered.Remove(j);
        j.ExpiryTick = j.DeadlineTicks > 0 ? tick + j.DeadlineTicks : 0;
        Active.Add(j);
        return j;
    }

    /// <summary>Marks an active job as completed and counts it as done.</summary>
    public void Complete(Job job)
    {
        Active.Remove(job);
        Completed.Add(job.Id);
        Done++;
        // standard-chain cursor advances only for completed standard jobs
        if (job.Category == JobCategory.Standard) StandardIndex++;
    }

    public void Remove(Job job) => Active.Remove(job);

    /// <summary>Active jobs whose deadline has passed at the given tick.</summary>
    public IReadOnlyList<Job> Expired(long tick) =>
        Active.Where(j => j.ExpiryTick > 0 && tick > j.ExpiryTick).ToArray();

    private bool Known(string id) => Completed.Contains(id) || Offered.Any(j => j.Id == id) || Active.Any(j => j.Id == id);

    private const int MaxOpenRegular = 6; // the regular-job cap
}
