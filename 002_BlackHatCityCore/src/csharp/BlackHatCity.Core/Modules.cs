namespace BlackHatCity.Core;

/// <summary>A module design (O21 slice 1). Catalogue data, not player state: the Player records what the
/// rig owns and what is plugged in; the catalogue lets the API describe a module it only holds the id of.
/// Modules are C01 license instances, so this file never names a concrete card kind.</summary>
/// <param name="Quiet">A learned property of the parts rather than a trait of the operator: a stealthy
/// scan leaves no trace mark of its own.</param>
/// <param name="Material">The battlefield resource needed on top of the credits, or null when the part is
/// a guaranteed cut. The asymmetry is the product, not an inconvenience: a common part never gates
/// anyone, a salvaged one is what makes a stranded hacker bid CR up for a code he cannot buy clean.</param>
public sealed record ModuleDefinition(string Id, string Name, string Benefit,
    int ScanReach, bool Quiet, int Price, string? Material, int MaterialCost, bool Blueprint, int Version,
    string Family = "scanner", string Problem = "", string Downside = "", string Source = "", string Duplicates = "")
{
    /// <summary>True when the part can always be bought. Derived rather than stored: a null Material is the
    /// whole rule, so the flag could only ever disagree with it (S4 §2.5 makes that drift impossible).</summary>
    public bool Guaranteed => Material is null;
}

public static class ModuleCatalog
{
    /// <summary>The two materials the modules bid for. Resources, not modules.</summary>
    public const string DataCore = "datenkern";
    public const string Signature = "signatur";
    public const string CosmeticCase = "gehaeuse-carbon";
    public const string LogFilter = "log-filter";
    public const int Slots = 2;

    /// <summary>The three shipped modules. Material and MaterialCost are still the pre-slice-2 values: the
    /// task keeps partial cheaper while salvage replaces the material cost, and the catalogue is where that
    /// rebalance lands.</summary>
    public static readonly IReadOnlyList<ModuleDefinition> Modules = new[]
    {
        new ModuleDefinition("scan-fein", "Fein-Scanner",
            "Scan ohne Spur (leise), eine Nachbarschaftsstufe.",
            1, true, 300, Material: null, MaterialCost: 0, Blueprint: false, Version: 1),
        new ModuleDefinition("scan-rausch", "Rausch-Scanner",
            "Scan deckt zwei Nachbarschaftsstufen auf (schneller), erhöht die Spur.",
            2, false, 400, Material: DataCore, MaterialCost: 1, Blueprint: true, Version: 1),
        // Log Filter — O34's family is the first of the plan's future nine, added as design data beside the
        // scanners.
        new ModuleDefinition("log-filter", "Log-Filter",
            "Wipe hebt die Log-Stufe um eins (höchstens unwiederbringlich).",
            1, false, 350, Material: Signature, MaterialCost: 1, Blueprint: true, Version: 1,
            Family: "logwerk",
            Problem: "Wipe entfernt eigene Logs, lässt sie unter Stufe 4 aber rekonstruierbar.",
            Downside: "Kein Scanbonus, kein Tempo. Kostet Signatur. Macht Wipe nicht schneller.",
            Source: "Bauplan nach einem eigenen Abschluss: 350 CR + 1× Signatur.",
            Duplicates: "Ein Build je Account (C02). Kein Lizenzklon; D03 bleibt das Nutzungsrecht."),
    };

    private static readonly Dictionary<string, ModuleDefinition> ById =
        Modules.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);

    public static ModuleDefinition? Find(string id) => ById.GetValueOrDefault(id);

    /// <summary>The name the player sees for a battlefield material.</summary>
    public static string MaterialName(string id) => id switch
    {
        DataCore => "Datenkern",
        Signature => "Signatur",
        _ => id,
    };
}

/// <summary>The Modules panel (O21 slice 1) and its two baseline effects. A baseline rig owns both
/// shipped modules but plugs neither, so a brand-new hacker keeps the exact 0.4 scan trace and one-node
/// reach of today — the modules are opt-in gain, never a nerf (AC3).</summary>
public static class Loadout
{
    /// <summary>Trace of today's single-node scan (Scan.TraceAdd(1, 0.4)).</summary>
    public const double BaseScanTrace = 0.4;
    /// <summary>Trace of the Rausch-Scanner: a wider, faster read costs more of a hacker's silence.
    /// Invented, marked: the task fixes only the bump, not its size.</summary>
    public const double LoudScanTrace = 0.8;

    /// <summary>The deduplicated design families equipped, in slot order: an invalid bypass leftover can
    /// never double an effect (F3 §2.4), whatever it declared.</summary>
    public static IEnumerable<ModuleDefinition> Equipped(this Player p)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in p.ModuleSlots.Select(ModuleCatalog.Find).OfType<ModuleDefinition>())
            if (seen.Add(def.Family)) yield return def;
    }

    /// <summary>Nodes a scan reveals around the current position: the widest equipped reach, else the
    /// single node every rig has always had.</summary>
    public static int ScanReach(this Player p) =>
        p.Equipped().Select(m => m.ScanReach).DefaultIfEmpty(1).Max();

    /// <summary>A Fein-Scanner equipped means a silent scan.</summary>
    public static bool ScanQuiet(this Player p) => p.Equipped().Any(m => m.Quiet);
    public static bool HasLogFilter(this Player p) => p.Equipped().Any(m => m.Family == "logwerk");
    /// <summary>The wipe's shred level (O34): the learned LogDeleter plus the filter's one step, capped at
    /// unrecoverable. Derived rather than stored so only the design choice is state.</summary>
    public static int WipeShred(this Player p) => Math.Min(4, p.LogDeleterLevel + (p.HasLogFilter() ? 1 : 0));

    public static double ScanTrace(this Player p) =>
        p.ScanQuiet() ? 0.0 : p.ScanReach() >= 2 ? LoudScanTrace : BaseScanTrace;

    /// <summary>Whether a different variant of the same module family is already plugged — a second scanner
    /// whose effects would play chicken instead of adding up.</summary>
    public static bool Conflicts(this Player p, ModuleDefinition def) =>
        p.Equipped().Any(m => m.Family == def.Family
            && !m.Id.Equals(def.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Drops slots whose module is no longer owned, is past the rig's two, or duplicates a family
    /// already seen. Applied wherever a rig loads, because no earlier seam owns the two-module boundary:
    /// AddModule bounds growth, but bypass rewrites an invalid payload's declared slots. The wear pointer
    /// cannot name an unowned part either, since nothing else can remove one.</summary>
    public static void SanitizeSlots(this Player p)
    {
        var kept = new List<string>();
        var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in p.ModuleSlots)
        {
            var def = ModuleCatalog.Find(slot);
            if (def is null || !p.Modules.Contains(def.Id)) continue;
            if (kept.Count >= ModuleCatalog.Slots) break;
            if (!families.Add(def.Family)) continue;
            kept.Add(def.Id);
        }
        p.ModuleSlots.Clear();
        p.ModuleSlots.AddRange(kept);
        var worn = p.WornCosmetic;
        if (!string.IsNullOrEmpty(worn) && !p.Cosmetics.Contains(worn)) p.WornCosmetic = null;
        CardCatalog.Sanitize(p);
    }
}
