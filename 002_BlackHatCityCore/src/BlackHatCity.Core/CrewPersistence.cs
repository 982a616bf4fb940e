/*
 * Saves and restores crews, their members, invites, board notes and treasury as versioned JSON,
 * and rebuilds crews from players that only carry a crew id. It also projects a viewer's roster
 * and handles treasury deposits and withdrawals. Crew membership lives in each crew's Roles map.
 * BindPlayers copies it back into every player's CrewId, so Apply and EnsureMigrated both finish
 * by calling it. A separate treasury save adds balances onto crews that already exist, so it only
 * works after the crews themselves are in state. The file ends with small audio cue records and
 * the volume gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BlackHatCity.Core;

public static class CrewPersistence
{
    /// <summary>
    /// Written into every save; Apply accepts versions 1 and 2 alike and reads both with the same
    /// record shape.
    /// </summary>
    public const int CurrentVersion = 2;
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(GameState state)
    {
        // Each member keeps its role as text and its remembered alias. Invites store both aliases,
        // so names still resolve after a reload when the players are absent.
        var crews = state.Crews.Values.Select(crew => new SavedCrew(
            crew.Id,
            crew.Name,
            crew.OwnerId,
            crew.Roles.Select(pair => new SavedCrewMember(pair.Key, pair.Value.ToString(), crew.AliasOf(pair.Key))).ToArray(),
            crew.Invites.Values.Select(invite => new SavedCrewInvite(
                invite.InviteeId,
                invite.InviterId,
                invite.CreatedAtTick,
                crew.AliasOf(invite.InviteeId),
                crew.AliasOf(invite.InviterId)
            )).ToArray(),
            crew.Treasury,
            crew.Board.Select(note => new SavedCrewNote(note.Id, note.AuthorId, note.Text, note.CreatedAtTick)).ToArray()
        )).ToArray();
        return JsonSerializer.Serialize(new CrewRegistrySave(CurrentVersion, crews), Json);
    }

    public static void Apply(GameState state, string json)
    {
        var save = JsonSerializer.Deserialize<CrewRegistrySave>(json, Json);
        // A null document, a missing crew list or a version outside 1..2 aborts before Crews is
        // cleared, so existing state is only replaced by a readable save.
        if (save is null || save.Crews is null || save.Version is < 1 or > 2) throw new InvalidOperationException("Nicht unterstützte Crew-Registerversion.");
        state.Crews.Clear();
        foreach (var saved in save.Crews)
        {
            // Crews without id or name are dropped silently rather than failing the whole load.
            if (string.IsNullOrWhiteSpace(saved.Id) || string.IsNullOrWhiteSpace(saved.Name)) continue;
            var crew = new Crew
            {
                Id = saved.Id,
                Name = saved.Name,
                OwnerId = saved.OwnerId,
                //357: nur im nicht-negativen Bereich - eine manipulierte Datei macht aus der Kasse keine Schuld.
                Treasury = Math.Max(0, saved.Treasury)
            };
            // Members must be restored before invites, because the invite loop skips anyone
            // already holding a role.
            foreach (var member in saved.Members ?? Array.Empty<SavedCrewMember>())
            {
                if (string.IsNullOrWhiteSpace(member.PlayerId)) continue;
                // Role names parse case-insensitively; an unknown or missing role falls back to
                // Member rather than rejecting the entry.
                crew.Roles[member.PlayerId] = Enum.TryParse<CrewRole>(member.Role, true, out var role) ? role : CrewRole.Member;
                crew.Remember(member.PlayerId, member.Alias);
            }
            // After this line the owner always holds the Owner role, even if the saved member list
            // omitted them or gave them another role.
            if (!crew.Roles.ContainsKey(crew.OwnerId)) crew.Roles[crew.OwnerId] = CrewRole.Owner;
            else crew.Roles[crew.OwnerId] = CrewRole.Owner;
            foreach (var invite in saved.Invites ?? Array.Empty<SavedCrewInvite>())
            {
                // An invite for someone who is already a member is discarded; a later invite for
                // the same invitee overwrites an earlier one.
                if (string.IsNullOrWhiteSpace(invite.InviteeId) || crew.IsMember(invite.InviteeId)) continue;
                crew.Invites[invite.InviteeId] = new CrewInvite(crew.Id, invite.InviterId, invite.InviteeId, invite.CreatedAtTick);
                crew.Remember(invite.InviteeId, invite.InviteeAlias);
                crew.Remember(invite.InviterId, invite.InviterAlias);
            }
            foreach (var note in saved.Board ?? Array.Empty<SavedCrewNote>())
            {
                // Notes without id or text are skipped; the author id is not checked against the
                // members.
                if (string.IsNullOrWhiteSpace(note.Id) || string.IsNullOrWhiteSpace(note.Text)) continue;
                crew.Board.Add(new SharedNote(note.Id, note.AuthorId, note.Text, note.CreatedAtTick, crew.Id));
            }
            state.Crews[crew.Id] = crew;
        }
        BindPlayers(state);
    }

    /// <summary>
    /// Builds Crew objects for players whose CrewId names no known crew. The crew id doubles as the
    /// crew name.
    /// </summary>
    public static void EnsureMigrated(GameState state)
    {
        var legacy = state.Players.Values
            .Where(player => player.CrewId is { Length: > 0 })
            .GroupBy(player => player.CrewId!, StringComparer.Ordinal)
            .ToArray();
        foreach (var group in legacy)
        {
            var id = group.Key;
            if (state.Crews.ContainsKey(id)) continue;
            // Ids in 32-hex-digit GUID form are skipped here, so an unmatched GUID id is not
            // turned into a crew. BindPlayers then clears it to null.
            if (LooksLikeGuid(id)) continue;
            // The first player in the group becomes owner, so ownership follows the enumeration
            // order of state.Players.
            var owner = group.First();
            var crew = new Crew { Id = id, Name = id, OwnerId = owner.Id };
            foreach (var member in group)
            {
                crew.Roles[member.Id] = member.Id == owner.Id ? CrewRole.Owner : CrewRole.Member;
                crew.Remember(member.Id, member.Alias);
            }
            if (!crew.Roles.ContainsKey(crew.OwnerId)) crew.Roles[crew.OwnerId] = CrewRole.Owner;
            state.Crews[crew.Id] = crew;
        }
        BindPlayers(state);
    }

    /// <summary>
    /// For each player the first crew listing them as a member wins. A player in no crew gets
    /// CrewId null, and the crew's stored alias is refreshed from the player's current alias.
    /// </summary>
    public static void BindPlayers(GameState state)
    {
        foreach (var player in state.Players.Values)
        {
            var crew = state.Crews.Values.FirstOrDefault(crew => crew.IsMember(player.Id));
            player.CrewId = crew?.Id;
            crew?.Remember(player.Id, player.Alias);
        }
    }

    /// <summary>
    /// Format "N" accepts only 32 hex digits without hyphens or braces, e.g.
    /// "0f8fad5bd9cb469fa16570867728950e".
    /// </summary>
    public static bool LooksLikeGuid(string id) => Guid.TryParseExact(id, "N", out _);

    /// <summary>
    /// The live player's alias wins. The crew's remembered alias is only used for players not
    /// loaded or with a blank alias.
    /// </summary>
    public static string DisplayAlias(GameState state, Crew crew, string playerId) =>
        state.Players.TryGetValue(playerId, out var player) && !string.IsNullOrWhiteSpace(player.Alias)
            ? player.Alias
            : crew.AliasOf(playerId);

    public static CrewRosterDto Project(GameState state, string viewer)
    {
        // Incoming invites are gathered from every crew, so a viewer outside any crew still sees
        // them.
        var invites = state.Crews.Values
            .Where(crew => crew.Invites.ContainsKey(viewer))
            .Select(crew => ToInvite(state, crew, crew.Invites[viewer]))
            .ToArray();
        var mine = state.Crews.Values.FirstOrDefault(crew => crew.IsMember(viewer));
        // A viewer in no crew gets null crew fields, empty member and outgoing lists, treasury 0
        // and trading disabled.
        if (mine is null) return new CrewRosterDto(null, null, null, null, Array.Empty<CrewRosterMemberDto>(), Array.Empty<CrewRosterInviteDto>(), invites, 0, null, false, null);

        var members = mine.Roles.Select(pair => new CrewRosterMemberDto(
            pair.Key,
            DisplayAlias(state, mine, pair.Key),
            pair.Value.ToString(),
            IsOnline(state, pair.Key)
        )).ToArray();
        var outgoing = mine.Invites.Values.Select(invite => ToInvite(state, mine, invite)).ToArray();
        // Notes are sorted by creation tick; each carries whether this viewer may delete it.
        var board = mine.Board
            .OrderBy(note => note.CreatedAtTick)
            .Select(note => new CrewBoardNoteDto(
                note.Id, note.AuthorId, DisplayAlias(state, mine, note.AuthorId),
                note.Text, note.CreatedAtTick, mine.CanDeleteNote(viewer, note)))
            .ToArray();
        return new CrewRosterDto(mine.Id, mine.Name, mine.OwnerId, mine.RoleOf(viewer).ToString(), members, outgoing, invites, mine.Treasury, board, mine.CanTrade(viewer), null);
    }

    //353: die Einladung trägt den Crew-Namen mit - der Client zeigt ihn, ohne dass Beitreten
    //schon lesenden Zugriff auf die Mitgliederliste der Crew gäbe.
    private static CrewRosterInviteDto ToInvite(GameState state, Crew crew, CrewInvite invite) => new(
        crew.Id, crew.Name,
        invite.InviteeId, DisplayAlias(state, crew, invite.InviteeId),
        invite.InviterId, DisplayAlias(state, crew, invite.InviterId));

    /// <summary>
    /// Online here means the player is loaded and their trace is not frozen.
    /// </summary>
    private static bool IsOnline(GameState state, string playerId) =>
        state.Players.TryGetValue(playerId, out var player) && !player.TraceFrozen;
}

/// <summary>
/// Die gemeinsame Crew-Kasse (355): Regeln für Einzahlung, Auszahlung und die Auflösung
/// einer Crew.
/// </summary>
public static class CrewTreasury
{
    public const int CurrentVersion = 1;
    public const string MetaKey = "kasse";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static bool CanTrade(Crew crew, string playerId) => crew.CanTrade(playerId);

    /// <summary>
    /// An unknown crew id reads as balance 0, the same as an empty treasury.
    /// </summary>
    public static int Balance(GameState state, string crewId) =>
        state.Crews.TryGetValue(crewId, out var crew) ? crew.Treasury : 0;

    /// <summary>
    /// 357: Schreibt der Kasse einen positiven Betrag gut; leere Crew-Ids, unbekannte Crews
    /// und Beträge bis 0 werden ignoriert.
    /// </summary>
    public static void Credit(GameState state, string crewId, int amount)
    {
        if (string.IsNullOrWhiteSpace(crewId) || amount <= 0) return;
        if (!state.Crews.TryGetValue(crewId, out var crew)) return;
        crew.Treasury += amount;
    }

    /// <summary>
    /// 357: Bucht den Betrag aus der Kasse ab, wenn der Akteur handeln darf, der Betrag
    /// positiv ist und die Kasse reicht.
    /// </summary>
    public static (bool ok, string message) Debit(GameState state, Crew crew, Player actor, int amount)
    {
        // Checks run in order: permission, then amount, then funds. Example: treasury 100, amount
        // 150 fails with "only 100 CR"; amount 40 succeeds and leaves 60.
        if (!CanTrade(crew, actor.Id)) return (false, "Nur Owner oder Admin dürfen die Crew-Kasse bewegen. Mitglieder können sie nicht leeren.");
        if (amount <= 0) return (false, "Betrag fehlt.");
        if (crew.Treasury < amount) return (false, $"Die Kasse hat nur {crew.Treasury} CR.");
        crew.Treasury -= amount;
        return (true, $"{amount} CR aus der Crew-Kasse ({crew.Treasury} CR bleiben).");
    }

    /// <summary>
    /// 355: Die Kasse einer aufgelösten Crew darf nicht einfach verfallen - sie fällt an
    /// den letzten Owner und wird auf seinem Konto verbucht.
    /// </summary>
    public static void OnCrewDissolved(GameState state, string crewId, Player? lastOwner)
    {
        // Nothing happens for an unknown crew or a balance of 0 or less.
        if (!state.Crews.TryGetValue(crewId, out var crew) || crew.Treasury <= 0) return;
        var balance = crew.Treasury;
        // The treasury is cleared before the owner check, so a positive balance ends at 0 whether
        // or not an owner receives it.
        crew.Treasury = 0;
        if (lastOwner is null) return;
        lastOwner.Money += balance;
        // The payout is booked with the current world tick, and the owner's own account number is
        // given as the counterpart.
        lastOwner.Bank.Record("Von", "Crew-Kasse", lastOwner.AccountNumber.ToString(), balance, state.World.Tick);
    }

    public static string Serialize(GameState state)
    {
        // Only crew id and balance are written. Crew membership comes from CrewPersistence's save.
        var entries = state.Crews.Values.Select(crew => new SavedKasse(crew.Id, crew.Treasury)).ToArray();
        return JsonSerializer.Serialize(new KasseSave(CurrentVersion, entries), Json);
    }

    public static void Apply(GameState state, string json)
    {
        var save = JsonSerializer.Deserialize<KasseSave>(json, Json);
        // The upper bound is CurrentVersion, so only version 1 is accepted.
        if (save is null || save.Crews is null || save.Version is < 1 or > CurrentVersion) throw new InvalidOperationException("Nicht unterstützte Kassen-Registerversion.");
        foreach (var entry in save.Crews)
        {
            // Entries for unknown crews or with non-positive balances are skipped, so the result
            // depends on crews being loaded first.
            if (string.IsNullOrWhiteSpace(entry.CrewId) || entry.Balance <= 0) continue;
            if (!state.Crews.TryGetValue(entry.CrewId, out var crew)) continue;
            //357: eine manipulierte Datei kann die Crew-Kasse nicht ins Negative fallen
            //lassen - nur positive Stände werden addiert:
            crew.Treasury += entry.Balance;
        }
    }
}

/// <summary>Der Version-1-Satz der Crew-Kasse: je Crew ihr Stand.</summary>
public sealed record KasseSave(int Version, IReadOnlyList<SavedKasse> Crews);

/// <summary>
/// One treasury entry: crew id and its balance.
/// </summary>
public sealed record SavedKasse(string CrewId, int Balance);

/// <summary>Ein semantischer Audio-Cue (423): eine benannte akustische Rückmeldung an
/// ein Weltereignis.</summary>
public sealed record SemanticCue(string Id, CueKind Kind, string Caption);

/// <summary>Die Parameter eines Klangs (423): Frequenz, Dauer, Rauschen, Akkord und
/// zweite Frequenz.</summary>
public readonly record struct CueSpec(
    float Hz,
    float Seconds,
    bool Noise,
    bool Chord,
    float SecondHz);

/// <summary>Die reinen Regeln, wann der Audio-Kanal hörbar ist (420): stummgeschaltet
/// oder unterhalb der Hörschwelle 0.001 schweigt er.</summary>
public static class AudioGate
{
    /// <summary>
    /// Exactly 0.001 counts as silent; muting wins regardless of volume.
    /// </summary>
    public static bool Allows(float volume, bool muted) => !muted && volume > 0.001f;

    /// <summary>Lautstärke in dB: unterhalb der Hörschwelle 0.001 ein fester Wert von
    /// -60 dB statt 20 * Log10(0) = float.NegativeInfinity.</summary>
    public static float VolumeDb(float volume) => volume <= 0.001f
        ? -60f
        : 20f * MathF.Log10(Math.Clamp(volume, 0.001f, 1f));
}
