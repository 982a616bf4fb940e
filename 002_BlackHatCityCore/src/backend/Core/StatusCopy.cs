/*
 * Holds the German status words shown to players as compile-time string constants, grouped by
 * area: connection, trace, target, console, router map, cards, debrief, co-op and arena. Nothing
 * here computes a value or triggers an action; callers pick a constant by name and display its
 * text. Because these are const fields, C# copies each value into the calling code at compile
 * time, so changing a text means rebuilding every project that uses it. Most entries are short
 * upper-case labels, and compound states join a category and a state with " / ".
 */
namespace BlackHatCity.Core;

/// Kanonische, switch-neutrale Statuswörter (17.E). Bleiben Copy-/Asset-only:
/// kein Befehl, kein Preis-/Verdachts-/Erfolgsauslöser. Die Normativliste ist überlappend
/// benannt (Verbindung/Trace/Ziel/Extraktion koexistieren, je verschiedenes Feld).
public static class StatusCopy
{
    // Verbindung (kanonische Versorgung)
    public const string UplinkOn = "UPLINK AKTIV";
    /// <summary>
    /// Offline, Connected and the later Disconnect and Online are separate constants with their own
    /// texts, and nothing here maps one to another, so the caller must choose the one that fits the
    /// state.
    /// </summary>
    public const string Offline = "OFFLINE";
    public const string Connected = "VERBUNDEN";
    public const string Transfer = "TRANSFER AKTIV";
    public const string Recon = "AUFKLÄRUNG";
    public const string Ready = "BEREIT";
    public const string Retreat = "RÜCKZUG";
    public const string Access = "ZUGANG";
    public const string Mission = "EINSATZ";

    // Trace / Verbindung (aktuelle, präzisere Wahrheit — leben NEBEN Connected)
    public const string Trace = "TRACE";
    /// <summary>
    /// These states share the "TRACE / " prefix of the bare Trace label above, so a label and its
    /// state read as one family; a new trace state should keep the same prefix.
    /// </summary>
    public const string TraceIdle = "TRACE / KEINE RÜCKVERFOLGUNG";
    public const string TraceActive = "TRACE / AKTIV";
    public const string TraceUnknown = "TRACE / LAGE UNBEKANNT";
    public const string LinkLive = "VERBINDUNG / LIVE";
    public const string LinkReady = "VERBINDUNG / BEREIT";
    public const string LinkUp = "VERBINDUNG / STEHT";

    // Ziel-/Router-Kopf
    public const string DirectRoute = "DIREKTE ROUTE";
    public const string LocalRig = "EIGENES RIG";
    public const string NoTarget = "KEIN ZIEL";

    // Zielstatus
    public const string Wanted = "FAHNDUNG";
    public const string Pending = "AUSSTEHEND";
    public const string Confirmed = "BESTÄTIGT";
    public const string Rejected = "ABGELEHNT";
    public const string NoKnownPath = "KEIN BEKANNTER WEG";
    public const string VerifiedUnreachable = "GEPRÜFT NICHT ERREICHBAR";

    // Konsole
    public const string Insight = "NEU";
    public const string Scan = "SCAN";
    public const string Decrypt = "ENTSCHLÜSSELUNG";
    public const string Logs = "LOGS";

    // Verbindungs-/Systemstatus
    public const string Disconnect = "GETRENNT";
    public const string Workstation = "ARBEITSPLATZ";
    public const string Gateway = "GATEWAY";
    public const string Archive = "ARCHIVSERVER";
    public const string FileServer = "DATEISERVER";
    public const string Suspicion = "VERDACHT";
    public const string Locating = "ORTUNG";

    // Routerkarte / Status (17.E)
    public const string TraceProgress = "TRACE / FORTSCHREITEND";
    /// <summary>
    /// TraceProgress keeps the "TRACE / " prefix so it groups with TraceIdle, TraceActive and
    /// TraceUnknown, while the other router-map texts are plain phrases without a category.
    /// </summary>
    public const string RouteBroken = "ROUTE UNTERBROCHEN";
    public const string LinkLost = "VERBINDUNG VERLOREN";
    public const string ProcessStopped = "PROZESS GESTOPPT";
    public const string Isolated = "ZIEL ISOLIERT";
    /// <summary>
    /// Each bottleneck constant names one limited resource after "ENGPASS / " (own line, target
    /// line, CPU, RAM, rack), and NeutralBottleneck further down is the text for when no bottleneck
    /// situation is recorded.
    /// </summary>
    public const string BottleneckLine = "ENGPASS / EIGENE LEITUNG";
    public const string BottleneckHost = "ENGPASS / ZIEL-LEITUNG";
    public const string BottleneckCpu = "ENGPASS / CPU";
    public const string BottleneckRam = "ENGPASS / RAM";
    public const string BottleneckRack = "ENGPASS / RACK";

