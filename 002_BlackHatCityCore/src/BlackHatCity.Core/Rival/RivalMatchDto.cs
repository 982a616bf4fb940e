using System.Collections.Generic;

namespace BlackHatCity.Core;

// DTO D’ÉCRAN du protocole monomot de ce tour (§11.3) : l’expression statique du
// match, exposée aux surfaces mobile / web / terminal. Il ne porte AUCUN index de
// fin de tour (l’enregistrement scellé NE CONTIENT PAS cet index avant l’issue —
// règle 8 du §11.3, protection du monomot) : seul le compte à rebours absolu est
// publié. Le lint (T096) interdit le champ EndOfTurn ici.

public sealed record RivalMatchDto(
    string Id,
    string Phase,
    int SecondsLeft,
    string Outcome,
    string Winner,
    IReadOnlyList<RivalSideDto> Sides,
    IReadOnlyList<RivalEffectDto> Effects,
    IReadOnlyList<string> Tools,
    int Budget,
    string EntryIp,
    string Side,
    bool OwnBudget,
    bool OwnLoadout,
    bool OwnReady,
    bool Spectator,
    string Report,
    // Rôle du joueur local dans son équipe (§11.3.26, T108) : "leader" ou
    // "operator" ; null avant tout saisi.
    string OwnRole = null,
    // Plan visible des hôtes — Dispositions uniquement (§11.3.25.2, T109) ;
    // jamais dans Stude / Rétro / ops-replay (pas de terme « DMZ »).
    IReadOnlyList<RivalHostDto> Hosts = null,
    // Alertes de cyberosmos Peer FOG (T110) : codes fixes, clairs, pas de
    // narration ; vide sans événement.
    IReadOnlyList<string> Alerts = null);
