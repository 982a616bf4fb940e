/*
 * Turns crew roster, operation and board DTOs into display values for the crew screen: identity
 * and colour, join cards, presence labels, map marks, role and cover captions and project lines.
 * Every member is static and reads only its arguments and the SeatCap constant, so calls can come
 * in any order. Marks and MarkOn work as a pair: Marks builds the deduplicated list once and
 * MarkOn looks up the mark for one node, with node matching done by id or IP through Resolve.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Pure semantics of the Crew surface.
/// </summary>
public sealed record CrewShare(string Own, string Shared, bool SupportNoDownload, bool EqualTrace);

/// <summary>
/// Active is false only for a non-covering member, and then every other field is zero, null or
/// empty.
/// </summary>
public sealed record CrewCover(bool Active, int Cpu, int Ram, double? SlowFactor, int? EtaTicks, string Caption);

public static class CrewFx
{
    /// <summary>
    /// The total seat count placed on every offer and join card; when a join is not late it also
    /// caps the free lead seats.
    /// </summary>
    public const int SeatCap = 4;

    /// <summary>
    /// A null crew or empty Id gives a placeholder with zero counts and a false last flag, but it
    /// still passes on the crew's Project if there is one.
    /// </summary>
    public static CrewIdentity Identity(CrewRosterDto? crew)
    {
        if (crew == null || string.IsNullOrEmpty(crew.Id))
            return new CrewIdentity("Keine Crew", "", "neutral", 0, "8aa0b3", 0, 0, 0, crew?.Project, false);
        string id = crew.Id;
        int motif = MotifOf(id);
        string color = motif == 0 ? "3ddc7a" : motif == 1 ? "e6a23c" : "a3e9c4";
        return new CrewIdentity(
            crew.Name ?? "Crew",
            crew.MyRole ?? "",
            id,
            motif,
            color,
            crew.Members.Count(m => m.Online),
            crew.Members.Count,
            crew.Treasury,
            crew.Project,
            true);
    }

    /// <summary>
    /// A 31-multiplier string hash seeded with 23 and folded to 0..2. For example, "a" gives
    /// 23*31+97 = 810 and 810 % 3 = 0, which is the green colour in Identity; an empty seed gives
    /// 23 % 3 = 2.
    /// </summary>
    public static int MotifOf(string seed)
    {
        int h = 23;
        foreach (char c in seed) h = h * 31 + c;
        return Math.Abs(h) % 3;
    }

    public static AlphaJoinOfferDto Offer(string operationId, string title, int reward,
        int occupied, int lateSlots, bool late, bool lead, bool support) =>
        new AlphaJoinOfferDto(operationId, title, reward, occupied, SeatCap, lateSlots, late, lead, support);

    public static IReadOnlyList<CrewJoinCard> JoinCards(AlphaViewDto alpha)
    {
        // A join counts as late when the offer says so, or when only a support seat is open and no
        // lead seat is.
        var o = alpha.JoinOffer; int occ = o?.Occupied ?? 0; int reward = o?.Reward ?? 0;
        bool late = o?.Late == true || (alpha.JoinableId == null && alpha.JoinableSupport);
        // Late joins use the reserved support slots; otherwise the free seats are SeatCap minus
        // occupied, never below zero, so 3 occupied gives 1 and 5 occupied gives 0.
        int lateSlots = late ? Math.Max(0, o?.LateSupportSlots ?? 0) : Math.Max(0, SeatCap - occ);
        var list = new List<CrewJoinCard>();
        if (alpha.JoinableId != null)
            list.Add(new CrewJoinCard("lead", "Als Lead beitreten", "op join", lateSlots, SeatCap, reward,
                BudgetLine(reward, false), "Eigenes Pflichtfragment. Zugang erarbeiten, sichern, Spur kalt machen.", true, false));
        // When the join is late, the card shows the offer's own LateSupportSlots and falls back to
        // lateSlots only when there is no offer. The support card is always given the budget-only
        // reward wording.
        if (alpha.JoinableSupport)
            list.Add(new CrewJoinCard("support", late ? "Als Support nachrücken" : "Als Support beitreten", "op join support",
                late ? Math.Max(0, o?.LateSupportSlots ?? lateSlots) : lateSlots, SeatCap, reward,
                BudgetLine(reward, true),
                late ? "Reservierter Platz. Kein Pflichtfragment. Gleiches Trace-Risiko am Ziel."
                     : "Kein Pflichtfragment. Beitrag durch Übergabe, Transfer oder Trace. Gleiches Trace-Risiko am Ziel.",
                false, late));
        return list;
    }

    public static string BudgetLine(int reward, bool late)
        => late
            ? $"{reward} CR aus dem sichtbaren Einsatzbudget. Kein zusätzliches Honorar, kein Pflichtfragment."
            : $"{reward} CR je Teilnehmer nach sauberer Abgabe.";

    /// <summary>
    /// Disconnected takes priority over the roster flag; a member who is offline in the roster but
    /// not disconnected shows as Reconnect.
    /// </summary>
    public static CrewPresence Presence(bool rosterOnline, bool disconnected)
        => disconnected ? CrewPresence.Offline : rosterOnline ? CrewPresence.Online : CrewPresence.Reconnect;

    public static string PresenceLabel(CrewPresence presence) => presence switch
    {
        CrewPresence.Online => "ONLINE",
        CrewPresence.Reconnect => "WIEDERVERBINDEN",
        _ => "OFFLINE",
    };

    public static string PresenceColor(CrewPresence presence) => presence switch
    {
        CrewPresence.Online => "a3e9c4",
        CrewPresence.Reconnect => "e6a23c",
        _ => "8aa0b3",
    };

    /// <summary>
    /// Marks on the operation target are added in a fixed order (help, handoff, support, fragment),
    /// then one cover mark for each covering member, then board pings. Only Danger and Help pings
    /// are used, and both become Help marks. Null nodes are treated as an empty list.
    /// </summary>
    public static IReadOnlyList<CrewMark> Marks(AlphaViewDto alpha, IReadOnlyList<NodeDto> nodes, CollaborationDto? board)
    {
        var known = nodes ?? Array.Empty<NodeDto>();
        var list = new List<CrewMark>();
        var op = alpha?.Operation;
        if (op != null)
        {
            var target = Resolve(op.TargetIp, known);
            if (target != null)
            {
                if (op.LateSupportSlots > 0)
                    list.Add(new CrewMark(CrewMarkKind.Help, target.Id, target.Ip, "HILFERUF · " + op.LateSupportSlots + " Platz"));
                if (op.Members.Any(m => m.HasAccess))
                    list.Add(new CrewMark(CrewMarkKind.Handoff, target.Id, target.Ip, op.Members.Count(m => m.HasAccess) > 1 ? "ÜBERGEBEN" : "ZUGANG"));
                if (op.Members.Any(m => IsSupport(m) && !m.Disconnected))
                    list.Add(new CrewMark(CrewMarkKind.Support, target.Id, target.Ip, "UNTERSTÜTZUNG AKTIV"));
                if (op.OpenFragments?.Any(f => !f.Secured) == true)
                    list.Add(new CrewMark(CrewMarkKind.Fragment, target.Id, target.Ip, "FRAGMENT OFFEN"));
            }
            foreach (var member in op.Members.Where(m => m.Covering))
            {
                var n = Resolve(member.CoverNode, known);
                // No hunt is passed here, so cover captions on the map never show an ETA.
                if (n != null) list.Add(new CrewMark(CrewMarkKind.Cover, n.Id, n.Ip, CoverOf(member, null).Caption));
            }
        }
        foreach (var ping in board?.Pings ?? Array.Empty<MapPing>())
        {
            if (ping.Kind is not (PingKind.Danger or PingKind.Help)) continue;
            var n = Resolve(ping.TargetId, known);
            if (n == null) continue;
            list.Add(new CrewMark(CrewMarkKind.Help, n.Id, n.Ip, ping.Kind == PingKind.Danger ? "GEFAHR" : "HILFERUF"));
        }
        // Only one mark of each kind is kept per node, and the first one added wins. An operation
        // help call and a Danger ping on the same node therefore leave only the "HILFERUF · n
        // Platz" mark.
        return list.GroupBy(m => m.Kind + ":" + m.NodeId, StringComparer.Ordinal).Select(g => g.First()).ToArray();
    }

    /// <summary>
    /// A mark matches on node id, or on IP when the IP is not empty; if several match, the earliest
    /// in the list wins.
    /// </summary>
    public static CrewMark? MarkOn(IReadOnlyList<CrewMark> marks, string nodeId, string nodeIp)
        => marks.FirstOrDefault(m => m.NodeId == nodeId || (!string.IsNullOrEmpty(nodeIp) && m.NodeIp == nodeIp));

    public static CrewShare Share(AlphaMemberDto own, AlphaOperationDto op)
    {
        bool support = IsSupport(own);
        string role = DebriefFx.ContributionLabel(support, own.Contributed, own.ContributionKind, own.Downloaded);
        bool openNonServerFragment = op.OpenFragments?.Any(f => !f.Secured) == true;
        bool leadsComplete = op.Members.Where(m => !IsSupport(m)).All(m => m.Downloaded);
        // An open unsecured fragment takes priority. Next, if every lead has downloaded, the
        // payout goal is shown; this also holds when there are no leads, because All is true on an
        // empty set.
        var shared = openNonServerFragment
            ? "Gemeinsames Ziel: übernehmbares Fragment sichern."
            : leadsComplete
            ? "Gemeinsames Ziel: Spur kalt, Auszahlung."
            : "Gemeinsames Ziel: Weg öffnen, Daten sichern, Spur kalt machen.";
        return new CrewShare(role, shared, support, true);
    }

    public static CrewCover CoverOf(AlphaMemberDto member, TraceView? hunt)
    {
        if (!member.Covering)
            return new CrewCover(false, 0, 0, null, null, "");
        // The slow factor is kept only when it lies strictly between 0 and 1, so both 0 and 1 mean
        // no slowdown.
        double? slow = member.CoverEffect > 0 && member.CoverEffect < 1 ? member.CoverEffect : null;
        int? eta = hunt != null && hunt.ShowTimers && hunt.EtaTicks is double d
            ? (int?)Math.Round(d)
            : null;
        // For example, CPU 2, RAM 0, effect 0.75 and no hunt give "DECKUNG · CPU 2 · Tempo 75 % ·
        // Keine belegte Restzeit".
        var parts = new List<string> { "DECKUNG" };
        if (member.CoverCpu > 0) parts.Add($"CPU {member.CoverCpu}");
        if (member.CoverRam > 0) parts.Add($"RAM {member.CoverRam} GB");
        if (slow is double s) parts.Add($"Tempo {(int)Math.Round(s * 100)} %");
        parts.Add(eta is int v ? $"~{v} Ticks" : "Keine belegte Restzeit");
        return new CrewCover(true, member.CoverCpu, member.CoverRam, slow, eta, string.Join(" · ", parts));
    }

    public static string MemberCaption(AlphaMemberDto member, bool self)
    {
        var name = self ? "DU" : member.Alias;
        var role = IsSupport(member) ? "SUPPORT" : "LEAD";
        // The roster flag is passed as true, so a member shows only ONLINE or OFFLINE here, never
        // WIEDERVERBINDEN.
        var presence = PresenceLabel(Presence(true, member.Disconnected));
        var access = member.HasAccess ? "ZUGANG" : "";
        var cover = member.Covering ? "DECKUNG" : "";
        var contribution = IsSupport(member)
            ? member.Contributed ? "EIGENER BEITRAG" : "KEIN PFLICHTFRAGMENT"
            : member.Downloaded ? "TRANSFER" : "○ BEUTE";
        const string risk = "GLEICHES TRACE-RISIKO";
        // Empty access and cover parts are dropped, so their separators do not appear.
        return string.Join("  /  ", new[] { name, role, presence, access, cover, contribution, risk }.Where(s => s.Length > 0));
    }

    public static string FragmentCaption(AlphaFragmentDto fragment)
        => fragment.Secured
            ? "GESICHERT  /  " + fragment.File + " von der Crew gesichert"
            : "FRAGMENT OFFEN  /  " + fragment.File + " — ein Mitglied ist getrennt oder ausgestiegen";

    /// <summary>
    /// There are three cases: an unfinished project shows its hint, a finished one shows its claim
    /// state (Claimed is checked before CanClaim), and a null project shows the start prompt.
    /// </summary>
    public static string ProjectLine(ProjectDto? project)
        => project != null && !project.Complete
            ? $"{project.Name}  {project.Pooled}/{project.Goal} CR  ·  {project.Hint}"
            : project?.Complete == true
                ? $"{project.Name}  {project.Pooled}/{project.Goal} CR  ·  fertig{(project.Claimed ? " · Anteil geholt" : project.CanClaim ? " · abholbar" : "")}"
            : "Kein Crew-Projekt. Leitung startet das Signatur-Labor in der Sammlung.";

    /// <summary>
    /// The match ignores case, and any role other than support counts as lead in the captions.
    /// </summary>
    public static bool IsSupport(AlphaMemberDto member) => member.Role.Equals("support", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The match is exact and case-sensitive, unlike IsSupport. Unknown roles are returned as
    /// given, and a null role becomes an empty string.
    /// </summary>
    public static string RoleTitle(string role) => role switch
    {
        "Owner" => "Leitung",
        "Admin" => "Verwaltung",
        "Member" => "Mitglied",
        "support" => "SUPPORT",
        "lead" => "LEAD",
        _ => role ?? "",
    };

    /// <summary>
    /// An empty key never matches. Otherwise the first node whose id or IP equals the key is
    /// returned.
    /// </summary>
    private static NodeDto? Resolve(string idOrIp, IReadOnlyList<NodeDto> known)
        => string.IsNullOrEmpty(idOrIp) ? null : known.FirstOrDefault(n => n.Id == idOrIp || n.Ip == idOrIp);
}
