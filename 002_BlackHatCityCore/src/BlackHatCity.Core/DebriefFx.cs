/*
 * Builds the debrief shown after an operation and converts it to and from save records. It also
 * parses old plain-text reports as a fallback. Every event list loaded from a save goes through
 * Ordered, so a card shows exactly one entry per Sequence step and fills any gap with a Missing
 * placeholder. Suggest, Gained and UnlockedIds read unlock, rig catalog and contract state to
 * propose a next step and list newly unlocked features. Gained expects a set captured earlier by
 * UnlockedIds. BottleneckFact returns one of a few fixed strings, and BottleneckNote maps each of
 * them to an explanation, so both methods must use the same spellings.
 */
using static System.StringComparer;

namespace BlackHatCity.Core;

/// <summary>Deterministic completed-operation payload and pure helpers. No Godot package type appears here.</summary>
public static class DebriefFx
{
    /// <summary>
    /// Ordered emits exactly these four kinds in this order, and any other kind is discarded.
    /// </summary>
    public static readonly IReadOnlyList<string> Sequence = ["route", "access", "transfer", "retreat"];
    public const string OutcomeSuccess = "success", OutcomeFail = "fail", OutcomeAbort = "abort", OutcomePaid = "already_paid";

    /// <summary>
    /// The prefix match ignores case, so "Fragment_x" also counts.
    /// </summary>
    public static bool IsFragment(string name) => name.StartsWith("fragment_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Name and Kept are concatenated with no separator, and items are joined by "|". For example,
    /// operation "a" at tick 5 with loot "x" kept gives "a/5/xTrue".
    /// </summary>
    public static string LootKey(AlphaResultDto result) => result.OperationId + "/" + result.Tick + "/" + string.Join("|", result.Loot.Select(l => l.Name + l.Kept));

    /// <summary>
    /// Outcome keys are matched case-sensitively, and any unknown value gets the generic label.
    /// </summary>
    public static string OutcomeLabel(string outcome) => outcome switch
    {
        OutcomeSuccess => "GESICHERT",
        OutcomeFail => "FEHLSCHLAG",
        OutcomeAbort => "ABBRUCH",
        OutcomePaid => "BEREITS AUSGEZAHLT",
        _ => "ERGEBNIS",
    };

    public static string OutcomeColor(string outcome) => outcome switch
    {
        OutcomeSuccess => "a3e9c4",
        OutcomeFail => "e4455f",
        OutcomeAbort => "e6a23c",
        OutcomePaid => "8aa0b3",
        _ => "e8eef4",
    };

    /// <summary>
    /// Unknown kinds are shown upper-cased instead of being dropped.
    /// </summary>
    public static string EventLabel(string kind) => kind switch
    {
        "route" => "ROUTE",
        "access" => "ZUGRIFF",
        "transfer" => "TRANSFER",
        "retreat" => "RÜCKZUG",
        _ => kind.ToUpperInvariant(),
    };

    /// <summary>
    /// The placeholder has Incomplete set to true, so the card can mark the step as unobserved.
    /// </summary>
    public static AlphaEventDto Missing(string kind) =>
        new(kind, "Keine aufgezeichnete Lage aus diesem Einsatz.", "Dieser Schritt wurde nicht beobachtet.", true);

    public static IReadOnlyList<AlphaEventDto> Ordered(IEnumerable<AlphaEventDto>? events)
    {
        // Ordinal comparison matches the default string equality used by Sequence.Contains, so a
        // kind such as "Route" is rejected at the check below.
        var by = new Dictionary<string, AlphaEventDto>(Ordinal);
        // A null input is treated as empty, which yields four Missing placeholders.
        foreach (var value in events ?? Array.Empty<AlphaEventDto>())
        {
            if (!Sequence.Contains(value.Kind))
            {
                continue;
            }
            by.TryAdd(value.Kind, value);
        }
        // TryAdd keeps the first event of each kind, and later duplicates are ignored. The result
        // always has four entries.
        return Sequence.Select(kind => by.TryGetValue(kind, out var value) ? value : Missing(kind)).ToArray();
    }

    /// <summary>Converts the saved snapshot.</summary>
    public static AlphaResultDto FromSave(AlphaResultSave save) => new(
        save.Outcome, save.Headline, save.ContractId, save.ContractTitle, save.OperationId,
        save.Reward, save.Reputation, save.Loss, save.Contributed, save.Contribution,
        (save.Loot ?? Array.Empty<AlphaLootSave>()).Select(l => new AlphaLootDto(l.Kind, l.Name, l.Destination, l.Kept)).ToArray(),
        (save.Unlocks ?? Array.Empty<AlphaUnlockSave>()).Select(u => new AlphaUnlockGainDto(u.Id, u.Title)).ToArray(),
        Ordered((save.Events ?? Array.Empty<AlphaEventSave>()).Select(e => new AlphaEventDto(e.Kind, e.Fact, e.Note, e.Incomplete))),
        save.BottleneckFact, save.BottleneckNote, save.HistoryIncomplete, save.AlreadyClaimed,
        save.Next is null ? null : new AlphaNextStepDto(save.Next.Title, save.Next.Detail, save.Next.OpenApp, save.Next.Command),
        save.Tick);

    /// <summary>
    /// Events are written in their stored order without re-running Ordered, and FromSave normalizes
    /// them again on load. Unlike FromSave, Loot, Unlocks and Events are read here without a null
    /// fallback.
    /// </summary>
    public static AlphaResultSave ToSave(AlphaResultDto dto) => new(
        dto.Outcome, dto.Headline, dto.ContractId, dto.ContractTitle, dto.OperationId,
        dto.Reward, dto.Reputation, dto.Loss, dto.Contributed, dto.Contribution,
        dto.Loot.Select(l => new AlphaLootSave(l.Kind, l.Name, l.Destination, l.Kept)).ToArray(),
        dto.Unlocks.Select(u => new AlphaUnlockSave(u.Id, u.Title)).ToArray(),
        dto.Events.Select(e => new AlphaEventSave(e.Kind, e.Fact, e.Note, e.Incomplete)).ToArray(),
        dto.BottleneckFact, dto.BottleneckNote, dto.HistoryIncomplete, dto.AlreadyClaimed,
        dto.Next is null ? null : new AlphaNextStepSave(dto.Next.Title, dto.Next.Detail, dto.Next.OpenApp, dto.Next.Command),
        dto.Tick);

    public static AlphaResultDto FromLegacyReport(string report, long tick = 0)
    {
        // The headline is the first non-empty trimmed line. If the report has no such line, the
        // whole report string is used as the headline.
        var lines = report.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var headline = lines.FirstOrDefault() ?? report;
        // Checks run in this order, so "BEREITS ABGERECHNET" (the headline MarkClaimed writes)
        // wins over every other phrase. A headline matching none of the phrases becomes an abort.
        var outcome = headline.Contains("BEREITS ABGERECHNET", StringComparison.OrdinalIgnoreCase) ? OutcomePaid
            : headline.StartsWith("EINSATZ GESICHERT", StringComparison.OrdinalIgnoreCase) || headline.Contains("AUTOMATISCH ABGERECHNET", StringComparison.OrdinalIgnoreCase) ? OutcomeSuccess
            : headline.StartsWith("AUFGEFLOGEN", StringComparison.OrdinalIgnoreCase) || headline.Contains("abgelaufen", StringComparison.OrdinalIgnoreCase) || headline.Contains("aufgedeckt", StringComparison.OrdinalIgnoreCase) ? OutcomeFail
            : OutcomeAbort;
        // This takes the first digit run after the first '+'. For example, "EINSATZ GESICHERT +450
        // CR" gives 450. Without a '+' the scan starts at the beginning of the headline.
        var reward = ParseAmount(headline, '+');
        var loss = 0;
        foreach (var line in lines)
        {
            // The '\0' sign scans from the line start, so "Verlust: 120 CR" gives 120. If several
            // loss lines exist, the last one wins.
            if (line.StartsWith("Verlust:", StringComparison.OrdinalIgnoreCase)) loss = ParseAmount(line, '\0');
        }
        // Reward is kept only for success or already-paid, and reputation is 2 only on success.
        // Ids and titles stay empty, and history is flagged incomplete.
        return new AlphaResultDto(
            outcome, headline, "", "", "", outcome is OutcomeSuccess or OutcomePaid ? reward : 0,
            outcome == OutcomeSuccess ? 2 : 0, loss, false,
            "Kein belegter Beitrag in diesem älteren Stand.", Array.Empty<AlphaLootDto>(), Array.Empty<AlphaUnlockGainDto>(),
            Ordered(null).Select(e => e with { Note = "HISTORIE UNVOLLSTÄNDIG" }).ToArray(),
            null, "KEINE BELEGTE ENGPASSLAGE", true, outcome == OutcomePaid, null, tick);
    }

    /// <summary>
    /// The reward stays for display, but reputation and loss are zeroed, so a repeated claim shows
    /// no new gain.
    /// </summary>
    public static AlphaResultDto MarkClaimed(AlphaResultDto previous) => previous with
    {
        Outcome = OutcomePaid,
        Headline = "EINSATZ BEREITS ABGERECHNET / Dieser Anteil wurde schon ausgezahlt; der Kontostand bleibt unverändert.",
        AlreadyClaimed = true,
        Reward = previous.Reward,
        Reputation = 0,
        Loss = 0,
    };

    /// <summary>
    /// Candidates are checked by priority: the tier-2 CPU first, then the cheapest affordable
    /// unlocked part not yet owned, then the first open contract, then the first locked feature,
    /// and finally the collection.
    /// </summary>
    public static AlphaNextStepDto Suggest(Player player, GameState state, IReadOnlyList<AlphaUnlockGainDto> gained)
    {
        var unlocks = Unlocks.ToDto(player, state);
        // Without a rig the owned set is empty, and model names are compared case-insensitively.
        var owned = player.Rig?.All.Select(p => p.Model).ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One concrete equipment opportunity keeps the route visible, but never implies a promised win.
        var rig2 = Unlocks.Check(player, "rig.tier2", state).Allowed;
        var tier2 = RigCatalog.Find("cpu-4");
        // All four conditions must hold: unlocked, listed in the catalog, affordable and not
        // already owned.
        if (rig2 && tier2 is not null && player.Money >= tier2.Price && !owned.Contains(tier2.Model))
        {
            // The "Gerade freigeschaltet" wording is used only when this unlock was gained in the
            // current operation.
            var fresh = gained.Any(g => g.Id == "rig.tier2");
            return new AlphaNextStepDto(
                tier2.Name + " kaufen",
                (fresh ? "Gerade freigeschaltet. " : "Freigeschaltet und bezahlbar. ")
                + $"Kauf für {tier2.Price} CR landet im Lager; Einbau zeigt Vorher/Nachher. Kein garantierter Erfolgsweg.",
                "Rig", null);
        }
        // A part whose feature id is empty needs no unlock. OrderBy is stable, so parts with equal
        // prices keep their catalog order.
        var offer = RigCatalog.Parts
            .Where(part => part.ForSale && player.Money >= part.Price && !owned.Contains(part.Model))
            .Where(part => { var need = Unlocks.FeatureForPart(part.Model); return need.Length == 0 || Unlocks.Check(player, need, state).Allowed; })
            .OrderBy(part => part.Price)
            .FirstOrDefault();
        if (offer is not null)
        {
            var fresh = gained.Any(g => g.Id == Unlocks.FeatureForPart(offer.Model));
            return new AlphaNextStepDto(
                offer.Name + " kaufen",
                (fresh ? "Gerade freigeschaltet. " : "Freigeschaltet und bezahlbar. ")
                + $"Kauf für {offer.Price} CR landet im Lager; Einbau zeigt Vorher/Nachher. Kein garantierter Erfolgsweg.",
                "Rig", null);
        }
        // The first contract in catalog order is chosen if it meets the job count and has not been
        // credited yet.
        var contract = OnlineAlpha.Contracts.FirstOrDefault(c => player.Jobs.Done >= c.RequiredJobs && !player.Progress.CreditedContracts.Contains(c.Id));
        if (contract is not null) return new AlphaNextStepDto(contract.Title, "Nächster erlaubter Auftrag. Die öffentliche Karte bleibt ohne Einsatz nutzbar.", "Einsatz", null);
        var locked = unlocks.Features.FirstOrDefault(f => !f.Unlocked);
        // Feature ids starting with "crew" point to the Crew app, and all others point to Rig.
        if (locked is not null) return new AlphaNextStepDto(locked.Title, locked.NextAction, locked.Id.StartsWith("crew", StringComparison.Ordinal) ? "Crew" : "Rig", null);
        return new AlphaNextStepDto("Sammlung öffnen", "Funde, Materialien und Kosmetik liegen in der Sammlung und im Lager.", "Sammlung", null);
    }

    /// <summary>Only directly observed process facts are surfaced as cause.</summary>
    public static string? BottleneckFact(HackProcess proc, Player player, NetworkNode? node)
    {
        // A rack-hosted process is reported as a rack bottleneck before any rate or load check.
        if (!string.IsNullOrEmpty(proc.HostedOn)) return "ENGPASS / RACK";
        if (proc.Kind is ProcessKind.Download or ProcessKind.Upload)
        {
            var port = proc.Kind == ProcessKind.Upload ? player.Laptop.UploadSpeed : player.Laptop.DownloadSpeed;
            var cap = node?.Bandwidth ?? 0;
            // The 0.01 tolerance absorbs rounding. With port 10, rate 6 and a node bandwidth above
            // 0, the target line is the limit. With rate 9.995, 9.995+0.01 is at least 10, so the
            // own line is the limit.
            if (cap > 0 && proc.RateMb + 0.01 < port) return "ENGPASS / ZIEL-LEITUNG";
            if (port > 0 && proc.RateMb + 0.01 >= port) return "ENGPASS / EIGENE LEITUNG";
            // This is reached when the node has no known bandwidth and the rate stays below a
            // non-zero port, or when the port speed is 0.
            return null;
        }
        // Math.Max treats a capacity of 0 as 1. The CPU check runs before the RAM check, so CPU
        // wins when both loads are full.
        if (proc.CpuLoad >= Math.Max(1, player.Laptop.Cpu)) return "ENGPASS / CPU";
        if (proc.RamLoad >= Math.Max(1, player.Laptop.Ram)) return "ENGPASS / RAM";
        return null;
    }

    /// <summary>
    /// The keys must match the strings returned by BottleneckFact exactly. A null or unknown fact
    /// yields null.
    /// </summary>
    public static string? BottleneckNote(string? fact) => fact switch
    {
        "ENGPASS / ZIEL-LEITUNG" => "Die beobachtete Rate lag unter der eigenen Leitung; das Ziel begrenzte den Transfer.",
        "ENGPASS / EIGENE LEITUNG" => "Die beobachtete Rate entsprach der eigenen Leitung.",
        "ENGPASS / RACK" => "Der Transfer lief über das Rack.",
        "ENGPASS / CPU" => "Die CPU-Last des Prozesses belegte die verfügbaren Kerne.",
        "ENGPASS / RAM" => "Der Arbeitsspeicher des Prozesses belegte das verfügbare RAM.",
        _ => null,
    };

    /// <summary>
    /// The before set should come from UnlockedIds, which compares ids case-insensitively.
    /// </summary>
    public static IReadOnlyList<AlphaUnlockGainDto> Gained(IReadOnlySet<string> before, Player player, GameState state) =>
        Unlocks.ToDto(player, state).Features.Where(f => f.Unlocked && !before.Contains(f.Id)).Select(f => new AlphaUnlockGainDto(f.Id, f.Title)).ToArray();

    public static HashSet<string> UnlockedIds(Player player, GameState state) =>
        Unlocks.ToDto(player, state).Features.Where(f => f.Unlocked).Select(f => f.Id).ToHashSet(OrdinalIgnoreCase);

    /// <summary>
    /// In the support branch, securedOwn is ignored. Outside it, a secured own fragment takes
    /// precedence over the contributed flag.
    /// </summary>
    public static string ContributionLabel(bool support, bool contributed, string kind, bool securedOwn)
    {
        if (support)
        {
            if (!contributed) return "Kein zählbarer Support-Beitrag.";
            return kind switch { "trace" => "Trace gedeckt.", "handoff" => "Zugang übergeben.", "transfer" => "Transfer übernommen.", _ => "Support-Beitrag geleistet." };
        }
        if (securedOwn) return "Eigenes Fragment gesichert.";
        return contributed ? "Beitrag geleistet." : "Kein zählbarer Beitrag.";
    }

    /// <summary>Parses a compact amount only for the old-report fallback; newer cards use exact save fields.</summary>
    private static int ParseAmount(string text, char sign)
    {
        // A sign of 0, or a sign that is missing from the text, starts the scan at index 0.
        var from = sign == 0 ? 0 : text.IndexOf(sign);
        if (from < 0) from = 0;
        // Only the first contiguous digit run is read, so "1.200" gives 1. A run too large for int
        // fails TryParse and returns 0.
        var digits = new string(text[from..].SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out var value) ? value : 0;
    }
}
