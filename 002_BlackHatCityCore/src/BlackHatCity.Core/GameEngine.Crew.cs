/*
 * Handles the crew subcommands: founding, invitations, leaving or dissolving, role changes, the
 * shared note board, and cash moves that are passed on to the exchange as market commands. Each
 * handler checks its preconditions first and changes the crew only after they pass, then returns a
 * success flag and a message. Membership is kept in two places that move together, the crew's
 * Roles map and the player's CrewId, and invites are keyed by the invitee's id. Leaving and
 * kicking share DropMember, while dissolving a crew runs its own sequence of hooks.
 */
namespace BlackHatCity.Core;

/// <summary>Die dauerhafte Crew (CrewApp): gründen, einladen, beitreten, Rollen, Kasse und Board.</summary>
public sealed partial class GameEngine
{
    /// <summary>
    /// Create, accept and decline are dispatched before the membership check because they serve
    /// players without a crew. Every other subcommand needs a CrewId that still resolves in
    /// State.Crews. Deposit and withdraw are rewritten as "markt kasse" commands so the exchange
    /// handles the crew cash.
    /// </summary>
    private CommandResult Crew(Player player, string[] tokens)
    {
        if (!State.CoopEnabled) return Refuse("Solo-Sitzung. Crews gibt es nur im Online-/Koop-Modus.");
        var sub = (tokens.ElementAtOrDefault(1) ?? "").ToLowerInvariant();
        var arg = tokens.ElementAtOrDefault(2) ?? "";
        switch (sub)
        {
            case "create": return Reply(FoundCrew(player, arg));
            case "accept" or "decline": return Reply(AnswerInvite(player, arg, sub == "accept"));
        }
        if (player.CrewId is null || !State.Crews.TryGetValue(player.CrewId, out var crew)) return Refuse("Du bist in keiner Crew.");
        return sub switch
        {
            "invite" => Reply(InviteToCrew(crew, player, arg)),
            "leave" => Reply(LeaveCrew(crew, player)),
            "kick" or "transfer" or "promote" => Reply(ChangeMember(crew, player, sub, arg)),
            "deposit" => Exchange.Execute(player, ["markt", "kasse", "einzahlen", arg]),
            "withdraw" => Exchange.Execute(player, ["markt", "kasse", "auszahlen", arg]),
            "note" => Reply(PinNote(crew, player, string.Join(' ', tokens.Skip(2)))),
            "unnote" => Reply(UnpinNote(crew, player, arg)),
            _ => Refuse("crew create|accept|decline [Name] · invite [Alias] · leave · kick|transfer|promote [Id] · deposit|withdraw [Betrag] · note [Text] · unnote [Id]"),
        };
    }

