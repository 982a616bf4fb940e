/*
 * Decides whether a player may use a gated feature by comparing a fixed catalog of thresholds with
 * the player's credited operations, reputation and contract types, plus crew role for one entry.
 * Check builds every decision, and Allow, the part and module mappings, EffectiveValue, ToDto and
 * Describe all go through it. CreditPayout records new progress, and Migrate and SeedForTests feed
 * it. Ids in Progress.Granted skip every condition.
 */
namespace BlackHatCity.Core;

/// <summary>Freigaben C02P3: abgeschlossene eigene Aufträge und Ansehen statt Owner-Create.</summary>
public static class Unlocks
{
    /// <summary>
    /// Reported in the DTO and the Describe header, so clients can tell which catalog produced the
    /// view.
    /// </summary>
    public const int TableVersion = 1;
    /// <summary>
    /// Migrate treats completed-job ids that start with this prefix as paid operations and uses the
    /// rest of the id as the operation id. The match is ordinal and case-sensitive.
    /// </summary>
    private const string PaidPrefix = "alpha-paid:";
    /// <summary>
    /// A zero for Ops, Reputation or Contracts means that condition is never generated. An entry
    /// with all zeros and no crew flag is therefore allowed for everyone.
    /// </summary>
    private sealed record FeatureSpec(
        string Id, string Title, string Benefit, string NextAction,
        int Ops, int Reputation, int Contracts, bool NeedCrewAdmin = false);
    /// <summary>
    /// This order is the order of ToDto and Describe output. Ids must stay unique ignoring case,
    /// because ToDictionary throws on a duplicate key when ById is built.
    /// </summary>
    private static readonly FeatureSpec[] Catalog =
    [
        new("crew.found", "Crew gründen", "Eine dauerhafte Crew anlegen und andere einladen.",
            "Schließe einen Einsatz mit eigenem Beitrag sauber ab.", 1, 2, 0),
        new("crew.lead", "Crew-Leitung", "Leitung übernehmen. Eine Übergabe umgeht die Gründungssperre nicht.",
            "Dieselbe Voraussetzung wie Crew gründen, geprüft am Empfänger.", 1, 2, 0),
        new("rig.tier2", "Rig Stufe 2", "Erste bezahlte Teile: Kernel 4, Riegel 8, Platte 256, Leitung 9.",
            "Schließe Das erste Signal ab und gib sauber ab.", 1, 0, 0),
        new("rig.tier3", "Rig Stufe 3", "Mittlere Teile: Kernel 5, Riegel 10, Platte 384, Leitung 12.", "Zwei verschiedene Auftragstypen, drei Abschlüsse.", 3, 6, 2),
        new("rig.tier4", "Rig Stufe 4", "Hohe Teile: Kernel 6, Riegel 12, Platte 512, Leitung 15/18.", "Fünf Abschlüsse und zwei Auftragstypen (Playtest, nicht 15).", 5, 10, 2),
        new("tool.scan-fein", "Fein-Scanner", "Einsteigerwerkzeug: Scan ohne Spur, eine Nachbarschaftsstufe.",
            "Sofort baubar.", 0, 0, 0),
        new("tool.scan-rausch", "Rausch-Scanner", "Schneller, lauter Scan über zwei Nachbarschaftsstufen.",
            "Ein eigener Abschluss, dann Datenkern und Credits.", 1, 0, 0),
        new("tool.log-filter", "Log-Filter", "Wipe hebt die Log-Stufe; kein Scanbonus.", "Ein eigener Abschluss, dann Signatur und Credits.", 1, 0, 0),
        new("tool.karte-analyse", "Analysebeschleuniger", "Laptop-Decrypt schneller, ohne Rechen-Rack.", "Ein eigener Abschluss, dann Signatur und Credits.", 1, 0, 0),
        new("tool.karte-kanal", "Mehrkanal-Netzadapter", "+3 MB/s Download, solange die Karte steckt.", "Ein eigener Abschluss, dann Credits.", 1, 0, 0),
        new("infra.personal_rack", "Persönlicher Server", "Eigenes Rack: Relay, Rechnen oder Depot (C03).",
            "Zwei eigene Abschlüsse. Geschenktes Geld reicht nicht.", 2, 4, 0),
        new("infra.crew_server_admin", "Crew-Server verwalten",
            "Crew-Rack kaufen oder betreiben (C03-Bindung).",
            "Eigene Infrastrukturfreigabe plus Owner/Admin-Recht.", 2, 4, 0, NeedCrewAdmin: true),
    ];
    private static readonly Dictionary<string, FeatureSpec> ById =
        Catalog.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);

    public static UnlockDecision Check(Player player, string featureId, GameState? state = null)
    {
        // Unknown ids give a denied decision whose title echoes the requested id.
        if (!ById.TryGetValue(featureId, out var spec))
            return new UnlockDecision(featureId, false, featureId, "", "", [], "Unbekannte Freigabe.");
        // The lookup ignores case, but this test uses the catalog's spelling, so a grant stored
        // with other casing would not match. A granted feature returns allowed, with no conditions
        // and an empty reason.
        if (player.Progress.Granted.Contains(spec.Id))
            return new UnlockDecision(spec.Id, true, spec.Title, spec.Benefit, "", [], "");
        var conditions = new List<UnlockCondition>();
        if (spec.Ops > 0) conditions.Add(new UnlockCondition("qualified_ops", "Eigene Abschlüsse",
            spec.Ops, player.Progress.QualifiedOps));
        if (spec.Reputation > 0) conditions.Add(new UnlockCondition("reputation", "Ansehen",
            spec.Reputation, player.Reputation));
        if (spec.Contracts > 0) conditions.Add(new UnlockCondition("distinct_contracts",
            "Verschiedene Auftragstypen", spec.Contracts, player.Progress.CreditedContracts.Count));
        if (spec.NeedCrewAdmin)
        {
            // Without a state, a crew id, a matching crew or current membership, the role counts
            // as 0 of 1. A caller that omits state can never pass this condition.
            bool admin = state is not null && player.CrewId is { } cid
                && state.Crews.TryGetValue(cid, out var c) && c.IsMember(player.Id)
                && c.RoleOf(player.Id) is CrewRole.Owner or CrewRole.Admin;
            conditions.Add(new UnlockCondition("crew_role", "Crew-Recht Owner/Admin",
                1, admin ? 1 : 0));
        }
        // Each unmet condition becomes "Label current/required". For example, a player with one
        // credited op who asks for the personal rack gets "Eigene Abschlüsse 1/2".
        var missing = conditions.Where(c => !c.Met).Select(c => $"{c.Label} {c.Current}/{c.Required}").ToArray();
        bool allowed = missing.Length == 0;
        string reason = allowed ? "" : $"Noch nicht freigeschaltet: {spec.Title}. Es fehlt: {string.Join(", ", missing)}. {spec.NextAction}";
        return new UnlockDecision(spec.Id, allowed, spec.Title, spec.Benefit, spec.NextAction, conditions, reason);
    }
    public static bool Allow(Player player, string featureId, out string message, GameState? state = null)
    {
        var d = Check(player, featureId, state);
        // An allowed result clears the message, and a denied one passes on the decision's Missing
        // text.
        message = d.Allowed ? "" : d.Missing;
        return d.Allowed;
    }
    public static bool AllowPersonalRack(Player player, out string message, GameState? state = null) =>
        Allow(player, "infra.personal_rack", out message, state);
    /// <summary>
    /// State is not nullable here, unlike the rack helper, because the crew-role condition cannot
    /// be met without it.
    /// </summary>
    public static bool AllowCrewServerAdmin(Player player, GameState state, out string message) =>
        Allow(player, "infra.crew_server_admin", out message, state);

    /// <summary>
    /// Returns the rig tier that gates a part model, or "" when the model is unknown, not for sale,
    /// or at starter level. For a CPU, 3 or less is free, 4 needs rig.tier2 and 5 needs rig.tier3.
    /// Any other value falls to the default and needs rig.tier4. Slots other than CPU, RAM and
    /// storage use the last row.
    /// </summary>
    public static string FeatureForPart(string model)
    {
        var d = RigCatalog.Find(model);
        if (d is null || !d.ForSale) return "";
        return d.Slot switch
        {
            PartSlot.Cpu => d.Value switch { <= 3 => "", 4 => "rig.tier2", 5 => "rig.tier3", _ => "rig.tier4" },
            PartSlot.Ram => d.Value switch { <= 6 => "", 8 => "rig.tier2", 10 => "rig.tier3", _ => "rig.tier4" },
            PartSlot.Storage => d.Value switch { <= 128 => "", 256 => "rig.tier2", 384 => "rig.tier3", _ => "rig.tier4" },
            _ => d.Value switch { <= 6 => "", 9 => "rig.tier2", 12 => "rig.tier3", _ => "rig.tier4" },
        };
    }
    /// <summary>
    /// Only these three ids, compared after lowercasing, are gated; every other module returns ""
    /// and is treated as free.
    /// </summary>
    public static string FeatureForModule(string id) => id.ToLowerInvariant() switch
    {
        "scan-fein" => "tool.scan-fein",
        "scan-rausch" => "tool.scan-rausch",
        "log-filter" => "tool.log-filter",
        _ => ""
    };
    /// <summary>
    /// Items listed in PerformanceItems keep full value whatever the tiers, and ungated parts are
    /// always usable. Check runs without state, which is enough because no rig tier needs the crew
    /// condition.
    /// </summary>
    public static bool MayUsePerformance(Player player, PartItem item)
    {
        if (player.Progress.PerformanceItems.Contains(item.Id)) return true;
        string f = FeatureForPart(item.Model);
        return f.Length == 0 || Check(player, f).Allowed;
    }
    public static int EffectiveValue(Player player, PartSlot slot)
    {
        var rig = player.Rig;
        if (rig is null || !rig.Installed.TryGetValue(slot, out var item)) return StarterValue(slot);
        if (MayUsePerformance(player, item)) return item.Value;
        // Finds the highest value in this slot that the player may use; parts for which
        // FeatureForPart returns "" count as usable. Example: a CPU of value 6 is installed, only
        // rig.tier2 is unlocked and the catalog has CPUs of 3, 4, 5 and 6. Allowed is then 4, and
        // the result is min(6, 4) = 4.
        int allowed = RigCatalog.Parts.Where(d => d.Slot == slot && (FeatureForPart(d.Model).Length==0 || Check(player, FeatureForPart(d.Model)).Allowed)).Select(d => d.Value).DefaultIfEmpty(StarterValue(slot)).Max();
        return Math.Min(item.Value, allowed);
    }
    private static int StarterValue(PartSlot slot) => slot switch { PartSlot.Cpu => 3, PartSlot.Ram => 6, PartSlot.Storage => 128, _ => 6 };
    public static bool CreditPayout(Player player, string operationId, string? contractId)
    {
        // A blank id, or one already in CreditedOps, returns false and changes nothing, so one
        // operation is counted once.
        if (string.IsNullOrWhiteSpace(operationId)) return false; if (!player.Progress.CreditedOps.Add(operationId)) return false;
        if (!string.IsNullOrWhiteSpace(contractId)) player.Progress.CreditedContracts.Add(contractId);
        // RigWorkshop.Apply runs after the credit is recorded and is skipped when the player has
        // no rig.
        if (player.Rig is not null) RigWorkshop.Apply(player); return true;
    }
    public static void Migrate(Player player, GameState state)
    {
        // Paid jobs are credited without a contract, so they add operations but no contract types.
        // Running Migrate again does not count them twice.
        foreach (var id in player.Jobs.Completed) if (id.StartsWith(PaidPrefix, StringComparison.Ordinal)) CreditPayout(player, id[PaidPrefix.Length..], null);
        // Crew owners get founding and leadership as direct grants, whatever their current
        // progress.
        foreach (var crew in state.Crews.Values) if (crew.OwnerId == player.Id) { player.Progress.Granted.Add("crew.found"); player.Progress.Granted.Add("crew.lead"); }
        if (player.HasSoftware("own_relay")) player.Progress.Granted.Add("infra.personal_rack");
        // Records each installed gated part, so the parts the player already runs keep full value
        // through MayUsePerformance.
        var rig = player.Rig; if (rig is not null) foreach (var p in rig.Installed.Values) if (FeatureForPart(p.Model).Length>0) player.Progress.PerformanceItems.Add(p.Id);
    }
    public static UnlockViewDto ToDto(Player player, GameState? state = null) => new(TableVersion,
        player.Progress.QualifiedOps, player.Reputation,
        player.Progress.CreditedContracts.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
        Catalog.Select(spec =>
        {
            // Every catalog row is checked with the same state, so the crew-admin row can only
            // show as met when a state is given.
            var d = Check(player, spec.Id, state);
            return new UnlockFeatureDto(d.FeatureId, d.Title, d.Benefit, d.Allowed, d.NextAction,
                d.Conditions.Select(c => new UnlockConditionDto(c.Id, c.Label, c.Required, c.Current, c.Met)).ToArray(), d.Missing);
        }).ToArray());
    public static IReadOnlyList<string> Describe(Player player, GameState? state = null)
    {
        var d = ToDto(player, state);
        var lines = new List<string> { $"FREIGABEN v{d.TableVersion} / {d.QualifiedOps} Abschlüsse · {d.Reputation} Ansehen · Typen {string.Join(",", d.Contracts)}" };
        foreach (var f in d.Features)
        {
            string status = f.Unlocked ? "frei" : f.Missing;
            lines.Add($"{f.Title,-22} {f.Benefit} · {status}");
        }
        return lines;
    }
    public static void SeedForTests(Player player, int completions = 5, int reputation = 10, params string[] contracts)
    {
        player.Reputation = Math.Max(player.Reputation, reputation);
        // If i passes the last index, the last contract is reused. With the default list, i = 0..4
        // gives signal, mesh, vault, crew, signal.
        if (contracts.Length == 0) contracts = ["signal", "mesh", "vault", "crew", "signal"];
        // The loop starts at the current QualifiedOps, so a player already at completions gets
        // nothing. Op ids embed the player id and index, so CreditPayout rejects a repeated index.
        for (int i = player.Progress.QualifiedOps; i < completions; i++)
            CreditPayout(player, $"seed:{player.Id}:{i}", contracts[Math.Min(i, contracts.Length - 1)]);
    }
}
