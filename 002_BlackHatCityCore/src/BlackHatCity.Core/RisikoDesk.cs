/*
 * Runs the high-risk side system, which tracks simulated risk parcels, timed effects, published
 * updates, one mission per player, backups and status reports in ordinal-keyed dictionaries.
 * Execute turns a text subcommand into one private handler. Each handler changes that state, calls
 * Note to mark it dirty and often calls TryComplete, which pays a mission once its inspect, backup
 * and quarantine-or-restore steps are all set. Tick ends expired effects and overdue missions,
 * mirrors live Load effects into player process lists, and closes effects and updates whose Rival
 * or Revier scope has lapsed. View builds a per-viewer snapshot, and Serialize and Restore
 * round-trip all of it as versioned JSON.
 */
namespace BlackHatCity.Core;

public sealed class RisikoDesk
{
    /// <summary>
    /// Restore rejects any save whose Version is below 1 or above this value, so saves stamped with
    /// a higher number cannot be loaded here.
    /// </summary>
    public const int SaveVersion = 1;
    public const string MetaKey = "risiko";
    /// <summary>
    /// Credited once per mission by Pay, to the owner's Money and as an incoming bank record.
    /// </summary>
    public const int Reward = 400;

    /// <summary>
    /// Added to World.Tick in StartMission to form the Deadline; starting at tick 1000 gives 1600,
    /// and Tick fails the still-active mission once World.Tick reaches 1600.
    /// </summary>
    public int MissionTicks { get; set; } = 600;
    /// <summary>
    /// Lifetime of each new effect (Until = now + EffectTicks), also used as the mirrored process
    /// size and the duration shown in replies; changing it does not move the Until of effects
    /// already created.
    /// </summary>
    public int EffectTicks { get; set; } = 45;
    /// <summary>
    /// CallHelp sets HelpSlots to this value, and the HelpSlots &gt;= MaxHelp check then blocks a
    /// second call on the same mission.
    /// </summary>
    public const int MaxHelp = 1;
    /// <summary>
    /// Install and Apply refuse once the target already has this many live effects.
    /// </summary>
    public const int MaxEffectsPerTarget = 1;
    public const string CleanShopRule = "Nur saubere Pakete. Risikopakete gehören nicht in den sicheren Shop.";