    private (bool Ok, string Message) FoundCrew(Player player, string name)
    {
        // Sanitizing comes first, so the empty check, the duplicate check and the stored name all
        // see the cleaned text. Names are compared ignoring case.
        name = PublicSites.Sanitize(name, 32);
        if (name.Length == 0) return (false, "crew create [Name]");
        if (player.CrewId is not null) return (false, "Du bist schon in einer Crew. Erst verlassen.");
        if (!Unlocks.Allow(player, "crew.found", out var locked, State)) return (false, locked);
        if (State.Crews.Values.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return (false, $"Die Crew {name} gibt es schon.");
        // The "N" format gives 32 hex digits without hyphens.
        var crew = new Crew { Id = Guid.NewGuid().ToString("N"), Name = name, OwnerId = player.Id };
        crew.Roles[player.Id] = CrewRole.Owner;
        crew.Remember(player.Id, player.Alias);
        State.Crews[crew.Id] = crew;
        player.CrewId = crew.Id;
        return (true, $"Crew {name} gegründet. Du bist Owner.");
    }

    private (bool Ok, string Message) AnswerInvite(Player player, string name, bool accept)
    {
        // Invites are found by the invitee's id plus the crew name, ignoring case. Declining
        // removes only that crew's invite and works even while the player is in another crew.
        // Accepting requires no current crew and then clears this player's invites from every
        // crew.
        var crew = State.Crews.Values.FirstOrDefault(c => c.Invites.ContainsKey(player.Id) && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (crew is null) return (false, $"Keine Einladung der Crew {name}.");
        if (!accept)
        {
            crew.Invites.Remove(player.Id);
            return (true, $"Einladung von {crew.Name} abgelehnt.");
        }
        if (player.CrewId is not null) return (false, "Du bist schon in einer Crew. Erst verlassen.");
        foreach (var other in State.Crews.Values) other.Invites.Remove(player.Id);
        crew.Roles[player.Id] = CrewRole.Member;
        crew.Remember(player.Id, player.Alias);
        player.CrewId = crew.Id;
        return (true, $"Willkommen in der Crew {crew.Name}.");
    }

    private (bool Ok, string Message) InviteToCrew(Crew crew, Player player, string alias)
    {
        // Inviting is gated by crew.CanTrade. The invitee must be in this session, without a crew,
        // and not already invited by this crew.
        if (!crew.CanTrade(player.Id)) return (false, "Nur Owner oder Admin laden ein.");
        var invitee = State.Players.Values.FirstOrDefault(p => p.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase));
        if (invitee is null) return (false, $"Niemand mit dem Alias {alias} in dieser Sitzung.");
        if (invitee.CrewId is not null) return (false, $"{invitee.Alias} ist schon in einer Crew.");
        if (crew.Invites.ContainsKey(invitee.Id)) return (false, $"{invitee.Alias} ist schon eingeladen.");
        crew.Invites[invitee.Id] = new CrewInvite(crew.Id, player.Id, invitee.Id, State.World.Tick);
        crew.Remember(invitee.Id, invitee.Alias);
        return (true, $"{invitee.Alias} in die Crew {crew.Name} eingeladen.");
    }

    /// <summary>
    /// A non-owner simply drops out. An owner with other members is refused until leadership is
    /// transferred, so through these commands a crew with members keeps its owner; a sole owner
    /// dissolves the crew instead.
    /// </summary>
    private (bool Ok, string Message) LeaveCrew(Crew crew, Player player)
    {
        if (crew.OwnerId != player.Id)
        {
            DropMember(crew, player.Id);
            return (true, $"Du hast die Crew {crew.Name} verlassen. Die Kasse bleibt bei der Crew.");
        }
        if (crew.Roles.Count > 1) return (false, "Als Owner erst die Leitung übergeben (crew transfer [Id]). Allein verlassen löst die Crew auf.");
        // Der letzte Owner geht: Seiten aus dem Verzeichnis, Marktangebote und Kasse an ihn, Lizenzen und Racks an ihn.
        PublicSites.UnlistForCrew(State, crew.Id);
        UsedExchange.OnCrewDissolved(State, crew.Id, player);
        LicenseDesk.OnCrewMemberLeft(State, crew.Id, player.Id, true);
        Alpha.Yard.OnCrewMemberLeft(crew.Id, player.Id, true);
        // The hooks above run while the crew is still in State.Crews. Only then is it removed and
        // the owner's CrewId cleared.
        State.Crews.Remove(crew.Id);
        player.CrewId = null;
        return (true, $"Crew {crew.Name} aufgelöst. Kasse, Lizenzen und Racks gehen an dich.");
    }

    /// <summary>
    /// The target must be another member. Kick rules: nobody kicks the owner, members kick nobody,
    /// and admins kick only members, so an owner may kick an admin but an admin may not. Promote
    /// needs the owner and only turns a member into an admin. The default branch is transfer, the
    /// only remaining verb Crew passes here; the heir must be in the session and pass the crew.lead
    /// unlock, and the old owner steps down to admin.
    /// </summary>
    private (bool Ok, string Message) ChangeMember(Crew crew, Player player, string verb, string memberId)
    {
        if (!crew.IsMember(memberId) || memberId == player.Id) return (false, $"Kein anderes Mitglied mit der Id {memberId}.");
        var alias = CrewPersistence.DisplayAlias(State, crew, memberId);
        var actor = crew.RoleOf(player.Id);
        var target = crew.RoleOf(memberId);
        switch (verb)
        {
            case "kick":
                if (target == CrewRole.Owner || actor == CrewRole.Member || (actor == CrewRole.Admin && target == CrewRole.Admin))
                    return (false, "Nur Owner oder Admin schließen aus, Admins nur einfache Mitglieder. Den Owner schließt niemand aus.");
                DropMember(crew, memberId);
                return (true, $"{alias} ist aus der Crew ausgeschlossen. Die Kasse bleibt bei der Crew.");
            case "promote":
                if (actor != CrewRole.Owner) return (false, "Nur der Owner befördert.");
                if (target != CrewRole.Member) return (false, $"{alias} ist schon Admin.");
                crew.Roles[memberId] = CrewRole.Admin;
                return (true, $"{alias} ist jetzt Admin.");
            default:
                if (actor != CrewRole.Owner) return (false, "Nur der Owner übergibt die Leitung.");
                if (!State.Players.TryGetValue(memberId, out var heir)) return (false, $"{alias} ist nicht in dieser Sitzung.");
                if (!Unlocks.Allow(heir, "crew.lead", out var locked, State)) return (false, $"{alias}: {locked}");
                crew.Roles[player.Id] = CrewRole.Admin;
                crew.Roles[memberId] = CrewRole.Owner;
                crew.OwnerId = memberId;
                return (true, $"Leitung an {alias} übergeben. Du bist jetzt Admin.");
        }
    }

    /// <summary>
    /// Shared by leave and kick. The hooks receive false here, where dissolution passes true. The
    /// role is always removed, but a member's CrewId is cleared only when that player is present in
    /// State.Players.
    /// </summary>
    private void DropMember(Crew crew, string memberId)
    {
        crew.Roles.Remove(memberId);
        if (State.Players.TryGetValue(memberId, out var member)) member.CrewId = null;
        LicenseDesk.OnCrewMemberLeft(State, crew.Id, memberId, false);
        Alpha.Yard.OnCrewMemberLeft(crew.Id, memberId, false);
    }

    private (bool Ok, string Message) PinNote(Crew crew, Player player, string text)
    {
        // The text is cleaned and capped at 240 by PublicSites.Sanitize before the empty check.
        // Each note gets a fresh id, its author, the current tick and the crew id.
        text = PublicSites.Sanitize(text, 240);
        if (text.Length == 0) return (false, "crew note [Text]");
        crew.Board.Add(new SharedNote(Guid.NewGuid().ToString("N"), player.Id, text, State.World.Tick, crew.Id));
        return (true, "Notiz ans Crew-Board geheftet.");
    }

    private (bool Ok, string Message) UnpinNote(Crew crew, Player player, string noteId)
    {
        // Note ids are matched exactly and case-sensitively, unlike crew names. Deletion rights
        // are decided by crew.CanDeleteNote.
        var note = crew.Board.FirstOrDefault(n => n.Id == noteId);
        if (note is null) return (false, $"Keine Notiz {noteId} am Crew-Board.");
        if (!crew.CanDeleteNote(player.Id, note)) return (false, "Nur der Autor, Owner oder Admin löschen diese Notiz.");
        crew.Board.Remove(note);
        return (true, "Notiz vom Crew-Board genommen.");
    }
}
