/*
 * Defines the collection catalogs (cosmetic themes, special cards and one crew project) as static
 * read-only lists of SammlungItem records, plus the persisted crew-project state and the DTOs sent
 * to the client. Each catalog builds its lookup once, at static initialization, from its Items
 * list, and matches ids case-insensitively. Cards affect play only through DecryptBonus and
 * DownloadBonus, which read the player's single equipped card. Sanitize clears an equipped card
 * the player does not own, so neither bonus can apply to it. Themes only add ids to the player's
 * Cosmetics collection and carry no gameplay effect.
 */
namespace BlackHatCity.Core;

/// <summary>Eintrag der Sammlung: Theme, Spezialkarte oder Crew-Projekt.</summary>
public sealed record SammlungItem(string Id, SammlungKind Kind, string Name, string Problem, string Benefit,
                                  string Downside, string Source, string Duplicates, int Price, string? Material,
                                  int MaterialCost, string Unlock);

/// <summary>Reines Gehäuse-Chrome: Theme um fertige Defensiv-Feedback-Farben. Kein
/// Scan-, Trace-, Wipe- oder Geldeffekt.</summary>
public static class ThemeCatalog
{
    /// <summary>
    /// These ids are repeated literally in Items and are used as exact patterns in Label.
    /// </summary>
    public const string Carbon = "gehaeuse-carbon", Night = "gehaeuse-nacht", Amber = "theme-bernstein";
    public static readonly IReadOnlyList<SammlungItem> Items =
    [
        new("gehaeuse-carbon", SammlungKind.Theme, "Carbon-Gehäuse",
            "Fortschritt nach dem ersten Build war nur eine Zahl, kein sichtbares Gehäuse.",
            "Dunkles Chrome an Desktop und Rahmen; Pflichtanzeigen bleiben lesbar.",
            "Kein Scan-, Trace- oder Geldbonus. Gegner sehen Zustände unabhängig vom Skin.",
            "Erstes Werkbank-Craft (C02).", "Einmal je Account. Ablegen ändert nichts am Besitz.", 0, null, 0, "build craft"),
        new("gehaeuse-nacht", SammlungKind.Theme, "Nacht-Gehäuse",
            "Crew-Identität fehlte jenseits der Kasse; Carbon ist an individuelles Craften gebunden.",
            "Tiefes Nacht-Chrome. Pflichtfarben für Trace, Credits und Akku bleiben.",
            "Kein Vorteil im Einsatz. Ersetzt keine Warnfarbe.",
            "Erste Spezialkarte oder Crew-Projekt labor-signatur.", "Einmal je Account. Kein Handel, kein zweites Exemplar.", 0, null, 0, "karte craft oder projekt claim"),
        new("theme-bernstein", SammlungKind.Theme, "Bernstein-Terminal",
            "Log-Filter-Build war unsichtbar, sobald das Modul steckte.",
            "Warmes Bernstein-Theme für Fenster und Desktop.",
            "Kein leiserer Wipe und keine Spuränderung durch das Theme selbst.",
            "Erstes Craften von log-filter.", "Einmal je Account. Theme ablegen behält die Freischaltung.", 0, null, 0, "build craft log-filter"),
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Items or it would read a
    /// null list. Lookup ignores case, so "GEHAEUSE-CARBON" counts as known.
    /// </summary>
    private static readonly HashSet<string> Known = Items.Select(i => i.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
    public static bool KnownId(string id) => Known.Contains(id);
    /// <summary>
    /// Constant patterns compare ordinally, so only exact lowercase ids get their display name. A
    /// null, empty or differently cased id falls through to "Standard".
    /// </summary>
    public static string Label(string id) => id switch
    {
        Night => "Nacht-Gehäuse", Amber => "Bernstein-Terminal", Carbon => "Carbon-Gehäuse", _ => "Standard",
    };

    public static void Grant(Player p, string id)
    {
        // Unknown ids are ignored silently, without an error.
        if (!KnownId(id)) return;
        p.Cosmetics.Add(id);
    }
}

/// <summary>Genau eine ausgerüstete Spezialkarte. Karten sind Rechenleistung oder
/// Zugriffshardware, niemals Akku-, DLC-, Scan- oder Tarnrabatt.</summary>
public static class CardCatalog
{
    public const string Analyse = "karte-analyse", Kanal = "karte-kanal";
    public static readonly IReadOnlyList<SammlungItem> Items =
    [
        new(Analyse, SammlungKind.Card, "Analysebeschleuniger",
            "Entschlüsseln auf dem Laptop ist langsam; ein Rechen-Rack braucht C03/C04 und bindet das einzige Profil.",
            "Laptop-Decrypt und Password-Break +2 Tempo, ohne das Rack umzustellen.",
            "Belegt den einzigen Kartenslot. Kein Scanbonus, kein Depot, keine Rack-Kapazität.",
            "Bauplan: 350 CR + 1× Signatur nach einem eigenen Abschluss.",
            "Ein Exemplar. Salvage zerlegt gegen 1× Signatur; erneutes Craften kostet erneut.", 350, "signatur", 1, "tool.karte-analyse"),
        new(Kanal, SammlungKind.Card, "Mehrkanal-Netzadapter",
            "Eine Leitung reicht für den Transfer, höhere NIC-Stufen sind teuer und C04-gestuft.",
            "+3 MB/s Download, solange die Karte steckt — ohne eine Netzkarte zu ersetzen.",
            "Bonus endet beim Herausnehmen. Kein C04-Überspringen, keine Upload-Änderung, kein Scan.",
            "Rezept: 450 CR nach einem eigenen Abschluss.",
            "Ein Exemplar. Salvage gibt 80 CR zurück; kein zweites gleichzeitiges Exemplar.", 450, null, 0, "tool.karte-kanal"),
    ];
    /// <summary>
    /// Built after Items for the same ordering reason as Known. ToDictionary throws if two ids
    /// differ only in case, so catalog ids must stay distinct ignoring case.
    /// </summary>
    private static readonly Dictionary<string, SammlungItem> ById = Items.ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns null for an unknown id instead of throwing.
    /// </summary>
    public static SammlungItem? Find(string id) => ById.GetValueOrDefault(id);
    /// <summary>
    /// One slot matches the model, since EquippedCard holds a single id.
    /// </summary>
    public const int Slots = 1;
    /// <summary>
    /// A null or empty EquippedCard means no card is worn. The match ignores case, so
    /// "KARTE-ANALYSE" still counts as wearing Analyse.
    /// </summary>
    public static bool Wears(Player p, string id) => p.EquippedCard is { Length: > 0 } c && c.Equals(id, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Wearing karte-analyse yields 2, and anything else yields 0. Only one card fits, so this
    /// bonus and DownloadBonus never both apply.
    /// </summary>
    public static int DecryptBonus(Player p) => Wears(p, Analyse) ? 2 : 0;
    public static int DownloadBonus(Player p) => Wears(p, Kanal) ? 3 : 0;
    /// <summary>Unvollständige/manipulierte Saves laufen legacy-sicher als nicht ausgerüstet weiter.</summary>
    public static void Sanitize(Player p)
    {
        // Ownership is tested with p.Cards.Contains, so that collection's comparer decides case
        // handling. An empty string is left in place, which Wears already treats as unequipped.
        if (p.EquippedCard is { Length: > 0 } c && !p.Cards.Contains(c)) p.EquippedCard = null;
    }
}

/// <summary>Nicht herstellbare Crew-Investition ohne Sicht- oder Roll-Vorteil.</summary>
public static class ProjectCatalog
{
    public const string Lab = "labor-signatur";
    /// <summary>
    /// Also passed as the item's Price, so the catalog entry shows the 600 CR target.
    /// </summary>
    public const int Goal = 600;
    public static readonly SammlungItem Item = new(Lab, SammlungKind.Project, "Signatur-Labor",
        "Signaturen sind der Engpass für herstellbare Lizenzen und die Analyse-Karte; Solo-D03 reicht selten für die Crew.",
        "Nach 600 CR Einlage kann jedes Mitglied einmal 1× Signatur und das Nacht-Gehäuse abholen.",
        "Keine Rack-, Unlock- oder Leistungsfreigabe. Späteinsteiger ohne Claim bleiben ohne Extra-Signatur.",
        "Owner/Admin startet; Mitglieder zahlen persönlich in den Projekttopf.",
        "Überzahl nach dem Ziel landet in der Crew-Kasse. Kein zweiter Claim, kein Materialklon.", Goal, "datenkern", 0, "crew.found");
}

/// <summary>Persistenter Status eines Crew-Projekts.</summary>
public sealed class CrewProject
{
    public required string CrewId { get; init; }
    public required string CatalogId { get; init; }
    /// <summary>
    /// Credits paid into the project pot so far.
    /// </summary>
    public int Pooled { get; set; }
    public bool Complete { get; set; }
    /// <summary>
    /// Ordinal sets: the same member id added twice is kept once, and ids that differ only in case
    /// count as different members.
    /// </summary>
    public HashSet<string> Claimed { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Contributors { get; } = new(StringComparer.Ordinal);
}

/// <summary>Detail-Sicht einer Spezialkarte für den Client.</summary>
public sealed record CardDto(string Id, string Name, string Benefit, string Downside,
                              int Price, bool Owned, bool Equipped, bool Buildable, string Reason);
/// <summary>
/// Owned and Worn are separate, so a theme can stay unlocked while not worn.
/// </summary>
public sealed record ThemeDto(string Id, string Name, bool Owned, bool Worn);
