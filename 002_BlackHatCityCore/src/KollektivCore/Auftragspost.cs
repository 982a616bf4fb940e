/*
 * Runs the collective's contract mail inside a player's mailbox: it writes offer, acceptance,
 * note, delivery, receipt and closure messages and moves each offer's status between open,
 * accepted, running, paid, declined and closed. Every thread key joins a contract id with the
 * player's completed-job count, so each completed job opens a new round and a new set of offers.
 * EnsureOffers keeps one offer per available contract for the current round and retires older open
 * or declined ones. Accept, Started and Paid call it before they look offers up. Describe and
 * Project render the same message list for the terminal and the client, and ToSave and Apply
 * persist it and restore the id counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core;

/// <summary>
/// Mail of the Nightschool collective: contract offers, acceptances, deliveries, payment receipts
/// and notes, kept in the player's mailbox.
/// </summary>
public static class Auftragspost
{
    /// <summary>
    /// Message kinds stored in AlphaMessage.Kind; Project only attaches contract actions to
    /// messages of KindOffer.
    /// </summary>
    public const string KindOffer = "offer";
    public const string KindAccepted = "accepted";
    public const string KindDelivery = "delivery";
    public const string KindReceipt = "receipt";
    public const string KindClosed = "closed";
    public const string KindNote = "note";

    /// <summary>
    /// Offer statuses; in this class only offer messages get a non-empty status, and every other
    /// kind keeps the empty default from Add.
    /// </summary>
    public const string StatusOpen = "open";
    public const string StatusAccepted = "accepted";
    public const string StatusRunning = "running";
    public const string StatusPaid = "paid";
    public const string StatusClosed = "closed";
    public const string StatusDeclined = "declined";

    /// <summary>
    /// Sender of every message the collective writes, and the fallback sender when a saved message
    /// has none.
    /// </summary>
    public const string Contact = "Rey Lindqvist / Nightschool Collective";
    /// <summary>Rey's single mailbox.</summary>
    public const string ContactAddress = "rey@nightschool.example";

    /// <summary>Stable thread of one contract round; a new round starts only after payment.</summary>
    public static string Thread(string contractId, int round) => $"{contractId}:{round}";

    /// <summary>
    /// Central constructor for all mail, used by every method that adds a message, so message ids
    /// stay unique only while Seq is never lowered.
    /// </summary>
    private static AlphaMessage Add(Player p, long tick, string thread, string kind, string from,
        string subject, string body, string? contract = null, string? op = null,
        string? attachment = null, int amount = 0, string status = "")
    {
        // Incremented before use, so an empty mailbox with Seq 0 produces "m1" as its first id.
        p.Mailbox.Seq++;
        // Delivery messages are written by the player, so they start read; every other kind
        // arrives unread.
        var message = new AlphaMessage
        {
            Id = $"m{p.Mailbox.Seq}", Thread = thread, Kind = kind, From = from,
            Subject = subject, Body = body, Tick = tick, ContractId = contract,
            OperationId = op, Attachment = attachment, Amount = amount, Status = status,
            Read = kind == KindDelivery
        };
        p.Mailbox.Messages.Add(message);
        return message;
    }

    /// <summary>
    /// A contract is available once the completed-job count reaches its RequiredJobs; crew
    /// contracts additionally need a CrewId that still exists in state.Crews.
    /// </summary>
    public static IEnumerable<AlphaContract> Available(Player p, GameState state) =>
        OnlineAlpha.Contracts.Where(c => p.Jobs.Done >= c.RequiredJobs
            && (!c.Crew || (p.CrewId is not null && state.Crews.ContainsKey(p.CrewId))));

    /// <summary>Ensure one offer per available contract per round. Returns whether anything changed.</summary>
    public static bool EnsureOffers(Player p, GameState state)
    {
        // Tracks whether any offer was retired or created, so callers can tell if the mailbox
        // changed.
        var changed = false;
        foreach (var contract in Available(p, state))
        {
            // Current-round thread, e.g. contract "signal" with 2 completed jobs gives "signal:2".
            var thread = Thread(contract.Id, p.Jobs.Done);
            // Older offers of the same contract count as stale only while they are open or
            // declined and not archived; accepted, running and paid ones from earlier rounds are
            // left as they are.
            foreach (var stale in p.Mailbox.Offers.Where(o => o.ContractId == contract.Id
                && o.Thread != thread && o.Status is StatusOpen or StatusDeclined && !o.Archived))
            {
                // Retiring closes, archives and marks the old offer read, so it leaves the inbox
                // and no longer gets accept or decline actions in Project.
                stale.Status = StatusClosed;
                stale.Archived = true;
                stale.Read = true;
                changed = true;
            }
            // An offer already in this thread blocks a duplicate, so repeated calls within one
            // round add nothing.
            if (p.Mailbox.Offer(thread) is not null) continue;
            // The offer carries the contract reward as its amount and starts open.
            Add(p, state.World.Tick, thread, KindOffer, Contact,
                "Angebot: " + contract.Title, OfferBody(contract, p.Jobs.Done),
                contract.Id, null, null, contract.Reward, StatusOpen);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Adds the newcomer introduction only for the "signal" contract when no job has been completed
    /// yet; then appends the contract's kind, reward, security level, proof size, encryption note
    /// and brief.
    /// </summary>
    private static string OfferBody(AlphaContract c, int done) =>
        (done == 0 && c.Id == "signal"
            ? "Du bist neu im Kollektiv. Ich vermittle die Arbeit; ausführen musst du sie selbst am eigenen Rechner.\n\n"
            : "")
        + $"{(c.Crew ? "Crew-Auftrag (2–4 Personen)" : "Persönlicher Auftrag")} · Honorar {c.Reward} CR · Sicherheitsstufe {c.Security} · Beleg {c.SizeMb} MB{(c.Encrypted ? ", verschlüsselt" : "")}\n\n"
        + c.Brief
        + "\n\nAnnehmen heißt noch nicht starten: Erst nach dem Start ist das Ziel instanziert und die Rückverfolgung scharf. Den Beleg schickst du mir als Antwort auf diese Nachricht; ich prüfe ihn und überweise dann.";

    /// <summary>Accept a contract offer by id. Does not start it or instantiate anything.</summary>
    public static (bool Ok, string Text) Accept(Player p, GameState state, string contractId)
    {
        // Contract ids match case-insensitively, so "SIGNAL" finds "signal".
        var contract = OnlineAlpha.Contracts.FirstOrDefault(
            c => c.Id.Equals(contractId, StringComparison.OrdinalIgnoreCase));
        if (contract is null)
            return (false, "Unbekannter Auftrag. Angebote stehen im Postfach (mail).");
        // The refusal text depends only on the Crew flag: crew contracts point to founding a crew,
        // the rest to finishing the first contract.
        if (!Available(p, state).Contains(contract))
            return (false, contract.Crew
                ? "Gründe zuerst im Crew-Fenster eine Crew."
                : "Schließe zuerst Das erste Signal ab.");
        // Creating offers first means the null-forgiving lookup below always finds an offer,
        // because the contract was just confirmed available.
        EnsureOffers(p, state);
        var offer = p.Mailbox.Offer(Thread(contract.Id, p.Jobs.Done))!;
        // Accepting twice succeeds without change, while running or paid offers refuse; a declined
        // offer falls through and can be accepted again.
        switch (offer.Status)
        {
            case StatusAccepted: return (true, contract.Title + " ist bereits angenommen. Starte den Einsatz, wenn du bereit bist.");
            case StatusRunning: return (false, contract.Title + " läuft bereits.");
            // Only one accepted offer at a time. A running offer does not count here; Started
            // returns other accepted offers to open.
            case StatusPaid: return (false, "Diese Runde ist abgerechnet; das nächste Angebot liegt im Postfach.");
        }
        // One accepted contract at a time.
        if (p.Mailbox.Offers.Any(o => o.Status == StatusAccepted && o.Thread != offer.Thread))
            return (false, "Du hast schon einen angenommenen Auftrag. Starte ihn oder lehne ihn ab (op decline).");
        // Accepting only changes the offer status and adds the reply mail; the operation itself is
        // started elsewhere and reported through Started.
        offer.Status = StatusAccepted;
        offer.Read = true;
        Add(p, state.World.Tick, offer.Thread, KindAccepted, Contact,
            "Angenommen: " + contract.Title, AcceptedBody(contract, p.Jobs.Done),
            contract.Id);
        // The returned text names the terminal command for starting, built from the contract id.
        return (true, contract.Title + " angenommen. Einstieg und Werkzeuge stehen in der Antwort im Postfach. " +
            "Einsatz starten: op start " + contract.Id + ".");
    }

    /// <summary>
    /// Chooses contract-specific instructions by id, with a generic crew text for any id not
    /// listed, and wraps them in the assignment greeting.
    /// </summary>
    private static string AcceptedBody(AlphaContract c, int done)
    {
        var steps = c.Id switch
        {
            "signal" =>
                "So läuft die Arbeit am Rechner:\n" +
                "1. Einstieg: Das Nightschool-Relay ist dein bekannter Hop. Setze es mit „route add [Relay-IP]“ oder auf der Karte, bevor du das Ziel anfasst.\n" +
                "2. Aufklärung: „scan [Ziel-IP]“ zeigt Dienste und Nachbarn. Der Archivserver spricht SSH auf Port 22.\n" +
                "3. Zugang: „exploit [Ziel-IP] 22“ öffnet den Dienst. Ab jetzt läuft die Rückverfolgung – die Leiste zeigt Verdacht und Ortung.\n" +
                "4. Dateien: „connect [Ziel-IP]“, dann „ls“. Sichere genau den Beleg fragment_1.bin mit „download fragment_1.bin“. Andere Dateien zählen nicht.\n" +
                "5. Rückzug: „wipe“ löscht deine Logs am Ziel, „disconnect“ trennt. Erst mit kalter Spur ist die Abgabe möglich.\n" +
                "6. Abgabe: Antworte im Postfach mit dem Beleg als Anhang (Terminal: op deliver fragment_1.bin).\n\n" +
                "Die Hilfe im Einsatzfenster wiederholt diese Schritte am jeweiligen Objekt. Du kannst sie jederzeit schließen.",
            "mesh" =>
                "Bekannt ist nur der öffentliche Einstieg (VPN-Tunnel). Ein Scan zeigt nur direkte Nachbarn: Service-PC oder Wartungsrelay. " +
                "Öffne einen Hop, setze ihn als letzten Routen-Hop und erst dann geht es zum Belegserver. " +
                "Das Seitenarchiv am Wartungsweg ist optional (+150 CR).",
            "vault" =>
                "Das Register ist verschlüsselt: „crack [Datei]“ nach dem Verbinden, dann Transfer. " +
                "Nutze das Relay vor dem Angriff; die Rückverfolgung ist hier doppelt so schnell.",
            "update" =>
                "Die Korrektur liegt schon auf deinem Rechner (korrektur.bin, siehe Dateien).\n" +
                "1. Einstieg: Setze das Nightschool-Relay mit „route add [Relay-IP]“ oder auf der Karte.\n" +
                "2. Aufklärung: „scan [Ziel-IP]“ zeigt den Ablageserver.\n" +
                "3. Zugang: „exploit [Ziel-IP] 22“ öffnet den Schreibzugang. Ohne ihn nimmt der Server nichts an.\n" +
                "4. Ablage: „connect [Ziel-IP]“, dann „upload korrektur.bin“. Die Datei ersetzt die alte an derselben Stelle.\n" +
                "5. Rückzug: „wipe“, „disconnect“. Erst mit kalter Spur ist die Abgabe möglich.\n" +
                "6. Abgabe: Antworte im Postfach mit korrektur.bin als Beleg (Terminal: op deliver korrektur.bin).",
            "akte" =>
                "Das Mietkonto liegt als Datensatz auf dem Ablageserver.\n" +
                "1. Einstieg: Relay setzen. 2. scan [Ziel-IP] zeigt den Server.\n" +
                "3. exploit [Ziel-IP] 22 öffnet den Schreibzugang. 4. connect [Ziel-IP], dann open mietkonto.dat (Felder ansehen).\n" +
                "5. set mietkonto.dat saldo 0 ändert nur dieses Feld. 6. wipe, disconnect, dann Abgabe (op deliver mietkonto.dat).\n" +
                "Fasse nur das geforderte Feld an; ein überholter Datensatz wird abgewiesen.",
            "spur" =>
                "Die Antwort steckt in zwei Systemen.\n" +
                "1. Relay setzen, scan [Relay-IP] deckt beide Systeme auf.\n" +
                "2. exploit + connect am ersten System, open freigaben.log lesen.\n" +
                "3. exploit + connect am zweiten System (Sitzungsserver), open protokoll.txt lesen.\n" +
                "4. Verbinde die Freigabe mit dem Namen im Protokoll und reiche ihn ein: op answer [Name].\n" +
                "5. wipe, disconnect, dann Abgabe (op deliver antwort). Der Download der ganzen Ablage hilft nicht.",
            "zwei" =>
                "Zwei Wege zum selben Beleg — du entscheidest.\n" +
                "LAUT: scan [Relay] zeigt die Vordertür (Service-PC). exploit + connect dort, route add [Vordertür], dann zum Ziel. Schnell, aber die Meldeanlage beschleunigt die Rückverfolgung.\n" +
                "LEISE: connect [Relay], open wartung.txt — das nennt die Hintertür. exploit + connect dort, route add [Hintertür], dann zum Ziel. Langsamer Einstieg, aber ruhiger.\n" +
                "Am Ziel: download fragment_1.bin sichern. Die Nebendatei (download nebendatei.bin) bringt +200 CR, kostet aber Zeit unter Rückverfolgung.\n" +
                "Danach wipe, disconnect, Abgabe (op deliver fragment_1.bin).",
            _ =>
                "Jedes Crew-Mitglied sichert das eigene Fragment und zieht sich sauber zurück. Erst dann kann jeder abgeben.",
        };
        // The closing line names the three ways to start and the twenty-minute window that begins
        // at start.
        return $"Gut. {c.Title} ist dir zugeteilt.\n\n{steps}\n\n" +
            $"Start über das Board, das Einsatzfenster oder „op start {c.Id}“. Das Zeitfenster (20 Minuten) beginnt erst mit dem Start.";
    }

    /// <summary>Decline an open or accepted offer of the current round.</summary>
    public static (bool Ok, string Text) Decline(Player p, GameState state, string contractId)
    {
        // Same case-insensitive lookup as in Accept, but no availability check and no EnsureOffers
        // call, so a missing current-round offer is reported as no open offer.
        var contract = OnlineAlpha.Contracts.FirstOrDefault(
            c => c.Id.Equals(contractId, StringComparison.OrdinalIgnoreCase));
        if (contract is null)
            return (false, "Unbekannter Auftrag.");
        var offer = p.Mailbox.Offer(Thread(contract.Id, p.Jobs.Done));
        // Only open or accepted offers of the current round can be declined; running, paid or
        // already declined offers refuse.
        if (offer is null || offer.Status is not (StatusOpen or StatusAccepted))
            return (false, "Kein offenes Angebot für diesen Auftrag.");
        offer.Status = StatusDeclined;
        offer.Read = true;
        // The note is added to the offer's own thread, so it reads as a reply to that offer.
        Add(p, state.World.Tick, offer.Thread, KindNote, Contact,
            "Abgelehnt: " + contract.Title,
            "Verstanden. Ich melde mich mit der nächsten Arbeit. Das Angebot kannst du im Terminal weiterhin mit op start annehmen.",
            contract.Id);
        return (true, contract.Title + " abgelehnt.");
    }

    /// <summary>Mark the offer of the current round as running; other accepted offers fall back to open.</summary>
    public static void Started(Player p, GameState state, AlphaContract contract, string operationId)
    {
        // Ensures the current-round offer exists before marking it, so starting without a prior
        // Accept still finds an offer when the contract is available.
        EnsureOffers(p, state);
        var offer = p.Mailbox.Offer(Thread(contract.Id, p.Jobs.Done));
        // When the contract is not available, no offer exists and nothing is recorded.
        if (offer is null) return;
        // Starting an offer that was open or declined first records the acceptance mail that
        // Accept would have written, so every run has its acceptance message.
        if (offer.Status != StatusAccepted)
        {
            offer.Status = StatusAccepted;
            offer.Read = true;
            Add(p, state.World.Tick, offer.Thread, KindAccepted, Contact,
                "Angenommen: " + contract.Title, AcceptedBody(contract, p.Jobs.Done),
                contract.Id);
        }
        // The operation id links the offer to the running operation; Project offers "deliver" only
        // when that id matches the client's running operation.
        offer.Status = StatusRunning;
        offer.OperationId = operationId;
        // Keeps the one-accepted rule: any other accepted offer returns to open once this one
        // runs.
        foreach (var other in p.Mailbox.Offers.Where(o => o.Status == StatusAccepted && o.Thread != offer.Thread))
            other.Status = StatusOpen;
    }

    /// <summary>Returns why the delivered file is not valid proof, or null when it is.</summary>
    public static string? CheckProof(Player p, string expected, string? targetName, string? file, bool secured)
    {
        // Checks run in order: no file chosen, wrong file name, then file not yet fully secured;
        // only when all pass is null returned.
        if (string.IsNullOrWhiteSpace(file))
            return "Wähle den Beleg aus: " + expected + ".";
        // The name comparison ignores case; the message differs depending on whether the wrong
        // file is on the player's machine at all.
        if (!file.Equals(expected, StringComparison.OrdinalIgnoreCase))
            return p.Inventory.ContainsKey(file)
                ? $"{file} ist nicht der angeforderte Beleg. Der Auftraggeber erwartet {expected} vom {targetName ?? "Ziel"}."
                : $"{file} liegt nicht auf deinem Rechner. Erwartet wird {expected} vom {targetName ?? "Ziel"}.";
        // Both the caller's secured flag and the expected file in the inventory are required;
        // either missing gives the not-yet-transferred message.
        if (!secured || !p.Inventory.ContainsKey(expected))
            return expected + " ist noch nicht vollständig übertragen. Sichere die Datei am " + (targetName ?? "Ziel") + " und ziehe dich zurück.";
        return null;
    }

    /// <summary>Record the delivery and payment of a round and offer the next work.</summary>
    public static void Paid(Player p, GameState state, AlphaContract contract, string operationId,
        string file, int amount, bool automatic, int roundBefore)
    {
        // Uses the round passed in rather than the current job count, so the receipt lands in the
        // paid round's thread even if the count has already moved on.
        var thread = Thread(contract.Id, roundBefore);
        var offer = p.Mailbox.Offer(thread);
        // A missing offer does not stop the delivery and receipt mails from being written.
        if (offer is not null)
        {
            offer.Status = StatusPaid;
            offer.OperationId = operationId;
        }
        // Automatic settlement (time window expired with proof secured) writes no delivery mail,
        // since the player sent nothing.
        if (!automatic)
            Add(p, state.World.Tick, thread, KindDelivery, p.Alias, "Beleg: " + contract.Title,
                "Anbei der Beleg " + file + " vom Zielsystem. Spur kalt, Verbindung getrennt.",
                contract.Id, operationId, file);
        // Lists the other contracts available now, e.g. "Title (300 CR)", for the receipt text;
        // the paid contract is excluded.
        var next = Available(p, state).Where(c => c.Id != contract.Id)
            .Select(c => $"{c.Title} ({c.Reward} CR)").ToArray();
        // The receipt body differs for automatic and manual settlement, then states the amount and
        // that the proof file is gone from the player's machine.
        var body = (automatic
                ? "Das Zeitfenster ist abgelaufen, der Beleg " + file + " war bereits gesichert. Ich habe die Arbeit abgerechnet."
                : "Beleg " + file + " geprüft: vollständig, vom richtigen System, keine Spur an dir.")
            + $"\n\nÜberwiesen: {amount} CR auf dein Konto. Der Beleg ist damit abgegeben und liegt nicht mehr auf deinem Rechner.\n\n"
            + (next.Length != 0
                ? "Nächste Arbeit liegt als eigenes Angebot im Postfach: " + string.Join(", ", next) + ". Investiere vorher in dein Rig, wenn du willst – Speicher und Leitung merkst du beim nächsten Transfer."
                : "Weitere Angebote folgen.");
        // The receipt carries the file as attachment and the paid amount.
        Add(p, state.World.Tick, thread, KindReceipt, Contact, "Zahlung: " + contract.Title, body,
            contract.Id, operationId, file, amount);
        // Creating offers last adds the next round's offers, including a fresh one for this
        // contract if it is still available.
        EnsureOffers(p, state);
    }

    /// <summary>Record an aborted run; the offer of the round reopens.</summary>
    public static void Closed(Player p, GameState state, AlphaContract contract, string operationId, string reason, int loss)
    {
        // Uses the current job count, since an aborted run does not complete a round.
        var thread = Thread(contract.Id, p.Jobs.Done);
        var offer = p.Mailbox.Offer(thread);
        // A running or accepted offer returns to open so it can be accepted again; paid or
        // declined offers keep their status.
        if (offer is not null && offer.Status is StatusRunning or StatusAccepted)
            offer.Status = StatusOpen;
        // The loss sentence appears only for a positive loss, e.g. loss 120 adds "Verlust: 120
        // CR.".
        Add(p, state.World.Tick, thread, KindClosed, Contact, "Abgebrochen: " + contract.Title,
            reason + "\n\n" + (loss > 0 ? $"Verlust: {loss} CR. " : "")
                + "Hardware und Software bleiben dir. Das Angebot bleibt offen – nimm es erneut an, wenn deine Spur kalt ist.",
            contract.Id, operationId);
    }

    /// <summary>
    /// Moves a message between inbox and archive; both directions also mark it read.
    /// </summary>
    public static (bool Ok, string Text) Archive(Player p, string id, bool archived)
    {
        var message = p.Mailbox.Find(id);
        if (message is null)
            return (false, "Keine Nachricht mit dieser Nummer.");
        // Archiving only hides the message from the inbox listing; offer status and the contract's
        // state are not touched.
        message.Archived = archived;
        message.Read = true;
        return (true, archived
            ? message.Subject + " archiviert. Annahme und Zahlung bleiben beim Auftrag."
            : message.Subject + " wiederhergestellt.");
    }

    /// <summary>
    /// Marks a message read and returns its sender, subject and body as one text for the terminal.
    /// </summary>
    public static (bool Ok, string Text) MarkRead(Player p, string id)
    {
        var message = p.Mailbox.Find(id);
        if (message is null)
            return (false, "Keine Nachricht mit dieser Nummer.");
        message.Read = true;
        return (true, $"{message.From}: {message.Subject}\n{message.Body}");
    }

    /// <summary>Text listing of the inbox or the archive, newest first.</summary>
    public static IReadOnlyList<string> Describe(Player p, bool archived)
    {
        // The first line is a header, which the empty check below relies on.
        var lines = new List<string> { archived ? "ARCHIV" : "POSTFACH" };
        // Newest tick first; messages sharing a tick are ordered by id as text, descending.
        foreach (var m in p.Mailbox.Messages.Where(m => m.Archived == archived)
            .OrderByDescending(m => m.Tick).ThenByDescending(m => m.Id))
            lines.Add($"{(m.Read ? " " : "*")} {m.Id,-4} {m.From} · {m.Subject}{(m.Kind == KindOffer ? " [" + m.Status + "]" : "")}");
        // A count of one means only the header was added, so no message matched.
        if (lines.Count == 1)
            lines.Add(archived ? "leer" : "Keine Nachrichten.");
        // The command hint line is always appended, even when the listing is empty.
        lines.Add("mail read [nr] · mail archive [nr] · op accept [auftrag] · op deliver [datei]");
        return lines;
    }

    /// <summary>Messages for the client, each with the actions it currently allows.</summary>
    public static IReadOnlyList<AlphaMessageDto> Project(Player p, GameState state, AlphaOperationDto? running)
    {
        // Any running operation blocks accept, decline and start on every offer.
        var busy = running is not null;
        var result = new List<AlphaMessageDto>();
        foreach (var m in p.Mailbox.Messages)
        {
            // Here the contract id must match exactly, unlike the case-insensitive lookup in
            // Accept and Decline.
            var contract = m.ContractId is null
                ? null
                : OnlineAlpha.Contracts.FirstOrDefault(c => c.Id == m.ContractId);
            var actions = new List<string>();
            if (m.Kind == KindOffer && contract is not null)
            {
                // Only offers of the current round get accept, decline or start; older-round
                // offers get none of them.
                var current = m.Thread == Thread(contract.Id, p.Jobs.Done);
                switch (m.Status)
                {
                    case StatusOpen when current && !busy:
                        actions.Add("accept");
                        actions.Add("decline");
                        break;
                    case StatusAccepted when current && !busy:
                        actions.Add("start");
                        actions.Add("decline");
                        break;
                    // Deliver appears only on the offer whose stored operation id equals the
                    // running operation's id.
                    case StatusRunning when running is not null && running.Id == m.OperationId:
                        actions.Add("deliver");
                        break;
                }
            }
            // Every message gets exactly one of archive or restore, whatever its kind.
            actions.Add(m.Archived ? "restore" : "archive");
            // Contract title and reward are attached when the contract is known; otherwise title
            // is null and reward is 0.
            result.Add(new AlphaMessageDto(m.Id, m.Thread, m.Kind, m.From, m.Subject, m.Body, m.Tick,
                m.Read, m.Archived, m.ContractId, m.OperationId, m.Attachment, m.Amount, m.Status,
                actions, contract?.Title, contract?.Reward ?? 0));
        }
        return result;
    }

    /// <summary>
    /// Returns null instead of an empty array when there are no messages.
    /// </summary>
    public static IReadOnlyList<SavedMessage>? ToSave(Player p) =>
        p.Mailbox.Messages.Count == 0
            ? null
            : p.Mailbox.Messages.Select(m => new SavedMessage(m.Id, m.Thread, m.Kind, m.From, m.Subject,
                m.Body, m.Tick, m.Read, m.Archived, m.ContractId, m.OperationId, m.Attachment,
                m.Amount, m.Status)).ToArray();

    /// <summary>
    /// Replaces the whole mailbox with the saved messages, so calling it on a filled mailbox
    /// discards the current messages.
    /// </summary>
    public static void Apply(Player p, IReadOnlyList<SavedMessage>? saved, int seq)
    {
        p.Mailbox.Messages.Clear();
        foreach (var s in saved ?? Array.Empty<SavedMessage>())
        {
            // Entries without an id or kind are dropped, since ids are used for lookups and kinds
            // decide actions.
            if (string.IsNullOrWhiteSpace(s.Id) || string.IsNullOrWhiteSpace(s.Kind)) continue;
            // Missing text fields default to empty, a missing sender to the collective contact.
            p.Mailbox.Messages.Add(new AlphaMessage
            {
                Id = s.Id, Thread = s.Thread ?? "", Kind = s.Kind, From = s.From ?? Contact,
                Subject = s.Subject ?? "", Body = s.Body ?? "", Tick = s.Tick, Read = s.Read,
                Archived = s.Archived, ContractId = s.ContractId, OperationId = s.OperationId,
                Attachment = s.Attachment, Amount = s.Amount, Status = s.Status ?? ""
            });
        }
        // Recovers the highest numeric id by stripping leading 'm' characters; ids that do not
        // parse count as 0.
        var highest = p.Mailbox.Messages
            .Select(m => int.TryParse(m.Id.TrimStart('m'), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        // Taking the larger value prevents id reuse: saved seq 3 with messages up to "m7" sets Seq
        // to 7, so the next Add creates "m8".
        p.Mailbox.Seq = Math.Max(seq, highest);
    }
}
