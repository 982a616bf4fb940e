/*
 * Keeps a fixed list of cosmetic slots, each tagged with a category and a coverage state, and
 * derives progress from it. CountsAsDone is the single test that DoneCount, ReportsComplete and
 * any other caller share, so a slot needs both Applied coverage and a non-empty right before it
 * counts. Require and CoverageLabel let callers look up one slot and show its state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core;

/// VIS-20: six categories, 22 slots. A slot only counts as done when it is
/// applied and names a right; preview and open slots never count, and nothing
/// is reported as complete while any slot is not done.
public static partial class CommerceFx
{
    /// <summary>
    /// Recomputed from Slots on every read. Only three entries in the list have Applied coverage,
    /// so the result can be at most 3 until the list changes.
    /// </summary>
    public static int DoneCount => Slots.Count(CountsAsDone);

    /// <summary>
    /// Both conditions must hold. An Applied slot with an empty right string does not count, and
    /// neither does a slot with a right that is still PreviewOnly, OpenExtension or LaterCut.
    /// </summary>
    public static bool CountsAsDone(CosmeticSlot slot) =>
        slot.Coverage == CosmeticCoverage.Applied && slot.Right.Length > 0;

    /// <summary>
    /// With the current list this returns false, because 19 of the 22 entries are not Applied.
    /// Adding a slot that is not done keeps it false.
    /// </summary>
    public static bool ReportsComplete() => Slots.All(CountsAsDone);

    /// <summary>
    /// The match ignores case, so "Gehaeuse" finds "gehaeuse". First throws
    /// InvalidOperationException when no id matches, so callers must pass a listed id.
    /// </summary>
    public static CosmeticSlot Require(string id) =>
        Slots.First(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each coverage state other than Applied says "NICHT FERTIG" in its label. Any enum value not
    /// listed falls to the same wording, so a new state is never shown as done.
    /// </summary>
    public static string CoverageLabel(CosmeticCoverage coverage) => coverage switch
    {
        CosmeticCoverage.Applied => "ANGEWENDET",
        CosmeticCoverage.PreviewOnly => "VORSCHAU · NICHT FERTIG",
        CosmeticCoverage.OpenExtension => "OFFEN · NICHT FERTIG",
        CosmeticCoverage.LaterCut => "SPÄTER · NICHT FERTIG",
        _ => "NICHT FERTIG",
    };

    /// <summary>
    /// The ids must stay unique for Require to be unambiguous. Each entry's second value must match
    /// one of the strings in Categories exactly, or grouping by category will miss it.
    /// </summary>
    public static readonly IReadOnlyList<CosmeticSlot> Slots =
    [
        new("gehaeuse", "Gehäuse/Zubehör", "Carbon, Nacht, Bernstein", "ThemeCatalog: build craft / Karte oder Projekt / log-filter", CosmeticCoverage.Applied, "Vorschau und Anlegen am Gehäuse."),
        new("oberflaeche", "Gehäuse/Zubehör", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Keine Besitzregel. Nur beschriftete Vorschau."),
        new("kabel", "Gehäuse/Zubehör", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Keine Besitzregel. Nur beschriftete Vorschau."),
        new("sticker", "Gehäuse/Zubehör", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Keine Besitzregel. Nur beschriftete Vorschau."),
        new("beleuchtung", "Gehäuse/Zubehör", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Keine Besitzregel. Nur beschriftete Vorschau."),
        new("desktop", "Desktop/Terminal/Boot", "Carbon, Nacht, Bernstein", "Dieselben Theme-Rechte wie das Gehäuse", CosmeticCoverage.Applied, "Fenster und Desktop folgen dem getragenen Theme."),
        new("boot", "Desktop/Terminal/Boot", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Keine Boot-Besitzregel. Die Vorschau wird nicht abgespielt."),
        new("terminal-schrift", "Desktop/Terminal/Boot", "kein Schriftpaket", "", CosmeticCoverage.OpenExtension, "Bernstein färbt Fenster. Ein Schriftpaket hat keine Freigabe."),
        new("rack-skin", "Rack/Raum/Trophäen", "kein Rack-Skin", "", CosmeticCoverage.OpenExtension, "Rack-Kauf ist Funktion, kein kosmetisches Recht."),
        new("raum", "Rack/Raum/Trophäen", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Keine Raum-Besitzregel. Nur beschriftete Vorschau."),
        new("trophae", "Rack/Raum/Trophäen", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Keine Trophäen-Besitzregel. Nur beschriftete Vorschau."),
        new("projekt-deko", "Rack/Raum/Trophäen", "Labor-Abschluss", "CrewProject.Complete", CosmeticCoverage.Applied, "Dekoration nur nach bestätigtem Abschluss. Keine neue Schwelle."),
        new("emblem", "Crew/Profil", "neutraler Standard aus der Crew-Id", "", CosmeticCoverage.PreviewOnly, "Das Motiv ist kein erworbenes Emblem."),
        new("banner", "Crew/Profil", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Keine Banner-Besitzregel. Nur beschriftete Vorschau."),
        new("profilkarte", "Crew/Profil", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Keine Profilkarten-Besitzregel. Nur beschriftete Vorschau."),
        new("einsatztitel", "Crew/Profil", "kein Titel", "", CosmeticCoverage.OpenExtension, "Keine erfundene Schwelle und kein verdienter Titel."),
        new("website", "Website/Shop", "Blöcke Text, Visitenkarte, Depot, Shop", "", CosmeticCoverage.PreviewOnly, "Seite aus Spielblöcken. Kein Website-Theme als Besitz."),
        new("shopfront", "Website/Shop", "Shop-Block", "", CosmeticCoverage.PreviewOnly, "Shopfront zeigt Angebote. Kein separates Shop-Theme."),
        new("domain", "Website/Shop", "Spiel-Alias", "", CosmeticCoverage.OpenExtension, "Alias ist Funktion. Kein kosmetischer Domain-Skin."),
        new("produkt", "Website/Shop", "SiteAssetCatalog", "", CosmeticCoverage.PreviewOnly, "Nur erlaubte Katalogstücke. Kein externes Bild."),
        new("aktion", "Aktion", "neutrales Standardmotiv", "", CosmeticCoverage.PreviewOnly, "Einsatzablauf bleibt ohne Aktions-Skin. Warnfarbe bleibt."),
        new("sound", "Aktion", "kein Soundpaket", "", CosmeticCoverage.LaterCut, "Audio folgt in VIS-09 und zählt hier nicht als fertig."),
    ];

    /// <summary>
    /// These are the six category strings used by Slots, in the order they first appear there.
    /// Renaming one here means renaming it in every matching slot.
    /// </summary>
    public static readonly IReadOnlyList<string> Categories =
    [
        "Gehäuse/Zubehör",
        "Desktop/Terminal/Boot",
        "Rack/Raum/Trophäen",
        "Crew/Profil",
        "Website/Shop",
        "Aktion",
    ];
}