    private readonly GameState _state;
    /// <summary>
    /// Invoked through Note after every state change; what "dirty" means is left to the caller that
    /// supplied it.
    /// </summary>
    private readonly Action _dirty;
    private readonly Dictionary<string, RiskParcel> _parcels = new(StringComparer.Ordinal);
    /// <summary>
    /// Ended effects stay here with Removed = true, so they are still serialized and still seen by
    /// HelperTargets.
    /// </summary>
    private readonly Dictionary<string, RiskEffect> _effects = new(StringComparer.Ordinal);
    /// <summary>
    /// Applied marks an update as used up, either by a player applying it or by ExpireOrphaned when
    /// its scope is no longer live.
    /// </summary>
    private readonly Dictionary<string, RiskUpdate> _updates = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by owner id, so each player has at most one mission record; StartMission overwrites a
    /// paid or failed one.
    /// </summary>
    private readonly Dictionary<string, RiskMission> _missions = new(StringComparer.Ordinal);
    /// <summary>
    /// Player id to the tick of their latest backup; only the key's presence is ever checked.
    /// </summary>
    private readonly Dictionary<string, long> _backups = new(StringComparer.Ordinal);
    /// <summary>
    /// Player id to the latest status text; each event overwrites the previous one.
    /// </summary>
    private readonly Dictionary<string, string> _reports = new(StringComparer.Ordinal);
    /// <summary>
    /// Target ids with an open help call on a non-NPC effect; BindPvpHelper removes the id once a
    /// helper takes the call.
    /// </summary>
    private readonly HashSet<string> _pvpHelp = new(StringComparer.Ordinal);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    public RisikoDesk(GameState state, Action dirty)
    {
        _state = state;
        _dirty = dirty;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is (mission in active or help phase) or (the
    /// player is target or source of any live effect).
    /// </summary>
    public bool Retains(string playerId)
    {
        return _missions.TryGetValue(playerId, out var mission) && mission.Phase is "active" or "help"
            || LiveEffects().Any(e => e.TargetId == playerId || e.SourceId == playerId);
    }

    /// <summary>
    /// The same rule as Retains applied to everyone; a null SourceId becomes "" and is then dropped
    /// by the length filter, and duplicates are removed ordinally.
    /// </summary>
    public IReadOnlyList<string> RetainedPlayers() => _missions.Values
        .Where(m => m.Phase is "active" or "help")
        .Select(m => m.OwnerId)
        .Concat(LiveEffects().SelectMany(e => new[] { e.TargetId, e.SourceId ?? "" }))
        .Where(id => id.Length > 0)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// tokens[0] is taken as the command word itself; a missing subcommand becomes "status", which,
    /// like any unknown word, falls to the usage line with ok = true. German and English aliases
    /// reach the same handler.
    /// </summary>
    public CommandResult Execute(Player player, string[] tokens)
    {
        var sub = (tokens.ElementAtOrDefault(1) ?? "status").ToLowerInvariant();
        return sub switch
        {
            "start" or "auftrag" => StartMission(player),
            "inspect" or "pruefen" or "prüfen" => Inspect(player, tokens.ElementAtOrDefault(2)),
            "quarantine" or "quarantäne" or "sperren" => Quarantine(player, tokens.ElementAtOrDefault(2)),
            "backup" or "sicherung" => Backup(player),
            "restore" or "wiederherstellen" => RestoreBackup(player),
            "install" or "einsetzen" => Install(player, tokens.ElementAtOrDefault(2)),
            "publish" or "veroeffentlichen" or "veröffentlichen" => Publish(player, tokens.ElementAtOrDefault(2)),
            "apply" or "update" or "einspielen" => Apply(player, tokens.ElementAtOrDefault(2)),
            "remove" or "entfernen" => Remove(player, tokens.ElementAtOrDefault(2)),
            "help" or "hilferuf" => CallHelp(player),
            "accept" or "annehmen" => AcceptHelp(player, tokens.ElementAtOrDefault(2)),
            "drop" or "abbrechen" => Abort(player),
            _ => Reply(true, "RISIKO / risiko start · backup · inspect [id] · quarantine [id] · restore · einsetzen [id] · publish last|koder|bake · apply [id] · remove [id] · help · accept · drop"),
        };
    }

    /// <summary>
    /// Order matters: effects and missions are expired first, so the SyncLoad pass after them
    /// already sees the ended Load effects and removes their processes in the same tick.
    /// </summary>
    public void Tick()
    {
        var now = _state.World.Tick;
        // Until > 0 skips effects with no end tick; the query is copied with ToArray before
        // EndEffect mutates the effects it filters on.
        foreach (var effect in _effects.Values.Where(e => !e.Removed && e.Until > 0 && e.Until <= now).ToArray())
            EndEffect(effect, "abgelaufen");
        // Only phase "active" is checked here, so a mission in phase "help" is not failed by its
        // deadline; Deadline > 0 skips records without one.
        foreach (var m in _missions.Values.Where(m => m.Phase == "active" && m.Deadline > 0 && m.Deadline <= now).ToArray())
            FailMission(m, "Zeitfenster zu. Sicherung und Quarantäne zählen nur innerhalb des Auftrags.");
        foreach (var player in _state.Players.Values)
            SyncLoad(player);
        ExpireOrphaned();
    }

    /// <summary>
    /// Gives an arriving player the RiskLoad process that matches any Load effect already live on
    /// them.
    /// </summary>
    public void Attach(Player player) => SyncLoad(player);

    /// <summary>
    /// Returns whether the player stays bound. Without a running mission, only being the target of
    /// a live effect counts (being the source does not, unlike Retains); a running mission is
    /// failed and true is returned.
    /// </summary>
    public bool Drop(string playerId)
    {
        if (!_missions.TryGetValue(playerId, out var mission) || mission.Phase is not ("active" or "help"))
            return LiveEffects().Any(e => e.TargetId == playerId);
        FailMission(mission, "Verbindung verloren; der Hochrisikoauftrag endet ohne Auszahlung.");
        return true;
    }

    /// <summary>
    /// Builds everything one viewer may see: their parcels, visible non-removed effects, unapplied
    /// updates in their scope, and their own mission fields.
    /// </summary>
    public RisikoDeskDto View(string viewer)
    {
        var mission = _missions.GetValueOrDefault(viewer);
        var now = _state.World.Tick;
        var parcels = _parcels.Values.Where(p => VisibleParcel(p, viewer)).Select(p => ToParcel(p, viewer)).ToArray();
        var effects = _effects.Values.Where(e => !e.Removed && VisibleEffect(e, viewer)).Select(e => ToEffect(e, now)).ToArray();
        var updates = _updates.Values.Where(u => !u.Applied && VisibleUpdate(u, viewer)).Select(u => new RisikoUpdateDto(
            u.Id, RiskCatalog.KindName(u.Kind), RiskCatalog.ScopeName(u.Scope), AliasOf(u.PublisherId), u.Applied,
            "Nur über gültigen Update-Zugang. Ein Seitenbesuch setzt nichts ein.")).ToArray();
        // Remaining ticks only while active: Deadline 1600 at tick 1550 gives 50, a passed
        // deadline clamps to 0, and the help phase reports 0.
        var left = mission?.Phase == "active" ? (int)Math.Max(0, mission.Deadline - now) : 0;
        var access = HasUpdateAccess(viewer, out _, out _);
        // Status label is "npc-update" for active or help, "done" for paid and null for failed or
        // no mission; the help-slot count falls back to OpenHelpSlots when there is no mission.
        return new RisikoDeskDto(
            mission?.Phase is "active" or "help" ? "npc-update" : mission?.Phase == "paid" ? "done" : null,
            mission?.Phase, left,
            _reports.GetValueOrDefault(viewer), _backups.ContainsKey(viewer), access,
            mission?.HelpSlots ?? OpenHelpSlots(viewer), parcels, effects, updates,
            ["Schaden begrenzt", "Dauer sichtbar", "Entfernen: quarantine/restore/remove", "Hilferuf 1 Platz", "Scope: Auftrag oder Vorfall"]);
    }

    /// <summary>
    /// Enums are stored as their names so Restore can parse them back; _pvpHelp is not saved on its
    /// own but folded into each effect's HelpOpen flag for that effect's target.
    /// </summary>
    public string Serialize()
    {
        var save = new RisikoSave(
            SaveVersion,
            _parcels.Values.Select(p => new RisikoParcelSave(p.Id, p.Kind.ToString(), p.HolderId, p.Audit.ToString(), p.Inspected, p.Quarantined, p.Installed, p.Scope.ToString(), p.ScopeId, p.ChannelId, p.CreatedAt)).ToArray(),
            _effects.Values.Select(e => new RisikoEffectSave(e.Id, e.Kind.ToString(), e.TargetId, e.SourceId, e.Scope.ToString(), e.ScopeId, e.Until, e.Quarantined, e.Removed, e.Revealed, e.Damage, e.HelperId, _pvpHelp.Contains(e.TargetId))).ToArray(),
            _updates.Values.Select(u => new RisikoUpdateSave(u.Id, u.Kind.ToString(), u.PublisherId, u.Scope.ToString(), u.ScopeId, u.ChannelId, u.Applied)).ToArray(),
            _missions.Values.Select(m => new RisikoMissionSave(m.OwnerId, m.Phase, m.Deadline, m.ParcelId, m.Inspected, m.Quarantined, m.BackedUp, m.Restored, m.Paid, m.HelperId, m.HelpSlots)).ToArray(),
            _backups.Select(p => new RisikoBackupSave(p.Key, p.Value)).ToArray(),
            _reports);
        return System.Text.Json.JsonSerializer.Serialize(save, Json);
    }

    /// <summary>
    /// Deserialization errors and the version check both come before the Clear, so a rejected save
    /// leaves the current state untouched; after that, the whole state is rebuilt from the save.
    /// </summary>
    public void Restore(string json)
    {
        var save = System.Text.Json.JsonSerializer.Deserialize<RisikoSave>(json, Json);
        // A null result or an out-of-range version throws InvalidOperationException.
        if (save is null || save.Version < 1 || save.Version > SaveVersion)
            throw new InvalidOperationException("Nicht unterstützte Risiko-Registerversion.");
        _parcels.Clear(); _effects.Clear(); _updates.Clear(); _missions.Clear(); _backups.Clear(); _reports.Clear(); _pvpHelp.Clear();
        foreach (var p in save.Parcels ?? [])
        {
            // Entries whose Kind or Scope name does not parse are skipped silently rather than
            // failing the load.
            if (!Enum.TryParse<RiskKind>(p.Kind, ignoreCase: true, out var kind)) continue;
            if (!Enum.TryParse<RiskScopeKind>(p.Scope, ignoreCase: true, out var scopeKind)) continue;
            _parcels[p.Id] = new RiskParcel
            {
                Id = p.Id, Kind = kind, HolderId = p.HolderId,
                Audit = Enum.TryParse<AuditStatus>(p.Audit, ignoreCase: true, out var a) ? a : AuditStatus.Unchecked,
                Inspected = p.Inspected, Quarantined = p.Quarantined, Installed = p.Installed,
                Scope = scopeKind, ScopeId = p.ScopeId ?? "", ChannelId = p.ChannelId, CreatedAt = p.CreatedAt,
            };
        }
        foreach (var e in save.Effects ?? [])
        {
            if (!Enum.TryParse<RiskKind>(e.Kind, ignoreCase: true, out var kind)) continue;
            if (!Enum.TryParse<RiskScopeKind>(e.Scope, ignoreCase: true, out var scopeKind)) continue;
            _effects[e.Id] = new RiskEffect
            {
                Id = e.Id, Kind = kind, TargetId = e.TargetId, SourceId = e.SourceId,
                Scope = scopeKind, ScopeId = e.ScopeId ?? "", Until = e.Until,
                Quarantined = e.Quarantined, Removed = e.Removed, Revealed = e.Revealed,
                Damage = e.Damage, HelperId = e.HelperId,
            };
            // Rebuilds the open-help set from the per-effect flag written by Serialize.
            if (e.HelpOpen) _pvpHelp.Add(e.TargetId);
        }
        foreach (var u in save.Updates ?? [])
        {
            if (!Enum.TryParse<RiskKind>(u.Kind, ignoreCase: true, out var kind)) continue;
            if (!Enum.TryParse<RiskScopeKind>(u.Scope, ignoreCase: true, out var scopeKind)) continue;
            _updates[u.Id] = new RiskUpdate { Id = u.Id, Kind = kind, PublisherId = u.PublisherId, Scope = scopeKind, ScopeId = u.ScopeId, ChannelId = u.ChannelId, Applied = u.Applied };
        }
        foreach (var m in save.Missions ?? [])
            _missions[m.OwnerId] = new RiskMission { OwnerId = m.OwnerId, Phase = m.Phase, Deadline = m.Deadline, ParcelId = m.ParcelId, Inspected = m.Inspected, Quarantined = m.Quarantined, BackedUp = m.BackedUp, Restored = m.Restored, Paid = m.Paid, HelperId = m.HelperId, HelpSlots = m.HelpSlots };
        foreach (var b in save.Backups ?? [])
            _backups[b.PlayerId] = b.Tick;
        // A missing Reports section is treated as an empty map.
        foreach (var (key, text) in save.Reports ?? new Dictionary<string, string>())
            _reports[key] = text;
    }

    // ------------------------------------------------------------ commands

    private CommandResult StartMission(Player player)
    {
        // The == true comparisons treat a null Alpha as "not busy", so the mission can start when
        // that subsystem is absent.
        if (_state.Alpha?.BusyWithOperation(player.Id) == true || _state.Alpha?.Rival.Retains(player.Id) == true || _state.Alpha?.Reviere.Retains(player.Id) == true)
            return Reply(false, "Erst den laufenden Einsatz, das Match oder das Revier beenden, dann den Hochrisikoauftrag.");
        // Only a running mission blocks; a paid or failed one is replaced by the new record below.
        if (_missions.TryGetValue(player.Id, out var active) && active.Phase is "active" or "help")
            return Reply(false, "Dieser Hochrisikoauftrag läuft bereits.");
        // Mission parcels are NPC-scoped Load parcels whose ScopeId is the player's own id and
        // which have no channel.
        var parcel = NewParcel(player.Id, RiskKind.Load, RiskScopeKind.Npc, player.Id, null);
        parcel.Audit = AuditStatus.Unchecked;
        _parcels[parcel.Id] = parcel;
        // Deadline example: tick 200 with MissionTicks 600 gives 800. The help slot stays closed
        // until CallHelp.
        _missions[player.Id] = new RiskMission
        {
            OwnerId = player.Id, Phase = "active", Deadline = _state.World.Tick + MissionTicks,
            ParcelId = parcel.Id, HelpSlots = 0,
        };
        _reports[player.Id] = "NPC-Depot hat ein ungeprüftes Update bereitgestellt. Zuerst sichern, dann prüfen, dann sperren. Kein realer Code.";
        Note();
        // Parcel ids are 32-character "N" GUIDs, so the first 8 characters always exist.
        return Reply(true, $"Hochrisikoauftrag gestartet ({MissionTicks}s). Paket {parcel.Id[..8]} ist ungeprüft. risiko backup · inspect · quarantine. Sichere Shops bleiben unberührt.");
    }

    /// <summary>
    /// Always succeeds and overwrites the stored tick; the mission flag is set only for a running
    /// mission, and TryComplete follows because the backup may be the last missing step.
    /// </summary>
    private CommandResult Backup(Player player)
    {
        _backups[player.Id] = _state.World.Tick;
        if (_missions.TryGetValue(player.Id, out var mission) && mission.Phase is "active" or "help")
            mission.BackedUp = true;
        Note();
        TryComplete(player);
        return Reply(true, "Saubere Sicherung angelegt. restore holt diesen Stand zurück und beendet simulierte Last.");
    }

    /// <summary>
    /// With no token, FindParcel picks the caller's own parcel first, else the first visible one,
    /// which a helper sees for the owner.
    /// </summary>
    private CommandResult Inspect(Player player, string? token)
    {
        var parcel = FindParcel(player, token);
        if (parcel is null) return Reply(false, "Kein solches Paket. risiko inspect [id].");
        if (!CanHandle(player, parcel)) return Reply(false, "Paketprüfung nur im eigenen Auftrag oder als gerufener Helfer.");
        parcel.Inspected = true;
        // Inspection records the check but leaves the audit state at Unchecked.
        parcel.Audit = AuditStatus.Unchecked;
        // The flag goes on the holder's mission in any phase, so an inspection by a helper counts
        // for the owner.
        if (_missions.TryGetValue(parcel.HolderId, out var m)) m.Inspected = true;
        Note();
        TryComplete(player);
        return Reply(true, $"{RiskCatalog.KindName(parcel.Kind)} · Dauer {EffectTicks}s · Schaden: {RiskCatalog.DamageText(parcel.Kind)}. Entfernen: quarantine, restore oder remove. Hilferuf möglich. Scope {RiskCatalog.ScopeName(parcel.Scope)}. Kein realer Code.");
    }

    /// <summary>
    /// Lookup order: a token is tried as an effect id first, then as a parcel; a token that matches
    /// neither falls through to the first live effect the caller may defend.
    /// </summary>
    private CommandResult Quarantine(Player player, string? token)
    {
        if (!string.IsNullOrEmpty(token))
        {
            var directEffect = FindEffect(player, token);
            if (directEffect is not null) return QuarantineEffect(player, directEffect);
        }

        var parcel = FindParcel(player, token);
        if (parcel is not null)
        {
            if (!CanHandle(player, parcel)) return Reply(false, "Quarantäne nur für eigenes Paket oder als Helfer.");
            parcel.Quarantined = true;
            if (_missions.TryGetValue(parcel.HolderId, out var m)) m.Quarantined = true;
            // Quarantining a parcel also ends the holder's live effects in the same scope, which
            // for a mission parcel means the NPC-scope Load effect.
            foreach (var live in LiveEffects().Where(e => e.TargetId == parcel.HolderId && e.Scope == parcel.Scope))
                EndEffect(live, "quarantäne");
            Note();
            TryComplete(player);
            return Reply(true, $"Paket {parcel.Id[..8]} in Quarantäne. Einsetzen gesperrt, laufende Last beendet. Kein Shop-Inhalt.");
        }

        var effect = LiveEffects().FirstOrDefault(e => e.TargetId == player.Id || HelperOf(e.TargetId) == player.Id);
        if (effect is not null)
            return QuarantineEffect(player, effect);
        return Reply(false, "Nichts zu sperren. risiko quarantine [id].");
    }

    /// <summary>
    /// Ends the effect with reason "quarantäne", which sets its Quarantined flag. It also marks the
    /// target's first not-yet-quarantined parcel of that scope and the target's mission (any phase)
    /// as quarantined.
    /// </summary>
    private CommandResult QuarantineEffect(Player player, RiskEffect effect)
    {
        if (!CanDefend(player, effect)) return Reply(false, "Quarantäne nur für den Betroffenen oder den gerufenen Helfer im selben Scope.");
        EndEffect(effect, "quarantäne");
        var parcel = FindParcelByHolder(effect.TargetId, effect.Scope);
        if (parcel is not null) parcel.Quarantined = true;
        if (_missions.TryGetValue(effect.TargetId, out var m)) m.Quarantined = true;
        Note();
        TryComplete(player);
        return Reply(true, $"Effekt {effect.Id[..8]} in Quarantäne. Schaden, Dauer und Scope enden jetzt.");
    }

    /// <summary>
    /// The guard passes if the caller has a stored backup, their own mission is flagged BackedUp,
    /// or any player they help has a backup. A helper without their own backup can therefore still
    /// restore for the owner.
    /// </summary>
    private CommandResult RestoreBackup(Player player)
    {
        if (!_backups.ContainsKey(player.Id) && !(_missions.TryGetValue(player.Id, out var own) && own.BackedUp)
            && HelperTargets(player.Id).All(id => !_backups.ContainsKey(id)))
            return Reply(false, "Keine Sicherung. Zuerst risiko backup.");
        // Restore clears live effects on the caller and on every player they help, in any scope.
        var targets = new HashSet<string>(StringComparer.Ordinal) { player.Id };
        foreach (var id in HelperTargets(player.Id)) targets.Add(id);
        foreach (var effect in LiveEffects().Where(e => targets.Contains(e.TargetId)).ToArray())
            EndEffect(effect, "restore");
        // Restored is set only on the caller's own running mission.
        if (_missions.TryGetValue(player.Id, out var m) && m.Phase is "active" or "help") m.Restored = true;
        Note();
        TryComplete(player);
        return Reply(true, "Sicherung eingespielt. Simulierte Last entfernt. Kauf-Assets und Shop-Bestand bleiben.");
    }

    /// <summary>
    /// Self-installation is allowed only for the holder's own, non-quarantined, NPC-scope parcel
    /// and only under the per-target effect cap; it does not call TryComplete.
    /// </summary>
    private CommandResult Install(Player player, string? token)
    {
        var parcel = FindParcel(player, token);
        if (parcel is null || parcel.HolderId != player.Id) return Reply(false, "Kein eigenes Paket zum Einsetzen.");
        if (parcel.Quarantined) return Reply(false, "Paket liegt in Quarantäne. Einsetzen gesperrt.");
        if (parcel.Scope != RiskScopeKind.Npc) return Reply(false, "PvP-Pakete laufen nur über den gültigen Update-Zugang (risiko apply), nicht über freies Einsetzen.");
        if (LiveEffects().Count(e => e.TargetId == player.Id) >= MaxEffectsPerTarget)
            return Reply(false, "Bereits ein aktiver Effekt. Erst entfernen oder abwarten.");
        // Source and target are the same player here, so ApplyEffect writes only the target
        // report.
        ApplyEffect(player.Id, player.Id, parcel.Kind, parcel.Scope, parcel.ScopeId, null);
        parcel.Installed = true;
        Note();
        return Reply(true, $"Simulierter {RiskCatalog.KindName(parcel.Kind)}-Effekt aktiv ({EffectTicks}s). {RiskCatalog.DamageText(parcel.Kind)}. Entfernen: quarantine, restore oder remove.");
    }

    private CommandResult Publish(Player player, string? kindText)
    {
        var kind = RiskCatalog.ParseKind(kindText);
        if (kind is null) return Reply(false, "risiko publish last|koder|bake. Nur simulierte Effekte, kein realer Code.");
        // Access requires a non-empty update channel from Rival or Revier; the channel becomes
        // both ScopeId and ChannelId of the update.
        if (!HasUpdateAccess(player.Id, out var scope, out var channel) || channel is null)
            return Reply(false, "Kein gültiger Update-Zugang. Erst den Logistik-Host im Vorfall öffnen. Ein Seitenbesuch reicht nicht.");
        // At most one unapplied update per publisher per channel.
        if (_updates.Values.Any(u => !u.Applied && u.PublisherId == player.Id && u.ScopeId == channel))
            return Reply(false, "In diesem Scope läuft bereits eine Zustellung.");
        var update = new RiskUpdate
        {
            Id = Guid.NewGuid().ToString("N"), Kind = kind.Value, PublisherId = player.Id,
            Scope = scope, ScopeId = channel, ChannelId = channel,
        };
        _updates[update.Id] = update;
        Note();
        return Reply(true, $"Simuliertes {RiskCatalog.KindName(kind.Value)}-Update auf dem Depot. Gegenpartei muss es bewusst einspielen. Besuch oder Shop setzen nichts ein.");
    }

    /// <summary>
    /// Checks run in order: visible open update, not the caller's own, caller in its scope, not yet
    /// applied, and below the effect cap. The applier becomes the target and the publisher the
    /// source.
    /// </summary>
    private CommandResult Apply(Player player, string? token)
    {
        var update = FindUpdate(player, token);
        if (update is null) return Reply(false, "Kein offenes Update in deinem Scope. Ein Seitenbesuch spielt nichts ein.");
        if (update.PublisherId == player.Id) return Reply(false, "Das eigene Update trifft dich nicht.");
        if (!InScope(player.Id, update.Scope, update.ScopeId)) return Reply(false, "Dieses Update liegt außerhalb deines Scopes.");
        if (update.Applied) return Reply(false, "Dieses Update ist bereits eingespielt.");
        if (LiveEffects().Count(e => e.TargetId == player.Id) >= MaxEffectsPerTarget)
            return Reply(false, "Bereits ein aktiver Effekt. Erst entfernen.");
        // Marked applied before the effect is created, so each update yields exactly one effect.
        update.Applied = true;
        ApplyEffect(player.Id, update.PublisherId, update.Kind, update.Scope, update.ScopeId,
            RevealFor(update.Kind, update.Scope, update.ScopeId));
        Note();
        return Reply(true, $"Update eingespielt: {RiskCatalog.KindName(update.Kind)} für {EffectTicks}s. {RiskCatalog.DamageText(update.Kind)}. Hilferuf: risiko help.");
    }

    /// <summary>
    /// A matching token wins; otherwise the first live effect where the caller is target or the
    /// target's helper is used, and CanDefend is still checked afterwards.
    /// </summary>
    private CommandResult Remove(Player player, string? token)
    {
        var effect = FindEffect(player, token)
                     ?? LiveEffects().FirstOrDefault(e => e.TargetId == player.Id || HelperOf(e.TargetId) == player.Id);
        if (effect is null) return Reply(false, "Kein sichtbarer Effekt zum Entfernen.");
        if (!CanDefend(player, effect)) return Reply(false, "Entfernen nur als Betroffener oder gerufener Helfer im selben Scope.");
        EndEffect(effect, "remove");
        Note();
        TryComplete(player);
        return Reply(true, $"Effekt {effect.Id[..8]} entfernt. Dauer vorbei, Schaden beendet, Scope geschlossen.");
    }

    /// <summary>
    /// The mission path opens one help slot and moves the phase to "help"; otherwise, a live
    /// non-NPC effect on the caller opens a help call in _pvpHelp.
    /// </summary>
    private CommandResult CallHelp(Player player)
    {
        // Hochrisikoauftrag (NPC)
        if (_missions.TryGetValue(player.Id, out var mission) && mission.Phase == "active")
        {
            // A taken helper also blocks, even though AcceptHelp has reset HelpSlots to 0.
            if (mission.HelpSlots >= MaxHelp || !string.IsNullOrEmpty(mission.HelperId))
                return Reply(false, "Hilferuf-Platz ist belegt.");
            mission.HelpSlots = MaxHelp;
            mission.Phase = "help";
            Note();
            return Reply(true, "Hilferuf offen. Ein Helfer: risiko accept [alias]. Nur Prüfung, Quarantäne und Restore.");
        }

        // PvP-/Vorfall-Effekt
        if (LiveEffects().Any(e => e.TargetId == player.Id && e.Scope != RiskScopeKind.Npc))
        {
            if (OpenHelpSlots(player.Id) >= MaxHelp) return Reply(false, "Hilferuf ist bereits offen.");
            MarkHelp(player.Id);
            Note();
            return Reply(true, "Hilferuf im Vorfall offen. Ein Helfer nimmt an und darf entfernen.");
        }
        return Reply(false, "Kein aktiver Auftrag oder Effekt für einen Hilferuf.");
    }

    /// <summary>
    /// With an alias, the open mission whose owner alias matches case-insensitively is chosen,
    /// which may be the caller's own and is then refused. Without an alias, the first open mission
    /// not owned by the caller is chosen. Only when no mission matches is a PvP call tried.
    /// </summary>
    private CommandResult AcceptHelp(Player player, string? alias)
    {
        var mission = !string.IsNullOrEmpty(alias)
            ? _missions.Values.FirstOrDefault(m => m.Phase == "help" && m.HelpSlots > 0
                && AliasOf(m.OwnerId).Equals(alias, StringComparison.OrdinalIgnoreCase))
            : _missions.Values.FirstOrDefault(m => m.Phase == "help" && m.HelpSlots > 0 && m.OwnerId != player.Id);
        if (mission is not null)
        {
            if (mission.OwnerId == player.Id) return Reply(false, "Du kannst deinen eigenen Hilferuf nicht annehmen.");
            if (!string.IsNullOrEmpty(mission.HelperId)) return Reply(false, "Der Platz ist belegt.");
            // Taking the slot closes it (HelpSlots 0) but leaves the phase at "help".
            mission.HelperId = player.Id;
            mission.HelpSlots = 0;
            Note();
            return Reply(true, $"Hilferuf von {AliasOf(mission.OwnerId)} angenommen. inspect, quarantine, restore — kein Einsetzen.");
        }

        var pvpHelp = FindOpenPvpHelp(player, alias);
        if (pvpHelp is null) return Reply(false, "Kein offener Hilferuf.");
        BindPvpHelper(pvpHelp, player.Id);
        Note();
        return Reply(true, $"Hilferuf von {AliasOf(pvpHelp)} angenommen. remove oder quarantine im gemeinsamen Scope.");
    }

    /// <summary>
    /// Any mission not yet paid or failed can be aborted, and it ends through FailMission without
    /// payout.
    /// </summary>
    private CommandResult Abort(Player player)
    {
        if (!_missions.TryGetValue(player.Id, out var mission) || mission.Phase is "paid" or "failed")
            return Reply(false, "Kein laufender Hochrisikoauftrag.");
        FailMission(mission, "Auftrag abgebrochen.");
        return Reply(true, "Hochrisikoauftrag beendet. Offene Effekte enden, Shops bleiben sauber.");
    }

    // ------------------------------------------------------------ effects

    private void ApplyEffect(string targetId, string sourceId, RiskKind kind, RiskScopeKind scope, string scopeId, string? revealed)
    {
        var effect = new RiskEffect
        {
            Id = Guid.NewGuid().ToString("N"), Kind = kind, TargetId = targetId, SourceId = sourceId,
            Scope = scope, ScopeId = scopeId, Until = _state.World.Tick + EffectTicks,
            Damage = kind == RiskKind.Load ? 1 : 0,
            Revealed = revealed ?? RevealFor(kind, scope, scopeId),
        };
        _effects[effect.Id] = effect;
        // Syncing here makes a Load effect's process appear immediately instead of at the next
        // Tick.
        if (_state.Players.TryGetValue(targetId, out var player)) SyncLoad(player);
        _reports[targetId] = $"Simulierter {RiskCatalog.KindName(kind)}-Effekt ({EffectTicks}s). {RiskCatalog.DamageText(kind)}.";
        // The source gets a report only when it differs from the target; it shows the revealed
        // value if one exists.
        if (sourceId != targetId)
            _reports[sourceId] = "Zustellung aktiv. " + (effect.Revealed is { Length: > 0 } r ? $"Sichtbar: {r}." : "Begrenzter Effekt, kein Besitzwechsel.");
    }

    /// <summary>
    /// Setting Until to now makes remaining time read 0. Quarantined is set only for the
    /// "quarantäne" reason and is reset to false for any other reason.
    /// </summary>
    private void EndEffect(RiskEffect effect, string reason)
    {
        effect.Removed = true;
        effect.Quarantined = reason == "quarantäne";
        effect.Until = _state.World.Tick;
        if (_state.Players.TryGetValue(effect.TargetId, out var player)) SyncLoad(player);
        _reports[effect.TargetId] = $"Effekt {RiskCatalog.KindName(effect.Kind)} {reason}.";
    }

    /// <summary>
    /// Keeps at most one RiskLoad process per player. All of them are removed when no live Load
    /// effect targets the player, and none is added if one already exists, so the process id stays
    /// tied to the effect that created it.
    /// </summary>
    private void SyncLoad(Player player)
    {
        var effect = LiveEffects().FirstOrDefault(e => e.TargetId == player.Id && e.Kind == RiskKind.Load);
        var existing = player.Processes.Where(p => p.Kind == ProcessKind.RiskLoad).ToArray();
        if (effect is null)
        {
            foreach (var p in existing) player.Processes.Remove(p);
            return;
        }
        if (existing.Length > 0) return;
        // Process id uses the first 8 characters of the effect id; size is EffectTicks with zero
        // progress and zero rate.
        player.Processes.Add(new HackProcess
        {
            Id = "risk-" + effect.Id[..8], Kind = ProcessKind.RiskLoad, Label = "Simulierter Last-Effekt",
            CpuLoad = 1, RamLoad = 1, TotalMb = EffectTicks, DoneMb = 0, RateMb = 0,
        });
    }

    /// <summary>
    /// Uses the caller's own mission, else the mission keyed by whatever HelperOf returns for the
    /// caller's id. Payment needs Inspected, BackedUp and either Quarantined or Restored: for
    /// example inspect, then backup, then restore pays on the restore.
    /// </summary>
    private void TryComplete(Player player)
    {
        if (!_missions.TryGetValue(player.Id, out var mission)) mission = _missions.GetValueOrDefault(HelperOf(player.Id) ?? "");
        if (mission is null || mission.Paid) return;
        if (mission.Phase is "failed" or "paid") return;
        var mitigated = mission.Inspected && mission.BackedUp && (mission.Quarantined || mission.Restored);
        if (!mitigated) return;
        Pay(mission);
    }

    /// <summary>
    /// If the owner is not in Players, nothing changes and a later call can still pay. Otherwise
    /// the mission is closed, credited, its NPC effects ended and its parcel quarantined.
    /// </summary>
    private void Pay(RiskMission mission)
    {
        if (mission.Paid) return;
        if (!_state.Players.TryGetValue(mission.OwnerId, out var player)) return;
        mission.Paid = true;
        mission.Phase = "paid";
        mission.HelpSlots = 0;
        player.Money += Reward;
        player.Bank.Record("Ein", "Hochrisikoauftrag", player.AccountNumber.ToString(), Reward, _state.World.Tick);
        foreach (var effect in LiveEffects().Where(e => e.TargetId == mission.OwnerId && e.Scope == RiskScopeKind.Npc))
            EndEffect(effect, "abschluss");
        if (_parcels.TryGetValue(mission.ParcelId, out var pack)) pack.Quarantined = true;
        _reports[mission.OwnerId] = $"AUFTRAG ABGERECHNET / +{Reward} CR. Paket geprüft, gesichert und isoliert. Shops unberührt.";
        Note();
    }

    /// <summary>
    /// Ends only the owner's NPC-scope effects; PvP or Revier effects on the owner keep running.
    /// </summary>
    private void FailMission(RiskMission mission, string report)
    {
        mission.Phase = "failed";
        mission.HelpSlots = 0;
        foreach (var effect in LiveEffects().Where(e => e.TargetId == mission.OwnerId && e.Scope == RiskScopeKind.Npc))
            EndEffect(effect, "ende");
        _reports[mission.OwnerId] = report;
        Note();
    }

    // ------------------------------------------------------------ scope checks

    private bool HasUpdateAccess(string playerId, out RiskScopeKind scope, out string? channel)
    {
        scope = RiskScopeKind.Rival;
        channel = null;
        if (_state.Alpha?.Rival.HasUpdateAccess(playerId) == true)
        {
            channel = _state.Alpha.Rival.UpdateChannelId(playerId);
            return channel is { Length: > 0 };
        }
        if (_state.Alpha?.Reviere.HasUpdateAccess(playerId) == true)
        {
            scope = RiskScopeKind.Revier;
            channel = _state.Alpha.Reviere.UpdateChannelId(playerId);
            return channel is { Length: > 0 };
        }
        return false;
    }

    /// <summary>
    /// Rival and Revier require membership plus a matching update channel. For the NPC scope,
    /// scopeId is ignored and any mission record in any phase, or a helper found by HelperOf, is
    /// enough.
    /// </summary>
    private bool InScope(string playerId, RiskScopeKind scope, string scopeId)
    {
        return scope switch
        {
            RiskScopeKind.Rival => _state.Alpha?.Rival.LiveMembers(playerId).Contains(playerId) == true
                                   && string.Equals(_state.Alpha.Rival.UpdateChannelId(playerId), scopeId, StringComparison.Ordinal),
            RiskScopeKind.Revier => _state.Alpha?.Reviere.IncidentMembers(playerId).Contains(playerId) == true
                                    && string.Equals(_state.Alpha.Reviere.UpdateChannelId(playerId), scopeId, StringComparison.Ordinal),
            _ => _missions.ContainsKey(playerId) || HelperOf(playerId) is not null,
        };
    }

    /// <summary>
    /// Load effects reveal nothing. Rival scope finds the player whose current match id equals
    /// scopeId; Revier scope finds the territory whose incident id equals it. Beacon reveals the
    /// entry or gate value and other kinds the logistics value; otherwise a fixed fallback string
    /// is returned.
    /// </summary>
    private string? RevealFor(RiskKind kind, RiskScopeKind scope, string scopeId)
    {
        if (kind == RiskKind.Load) return null;
        if (scope == RiskScopeKind.Rival)
        {
            foreach (var pid in _state.Players.Keys)
            {
                var m = _state.Alpha?.Rival.Current(pid);
                if (m is null || m.Id != scopeId) continue;
                return kind == RiskKind.Beacon ? m.Entry! : m.Logistics!;
            }
        }
        if (scope == RiskScopeKind.Revier)
        {
            var key = RevierCatalog.All.Select(d => d.Id).FirstOrDefault(id => _state.Alpha?.Reviere.Territory(id)?.Incident?.Id == scopeId);
            if (key is { Length: > 0 } && RevierCatalog.Find(key) is { } def)
                return kind == RiskKind.Beacon ? def.GateIp : def.LogisticsIp;
        }
        return "10.40.9.9";
    }

    /// <summary>
    /// NPC effects are left to their own timers. Rival effects end when Rival is not live or the
    /// target's channel changed; every other non-NPC scope is checked against Reviere the same way.
    /// </summary>
    private void ExpireOrphaned()
    {
        foreach (var effect in LiveEffects().ToArray())
        {
            if (effect.Scope == RiskScopeKind.Npc) continue;
            var still = effect.Scope switch
            {
                RiskScopeKind.Rival => _state.Alpha?.Rival.IsLive == true && _state.Alpha.Rival.UpdateChannelId(effect.TargetId) == effect.ScopeId,
                _ => _state.Alpha?.Reviere.Retains(effect.TargetId) == true && _state.Alpha.Reviere.UpdateChannelId(effect.TargetId) == effect.ScopeId,
            };
            if (!still) EndEffect(effect, "scope-ende");
        }
        // Unapplied updates whose system is no longer live are marked applied, which hides them
        // and frees the publisher to publish again.
        foreach (var update in _updates.Values.Where(u => !u.Applied).ToArray())
        {
            var live = update.Scope == RiskScopeKind.Rival ? _state.Alpha?.Rival.IsLive == true : _state.Alpha?.Reviere.IsLive == true;
            if (!live) update.Applied = true;
        }
    }

    private RiskParcel NewParcel(string holderId, RiskKind kind, RiskScopeKind scope, string scopeId, string? channel) => new()
    {
        Id = Guid.NewGuid().ToString("N"), Kind = kind, HolderId = holderId, Audit = AuditStatus.Unchecked,
        Scope = scope, ScopeId = scopeId, ChannelId = channel, CreatedAt = _state.World.Tick,
    };

    /// <summary>
    /// Only parcels the player may see are searched. A token matches the full id or any prefix
    /// case-insensitively, and an empty token counts as none.
    /// </summary>
    private RiskParcel? FindParcel(Player player, string? token)
    {
        var visible = _parcels.Values.Where(p => VisibleParcel(p, player.Id)).ToArray();
        if (!string.IsNullOrEmpty(token))
            return visible.FirstOrDefault(p => p.Id.Equals(token, StringComparison.OrdinalIgnoreCase) || p.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase));
        return visible.FirstOrDefault(p => p.HolderId == player.Id) ?? visible.FirstOrDefault();
    }

    /// <summary>
    /// Skips parcels already in quarantine, so repeated quarantines mark the next parcel of that
    /// holder and scope.
    /// </summary>
    private RiskParcel? FindParcelByHolder(string holderId, RiskScopeKind scope)
        => _parcels.Values.FirstOrDefault(p => p.HolderId == holderId && p.Scope == scope && !p.Quarantined);

    /// <summary>
    /// Without a token there is no match; callers supply their own fallback.
    /// </summary>
    private RiskEffect? FindEffect(Player player, string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        return _effects.Values.FirstOrDefault(e => !e.Removed && VisibleEffect(e, player.Id)
                                                   && (e.Id.Equals(token, StringComparison.OrdinalIgnoreCase) || e.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase)));
    }