    // Transfer
    public const string TransferInbound = "SICHERUNG";
    /// <summary>
    /// Transfer direction is carried by two distinct words rather than a "TRANSFER / " prefix,
    /// unlike the trace and link families.
    /// </summary>
    public const string TransferOutbound = "ABGABE";

    // Karten-/Aktionsstatus
    public const string Offer = "ANGEBOT";
    public const string Stash = "LAGER";
    public const string Fitted = "EINGEBAUT";
    public const string Locked = "GESPERRT";
    public const string Preview = "VORSCHAU";
    public const string Personal = "PERSÖNLICH";
    public const string CrewRight = "CREW";
    /// <summary>
    /// Reserved is the only card state in this group built with " / ", combining the reservation
    /// with the running operation in one label.
    /// </summary>
    public const string Reserved = "RESERVIERT / IM EINSATZ";
    public const string RackFree = "FREI";
    public const string Relay = "RELAY";
    public const string Compute = "RECHNEN";

    // UX-Patterns
    public const string Dropzone = "DEPOT";
    public const string Craft = "HERSTELLUNG";
    public const string MissingMats = "MATERIAL FEHLT";
    public const string StockFull = "LAGER VOLL";
    public const string Exclusive = "AUSSCHLUSS";
    public const string Debrief = "ERGEBNIS";
    /// <summary>
    /// DebriefSuccess, DebriefFail and DebriefAbort are the three outcome words under the Debrief
    /// heading, and DebriefHistory marks a result that was already paid out.
    /// </summary>
    public const string DebriefSuccess = "GESICHERT";
    public const string DebriefFail = "FEHLSCHLAG";
    public const string DebriefAbort = "ABBRUCH";
    public const string DebriefHistory = "BEREITS AUSGEZAHLT";
    public const string DebriefRoute = "ROUTE";
    public const string DebriefAccess = "ZUGRIFF";
    public const string DebriefTransfer = "TRANSFER";
    public const string HistoryMissing = "HISTORIE UNVOLLSTÄNDIG";
    public const string NeutralBottleneck = "KEINE BELEGTE ENGPASSLAGE";
    public const string Handoff = "ÜBERGEBEN";
    public const string Fact = "FAKT";
    public const string Explanation = "ERLÄUTERUNG";

    // Co-op-/Ping
    public const string HelpCall = "HILFERUF";
    public const string Support = "SUPPORT";
    public const string SupportLive = "UNTERSTÜTZUNG AKTIV";
    public const string Lead = "LEAD";
    public const string Online = "ONLINE";
    public const string Reconnect = "WIEDERVERBINDEN";
    public const string FragmentOpen = "FRAGMENT OFFEN";
    public const string OwnShare = "EIGENER BEITRAG";
    public const string SharedGoal = "GEMEINSAMES ZIEL";
    public const string NoPflicht = "KEIN PFLICHTFRAGMENT";
    public const string EqualTrace = "GLEICHES TRACE-RISIKO";
    public const string Seat = "PLATZ";
    public const string Budget = "BUDGET";
    public const string Cover = "DECKUNG";
    public const string DangerPing = "GEFAHR";

    // Arena: öffentliche Lobby, privates PvE, PvP nach Bestätigung.
    public const string ArenaPublic = "ÖFFENTLICH / SICHER";
    /// <summary>
    /// The first three arena texts follow the section comment's order of public lobby, private PvE
    /// and confirmed PvP, and ArenaJoin, ExposureLive and OpLive follow as open or running states.
    /// </summary>
    public const string ArenaPve = "PRIVATES PVE";
    public const string ArenaPvp = "PVP BESTÄTIGT";
    public const string ArenaJoin = "TEILNAHME OFFEN";
    public const string ExposureLive = "EXPOSITION LÄUFT";
    public const string OpLive = "EINSATZ LÄUFT";

    // Nie als Garantie formulieren (17.2).
    public const string NotClean = "UNGEPRÜFT · KEINE GARANTIERTE SAUBERKEIT";

    // Kanonische Leitwörter
    public const string LossCap = "VERLUSTOBERGRENZE";
    /// <summary>
    /// These guide words are single nouns with no prefix, unlike the compound states above.
    /// </summary>
    public const string Quarantine = "QUARANTÄNE";
    public const string Isolate = "ISOLATION";
    public const string Seize = "ÜBERNAHME";
    public const string Fallback = "AUSWEICH";
    public const string Veil = "TARNUNG";
    public const string Sensor = "SENSOR";
    /// <summary>
    /// The two entries after this one differ in form: NotClean joins two phrases with a middle dot,
    /// and ExposureStays is the only full mixed-case sentence in the class.
    /// </summary>
    public const string Defense = "ABWEHR";

    // Kanonische Formulierung: Trennen oder Schließen des Fensters ändert die Exposition nicht.
    public const string ExposureStays = "Getrennt oder Fenster zu ändert die Exposition nicht. Sie endet nur, wenn der Server sie beendet.";
}
