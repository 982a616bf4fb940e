namespace BlackHatCity.Core;

// Membre d'une équipe de tournoi, instantané pour l'écran (T104).
// Absent : membre retiré au relancement uniquement (§11.3.17) — refus
// ros_member_absent, ros_leader_needs_present_member pour le leader.
public sealed record RivalMemberSave(
    string Id,
    string Alias,
    string Side,
    bool Budget,
    bool Loadout,
    bool Ready,
    bool Downloaded,
    // Rôle dans l'équipe (§11.3.26) : "leader" ou "operator" ; null si non posé.
    string Role = null,
    bool Absent = false);
