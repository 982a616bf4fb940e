namespace BlackHatCity.Core;

// Accès posé par la cyberosmos P2P (tool_id "peer-fog") : trace de l'accès qui
// ouvre le lien inter-nœuds P2P→Core. Persisté DANS RivalSealedSave (le replay a
// besoin de l'état d'accès posé par le tour). 6.6c.
public sealed record RivalAccessSave(
    string NodeId,
    string ActorId,
    string Source,
    long Tick);