    private RiskUpdate? FindUpdate(Player player, string? token)
    {
        var visible = _updates.Values.Where(u => !u.Applied && VisibleUpdate(u, player.Id)).ToArray();
        if (!string.IsNullOrEmpty(token))
            return visible.FirstOrDefault(u => u.Id.Equals(token, StringComparison.OrdinalIgnoreCase) || u.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase));
        return visible.FirstOrDefault();
    }

    /// <summary>
    /// Parcels are seen by their holder and the holder's helper. Effects are also seen by their
    /// source and anyone in their scope, and updates by their publisher and anyone in scope.
    /// </summary>
    private bool VisibleParcel(RiskParcel parcel, string viewer) => parcel.HolderId == viewer || HelperOf(parcel.HolderId) == viewer;
    private bool VisibleEffect(RiskEffect effect, string viewer) => effect.TargetId == viewer || effect.SourceId == viewer || HelperOf(effect.TargetId) == viewer || InScope(viewer, effect.Scope, effect.ScopeId);
    private bool VisibleUpdate(RiskUpdate update, string viewer) => update.PublisherId == viewer || InScope(viewer, update.Scope, update.ScopeId);
    private bool CanHandle(Player player, RiskParcel parcel) => parcel.HolderId == player.Id || HelperOf(parcel.HolderId) == player.Id;
    private bool CanDefend(Player player, RiskEffect effect) => effect.TargetId == player.Id || HelperOf(effect.TargetId) == player.Id;

    /// <summary>
    /// A mission helper takes precedence; otherwise the HelperId of the first non-removed effect on
    /// the owner is used, which may be null.
    /// </summary>
    private string? HelperOf(string ownerId)
    {
        if (_missions.TryGetValue(ownerId, out var m) && !string.IsNullOrEmpty(m.HelperId))
            return m.HelperId;
        return _effects.Values.FirstOrDefault(e => e.TargetId == ownerId && !e.Removed)?.HelperId;
    }

    /// <summary>
    /// Lazy and unfiltered by phase or Removed, so finished missions and ended effects still count
    /// and the same id can be yielded more than once.
    /// </summary>
    private IEnumerable<string> HelperTargets(string helperId)
    {
        foreach (var m in _missions.Values.Where(m => m.HelperId == helperId)) yield return m.OwnerId;
        foreach (var e in _effects.Values.Where(e => e.HelperId == helperId)) yield return e.TargetId;
    }

    private void MarkHelp(string playerId) => _pvpHelp.Add(playerId);

    /// <summary>
    /// A running mission reports its own HelpSlots. Otherwise it is 1 only while a PvP call is open
    /// and some live effect on the player still has no helper.
    /// </summary>
    private int OpenHelpSlots(string viewer)
    {
        if (_missions.TryGetValue(viewer, out var m) && m.Phase is "active" or "help")
            return m.HelpSlots;
        return _pvpHelp.Contains(viewer) && LiveEffects().Any(e => e.TargetId == viewer && e.HelperId is null) ? 1 : 0;
    }

    /// <summary>
    /// Returns the first open caller other than the player, optionally filtered by alias, who still
    /// has a live, unhelped effect.
    /// </summary>
    private string? FindOpenPvpHelp(Player player, string? alias)
    {
        foreach (var owner in _pvpHelp)
        {
            if (owner == player.Id) continue;
            if (!string.IsNullOrEmpty(alias) && !AliasOf(owner).Equals(alias, StringComparison.OrdinalIgnoreCase)) continue;
            if (LiveEffects().Any(e => e.TargetId == owner && e.HelperId is null)) return owner;
        }
        return null;
    }

    /// <summary>
    /// Closes the call and assigns the helper to the owner's currently live effects; effects
    /// applied later start without one.
    /// </summary>
    private void BindPvpHelper(string ownerId, string helperId)
    {
        _pvpHelp.Remove(ownerId);
        foreach (var e in LiveEffects().Where(e => e.TargetId == ownerId)) e.HelperId = helperId;
    }

    /// <summary>
    /// Evaluated lazily against the current tick on each enumeration.
    /// </summary>
    private IEnumerable<RiskEffect> LiveEffects() => _effects.Values.Where(e => !e.Removed && e.Until > _state.World.Tick);

    /// <summary>
    /// Mission parcels are labelled as NPC updates. The help flag is false when the holder has no
    /// mission, because a null HelpSlots compared with &gt; 0 is false.
    /// </summary>
    private RisikoParcelDto ToParcel(RiskParcel parcel, string viewer) => new(
        parcel.Id, RiskCatalog.KindName(parcel.Kind),
        parcel.Kind == RiskKind.Load && parcel.Scope == RiskScopeKind.Npc ? "NPC-Update" : RiskCatalog.KindName(parcel.Kind) + "-Paket",
        SoftwareCatalog.AuditName(parcel.Audit),
        parcel.Inspected, parcel.Quarantined, parcel.Installed,
        RiskCatalog.ScopeName(parcel.Scope), EffectTicks, RiskCatalog.DamageText(parcel.Kind),
        "quarantine · restore · remove",
        _missions.GetValueOrDefault(parcel.HolderId)?.HelpSlots > 0,
        parcel.HolderId == viewer);

    /// <summary>
    /// Help is shown as open only while the effect has no helper and either its target's mission
    /// has a slot or its target has an open PvP call.
    /// </summary>
    private RisikoEffectDto ToEffect(RiskEffect effect, long now) => new(
        effect.Id, RiskCatalog.KindName(effect.Kind), AliasOf(effect.TargetId),
        RiskCatalog.ScopeName(effect.Scope),
        (int)Math.Max(0, effect.Until - now), effect.Damage,
        "quarantine · restore · remove",
        effect.HelperId is null && _missions.TryGetValue(effect.TargetId, out var m) && m.HelpSlots > 0 || effect.HelperId is null && _pvpHelp.Contains(effect.TargetId),
        effect.Quarantined, effect.Revealed);

    /// <summary>
    /// Falls back to the raw id when the player is not loaded.
    /// </summary>
    private string AliasOf(string id) => _state.Players.TryGetValue(id, out var p) ? p.Alias : id;

    /// <summary>
    /// Every reply, including refusals, increments the shared state Revision.
    /// </summary>
    private CommandResult Reply(bool ok, string text) => new(ok, [text], ++_state.Revision);

    private void Note() => _dirty();

    /// <summary>
    /// Mutable per-parcel state; Id, Kind and HolderId are fixed when it is created.
    /// </summary>
    private sealed class RiskParcel
    {
        public required string Id { get; init; }
        public required RiskKind Kind { get; init; }
        public required string HolderId { get; init; }
        public bool Inspected { get; set; }
        public bool Quarantined { get; set; }
        public bool Installed { get; set; }
        public RiskScopeKind Scope { get; set; }
        public string? ChannelId { get; set; }
        public long CreatedAt { get; set; }
        public AuditStatus Audit { get; set; } = AuditStatus.Unchecked;
        public string ScopeId { get; set; } = "";
    }

    /// <summary>
    /// Until is the first tick at which the effect is no longer live, and Removed never goes back
    /// to false.
    /// </summary>
    private sealed class RiskEffect
    {
        public required string Id { get; init; }
        public required RiskKind Kind { get; init; }
        public required string TargetId { get; init; }
        public string? SourceId { get; set; }
        public RiskScopeKind Scope { get; set; }
        public long Until { get; set; }
        public bool Quarantined { get; set; }
        public bool Removed { get; set; }
        public string? Revealed { get; set; }
        public int Damage { get; set; }
        public string? HelperId { get; set; }
        public string ScopeId { get; set; } = "";
    }

    /// <summary>
    /// ScopeId and ChannelId both hold the publisher's update channel from Publish.
    /// </summary>
    private sealed class RiskUpdate
    {
        public required string Id { get; init; }
        public required RiskKind Kind { get; init; }
        public required string PublisherId { get; init; }
        public RiskScopeKind Scope { get; set; }
        public required string ScopeId { get; init; }
        public required string ChannelId { get; init; }
        public bool Applied { get; set; }
    }

    /// <summary>
    /// Phase moves from "active" to "help", "paid" or "failed", and the four step flags decide
    /// payment in TryComplete.
    /// </summary>
    private sealed class RiskMission
    {
        public required string OwnerId { get; init; }
        public long Deadline { get; set; }
        public required string ParcelId { get; init; }
        public bool Inspected { get; set; }
        public bool Quarantined { get; set; }
        public bool BackedUp { get; set; }
        public bool Restored { get; set; }
        public bool Paid { get; set; }
        public string? HelperId { get; set; }
        public int HelpSlots { get; set; }
        public string Phase { get; set; } = "active";
    }
}
