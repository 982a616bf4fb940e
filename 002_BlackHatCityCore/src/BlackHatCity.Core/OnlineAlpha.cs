/*
 * Builds and holds the session's Alpha desks and a shared index of instanced nodes. The
 * constructor passes each desk the state and, where needed, callbacks: Index and Forget add or
 * remove nodes in Instanced by node Id, and Dirty raises Changed. Operations also gets the yard,
 * so the yard is built first.
 */
namespace BlackHatCity.Core;

/// <summary>Die Online-Alpha: die Auftragsliste des Kollektivs und die Desks der Session an einem Ort.
/// Knoten, die Reviere und Rival-Matches selbst anlegen, stehen im Index <see cref="Instanced"/>.</summary>
public sealed class OnlineAlpha
{
    /// <summary>Die Aufträge des Nightschool-Kollektivs.</summary>
    public static IReadOnlyList<AlphaContract> Contracts { get; } =
    [
        new("signal", "Das erste Signal", "Ein Archivserver hält ein Fragment, das das Kollektiv braucht. Hol fragment_1.bin und zieh dich sauber zurück.", 300, 1, 8, false, 0, false),
        new("mesh", "Das Wartungsnetz", "Hinter dem Mitarbeiter-Gateway liegt ein Belegserver. Finde einen Hop ins Intranet und sichere den Beleg.", 450, 2, 12, false, 1, false),
        new("vault", "Das Register", "Ein verschlüsseltes Register auf einem gut bewachten Server. Knacken, sichern, verschwinden.", 600, 3, 16, true, 1, false),
        new("update", "Die Korrektur", "Leg eine bereitgestellte Korrektur auf einem Ablageserver ab.", 400, 2, 4, false, 1, false, "einschleusen"),
        new("akte", "Die Mietakte", "Ein Mietkonto soll auf null stehen. Ändere nur das eine Feld im Datensatz.", 400, 2, 2, false, 1, false, "manipulieren"),
        new("spur", "Die Spur", "Wer hat die Freigabe erteilt? Die Antwort steckt in zwei Systemen.", 450, 2, 2, false, 1, false, "ermitteln"),
        new("zwei", "Zwei Wege", "Derselbe Beleg, zwei Wege hinein: laut und schnell oder leise und langsam.", 500, 3, 8, false, 1, false),
        new("crew", "Fragmente im Verbund", "Ein Crew-Auftrag: jedes Mitglied sichert sein eigenes Fragment.", 800, 3, 8, false, 1, true),
    ];

    public OnlineAlpha(GameState state)
    {
        // Adding a node whose Id is already indexed replaces the earlier entry.
        void Index(NetworkNode node) => Instanced[node.Id] = node;
        void Forget(string id) => Instanced.Remove(id);
        // Changed is read when Dirty runs, not when it is created, so handlers added after
        // construction still fire; with none, nothing happens.
        void Dirty() => Changed?.Invoke();
        // Bilanz, Licenses, Workshop and Yard get only the state and no change callback.
        Bilanz = new BilanzDesk(state);
        Licenses = new LicenseDesk(state);
        Workshop = new RigWorkshop(state);
        Yard = new HostYard(state);
        // Sammlung and Risiko only report changes; Reviere, Rival and Operations also add and
        // remove instanced nodes.
        Sammlung = new SammlungDesk(state, Dirty);
        Risiko = new RisikoDesk(state, Dirty);
        Reviere = new Reviere(state, Index, Forget, Dirty);
        Rival = new RivalOps(state, Index, Forget, Dirty);
        Operations = new AlphaOperations(state, Yard, Index, Forget, Dirty);
    }

    /// <summary>Meldet jede Änderung eines Desks (für das Speichern).</summary>
    public event Action? Changed;

    /// <summary>
    /// Keyed by node Id with exact case, unlike World.Nodes, which uses the IP and ignores case.
    /// </summary>
    public Dictionary<string, NetworkNode> Instanced { get; } = new(StringComparer.Ordinal);
    public RivalOps Rival { get; }
    public Reviere Reviere { get; }
    public BilanzDesk Bilanz { get; }
    public LicenseDesk Licenses { get; }
    public RigWorkshop Workshop { get; }
    public HostYard Yard { get; }
    public SammlungDesk Sammlung { get; }
    public RisikoDesk Risiko { get; }
    public AlphaOperations Operations { get; }

    /// <summary>
    /// True exactly when Operations.Scope returns an id for the player.
    /// </summary>
    public bool BusyWithOperation(string playerId) => OperationScope(playerId) is not null;

    /// <summary>Die Id der Operation, an der der Spieler gerade teilnimmt.</summary>
    public string? OperationScope(string playerId) => Operations.Scope(playerId);
}
