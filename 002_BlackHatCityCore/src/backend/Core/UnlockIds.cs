namespace BlackHatCity.Core;

/// Server-owned, serialized unlock ids. Sie bleiben bewusst stabile Klartext-IDs:
/// persistiert, serialisiert und im Manifest referenziert. (`crew.found` ist eine Marker-ID
/// für das Selbst-Gründen/Umziehen eines Crew-Servers — siehe `CrewService`; keine
/// Manifest-Fähigkeit.)
public static class UnlockIds
{
    public const string CrewFound = "crew.found";
    // Co-op: bestätigtes Lead-Mitglied.
    public const string CrewLead = "crew.lead";
    public const string RigTier2 = "rig.tier2";
    public const string RigTier3 = "rig.tier3";
    public const string RigTier4 = "rig.tier4";
    public const string ToolScanFein = "tool.scan-fein";
    public const string ToolScanRausch = "tool.scan-rausch";
    public const string ToolLogFilter = "tool.log-filter";
    public const string ToolCardAnalyse = "tool.karte-analyse";
    public const string ToolCardKanal = "tool.karte-kanal";
    public const string InfraPersonalRack = "infra.personal_rack";
    // Privileg des Crew-Server-Admins.
    public const string InfraCrewServerAdmin = "infra.crew_server_admin";
}
