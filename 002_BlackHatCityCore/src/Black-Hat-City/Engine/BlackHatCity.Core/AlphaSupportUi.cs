/*
 * Builds the actions a client shows for a crew operation: each action has a label, the command it
 * sends, a disabled flag and a hint, alongside member status lines and role briefs. The operation
 * phase "Lobby" decides which actions appear: seat reservations only inside it, handoffs and
 * support tasks only outside it. SupportTasks relies on TransferFiles, so a support member is
 * offered transfers only for lead fragments not yet downloaded or opened. The list methods return
 * an empty array instead of null when nothing applies.
 */
namespace BlackHatCity.Core;

/// <summary>Testbare UI-/Abschnittsvorschläge für Crew-Joins und Handoff.</summary>
public static class AlphaSupportUi
{
    /// <summary>
    /// Disabled and Hint have defaults, so callers may pass only a label and a command.
    /// </summary>
    public sealed record Action(string Label, string Command, bool Disabled = false, string Hint = null);

    /// <summary>
    /// One action per CrewFx join card, never disabled; the hint packs seats left over capacity,
    /// budget and condition, e.g. "PLATZ 2/4 · BUDGET 500 · …".
    /// </summary>
    public static IReadOnlyList<Action> JoinActions(AlphaViewDto alpha) =>
        CrewFx.JoinCards(alpha).Select(card => new Action(
            card.Label,
            card.Command,
            false,
            $"{"PLATZ"} {card.SeatsLeft}/{card.SeatCap} · {"BUDGET"} {card.Budget} · {card.Condition}")).ToArray();

    public static IReadOnlyList<Action> ReserveActions(AlphaOperationDto op, string meId)
    {
        // Only the owner of an operation still in the lobby may reserve support seats.
        if (op.Phase != "Lobby" || op.OwnerId != meId)
            return Array.Empty<Action>();
        int used = op.Members.Count;
        var actions = new List<Action>();
        // Offers one to three seats while members plus reserved seats stay at most four: with 2
        // members, seats 1 and 2 give 3 and 4, seat 3 gives 5 and stops the loop; with 4 members
        // nothing is offered.
        for (int seat = 1; seat <= 3; seat++)
        {
            if (used + seat > 4)
                break;
            actions.Add(new Action(
                $"Support-Platz reservieren ({seat})",
                $"op reserve {seat}",
                false,
                "Nach dem Start dürfen so viele Crew-Mitglieder als Support nachrücken. Kein zusätzlicher Pflichtdownload."));
        }
        return actions;
    }

    public static string MemberLine(AlphaMemberDto member, bool self)
    {
        // The viewer's own line shows "DU" instead of the alias.
        string who = self ? "DU" : member.Alias;
        string role = CrewFx.IsSupport(member) ? "SUPPORT" : "LEAD";
        string prog = member.Contributed ? "✓ BEITRAG" : "○ BEITRAG";
        string clean = member.Clean ? "✓ SPUR KALT" : "○ SPUR";
        string link = member.Disconnected ? "WIEDERVERBINDEN" : "ONLINE";
        string pay = member.Claimed ? "   AUSGEZAHLT" : "";
        // Unset flags become empty strings and are filtered out, so no doubled separators remain;
        // the equal trace risk note is always shown.
        string access = string.Join("   ", new[] {
            member.HasAccess ? "ZUGANG" : "",
            member.Covering ? "DECKUNG" : "",
            "GLEICHES TRACE-RISIKO",
        }.Where(s => s.Length > 0));
        // Support lines leave out file and loot markers, because support has no required fragment.
        if (CrewFx.IsSupport(member))
        {
            return $"{who} / {role}     {prog}   {"KEIN PFLICHTFRAGMENT"}   {clean}   {link}   {access}{pay}";
        }
        string frag = member.Downloaded ? "✓ BEUTE" : "○ BEUTE";
        // A missing file is shown as a dash.
        string file = string.IsNullOrEmpty(member.File) ? "—" : member.File;
        return $"{who} / {role} / {file}     {frag}   {prog}   {clean}   {link}   {access}{pay}";
    }

