namespace BlackHatCity.Core;

/// <summary>Die Register außerhalb des Spieler-Blobs: je Persister ein Schlüssel mit seinem JSON-Blob im Spielstand.</summary>
public sealed partial class GameState
{
    public const string CrewsMetaKey = "crews";
    public const string RivalMetaKey = "rival";

    /// <summary>Schreibt jedes Register unter seinem Schlüssel.</summary>
    public IReadOnlyDictionary<string, string> ExportMeta()
    {
        var meta = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [CrewsMetaKey] = CrewPersistence.Serialize(this),
            [CrewTreasury.MetaKey] = CrewTreasury.Serialize(this),
            [HostPersistence.MetaKey] = HostPersistence.Serialize(this),
            [ServicePersistence.MetaKey] = ServicePersistence.Serialize(this),
            [LicensePersistence.MetaKey] = LicensePersistence.Serialize(this),
            [UsedMarketPersistence.MetaKey] = UsedMarketPersistence.Serialize(this),
            [CollaborationPersistence.MetaKey] = CollaborationPersistence.Serialize(this),
            [MissionPersistence.MetaKey] = MissionPersistence.Serialize(this),
        };
        if (Alpha is { } alpha)
        {
            meta[SammlungDesk.MetaKey] = alpha.Sammlung.Serialize();
            meta[RisikoDesk.MetaKey] = alpha.Risiko.Serialize();
            meta[Reviere.MetaKey] = alpha.Reviere.Serialize();
            meta[BilanzDesk.MetaKey] = alpha.Bilanz.Serialize();
            meta[RivalMetaKey] = alpha.Rival.Serialize();
            meta[AlphaOperations.MetaKey] = alpha.Operations.Serialize();
        }
        return meta;
    }

    /// <summary>Spielt die Register nach den Spielern ein: Crews vor allem, was Crews nennt, Server vor den Sites;
    /// fehlende Schlüssel (ältere Stände) bleiben beim neuen Stand. Danach Abgleich und Migration.</summary>
    public void ImportMeta(IReadOnlyDictionary<string, string> meta)
    {
        void Take(string key, Action<string> apply) { if (meta.TryGetValue(key, out var json) && json.Length > 0) apply(json); }
        // Die Kasse steht auch im Crew-Register (Version 2), das die Crews neu anlegt: die Kasse zuerst, sonst zählt sie doppelt.
        Take(CrewTreasury.MetaKey, json => CrewTreasury.Apply(this, json));
        Take(CrewsMetaKey, json => CrewPersistence.Apply(this, json));
        Take(HostPersistence.MetaKey, json => HostPersistence.Apply(this, json));
        Take(ServicePersistence.MetaKey, json => ServicePersistence.Apply(this, json));
        Take(LicensePersistence.MetaKey, json => LicensePersistence.Apply(this, json));
        Take(UsedMarketPersistence.MetaKey, json => UsedMarketPersistence.Apply(this, json));
        Take(CollaborationPersistence.MetaKey, json => CollaborationPersistence.Apply(this, json));
        // Nach Kampagnen-Index und Uhr (SaveGames.Restore setzt sie vorher): der laufende Auftrag mit Frist und erfüllten Zielen.
        Take(MissionPersistence.MetaKey, json => MissionPersistence.Apply(this, json));
        if (Alpha is { } alpha)
        {
            Take(SammlungDesk.MetaKey, alpha.Sammlung.Restore);
            Take(RisikoDesk.MetaKey, alpha.Risiko.Restore);
            Take(Reviere.MetaKey, alpha.Reviere.Restore);
            Take(BilanzDesk.MetaKey, alpha.Bilanz.Restore);
            Take(RivalMetaKey, alpha.Rival.Restore);
            Take(AlphaOperations.MetaKey, alpha.Operations.Restore);
        }
        CrewPersistence.EnsureMigrated(this);
        UsedMarketPersistence.Reconcile(this);
        LicensePersistence.Reconcile(this);
        foreach (var player in Players.Values) Unlocks.Migrate(player, this);
    }
}