    /// <summary>
    /// Role is compared with "support" ignoring case, while MemberLine asks CrewFx.IsSupport.
    /// </summary>
    public static bool ShowOwnFragment(AlphaMemberDto own) =>
        !own.Role.Equals("support", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(own.File);

    /// <summary>
    /// Picks one of four briefs by lead versus support and by whether access is held.
    /// </summary>
    public static string RoleBrief(AlphaMemberDto own, bool hasAccess)
    {
        if (!own.Role.Equals("support", StringComparison.OrdinalIgnoreCase))
        {
            return hasAccess
                ? "Lead: Fragment sichern, Zugriff übergeben oder Spur kalt machen. Wer am Ziel handelt, wird getrackt."
                : "Lead: Zugang am Ziel öffnen, dann sichern oder den Zugriff an Support übergeben.";
        }

        return hasAccess
            ? "Support: Zugriff liegt bei dir. Transfer übernehmen, Trace decken, eigene Logs löschen. Am Ziel gilt dasselbe Trace-Risiko wie für den Lead."
            : "Support: kein Pflichtfragment. Warte auf die Zugriffsübergabe, übernimm danach den Transfer oder decke den Trace. Am Ziel wirst du genauso getrackt.";
    }

    /// <summary>Mitglied mit Zugang: den Zugriff am Ziel an andere Mitglieder übergeben.</summary>
    public static IReadOnlyList<Action> HandoffActions(AlphaOperationDto op, string meId, bool hasAccess)
    {
        // A handoff needs a started operation, held access and a known target IP, since the IP is
        // part of the command.
        if (op.Phase == "Lobby")
            return Array.Empty<Action>();
        if (!hasAccess || string.IsNullOrEmpty(op.TargetIp))
            return Array.Empty<Action>();
        var others = op.Members.Where(m => m.Id != meId).ToArray();
        if (others.Length == 0)
            return Array.Empty<Action>();
        var actions = others.Select(member => new Action(
            "Zugriff an " + member.Alias + " übergeben",
            "op handoff " + op.TargetIp + " " + member.Id,
            false,
            "Erteilt echten Zugriff, nicht nur Wissen. Der Empfänger kann Transfer und Trace am Ziel übernehmen.")).ToList();
        // The "all" entry appears only with at least two other members; with one it would repeat
        // the single entry.
        if (others.Length > 1)
        {
            actions.Add(new Action(
                "Zugriff an alle übergeben",
                "op handoff " + op.TargetIp + " all",
                false,
                "Dieselbe Zugriffsübergabe an jedes andere Mitglied dieses Einsatzes."));
        }
        return actions;
    }

    /// <summary>Konkrete Abschnittsvorschläge: Transfer, Monitor Bypass, Rueckverfolgung-Deckung.</summary>
    public static IReadOnlyList<Action> SupportTasks(AlphaOperationDto op, PlayerViewDto me, NodeDto target, bool busy)
    {
        // Only a support member of a started operation gets tasks.
        var self = op.Members.FirstOrDefault(m => m.Id == me.Id);
        if (self == null || !self.Role.Equals("support", StringComparison.OrdinalIgnoreCase) || op.Phase == "Lobby")
            return Array.Empty<Action>();

        var actions = new List<Action>();
        // A null target counts as no access: transfers are skipped but trace covers are still
        // offered.
        bool access = target?.Access == true;
        if (access)
        {
            foreach (var file in TransferFiles(op))
            {
                // An encrypted file switches the action to crack; it is disabled while not
                // connected to the target IP or busy.
                bool crack = target.Files.Any(f => f.Name == file && f.Encrypted);
                bool needsRemote = me.ConnectedTo != op.TargetIp || busy;
                actions.Add(new Action(
                    crack ? "Entschlüsseln / " + file : "Transfer übernehmen / " + file,
                    crack ? "crack " + file : "download " + file,
                    needsRemote,
                    "Nach der Übergabe darfst du das Fragment sichern. Das zählt als Beitrag; am Ziel startet die Rückverfolgung."));
            }
        }
        // One cover action per other member, supports included.
        foreach (var member in op.Members.Where(m => m.Id != me.Id))
        {
            actions.Add(new Action(
                "Trace von " + member.Alias + " decken",
                "run monitor_bypass " + member.Id,
                false,
                "Monitor Bypass am Knoten der Rückverfolgung. Bindet CPU/RAM; zählt als Support-Beitrag."));
        }

        return actions;
    }

    public static IReadOnlyList<string> TransferFiles(AlphaOperationDto op)
    {
        // A null OpenFragments counts as empty; names match ignoring case.
        var open = (op.OpenFragments ?? Array.Empty<AlphaFragmentDto>()).Select(f => f.File).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keeps non-empty lead files neither downloaded nor open, e.g. leads holding a.dat
        // (downloaded) and b.dat (not) yield only b.dat.
        return op.Members
            .Where(m => !m.Role.Equals("support", StringComparison.OrdinalIgnoreCase) && !m.Downloaded && !string.IsNullOrEmpty(m.File) && !open.Contains(m.File))
            .Select(m => m.File)
            .ToArray();
    }
}
