namespace BlackHatCity.Core;

/// Closed, server-serialized visual-icon kind. Clients resolve these to icons;
/// icons are semantic.
public enum VisualIcon
{
    Computer,
    Server,
    Relay,
    Security,
    File,
    Access,
    Knowledge,
    Ownership,
    Crew,
    Danger,
    Operations,
    Map,
    Mail,
    Jobs,
    Browser,
    Notepad,
    City,
    Building,
    Contacts,
    Faction,
    Market,
    License,
    Pvp,
    Territory,
    Collection,
    Mods,
    // The client's pictogram vocabulary (Pictogram, MapLegend, StyleLegend).
    Selected, Traced, Chip, Json, Link, ContrastHigh, MotionReduced, Opportunity, ConnectionStrong, Database, ContactsList,
    Radar, Detection, SignalBad, ConnectionWeak, WarningTriangle, BriefcaseTech, Coin, Log, Stats, CooldownBar,
    ObjectiveTech, Reputation, SlammingCard, DrawCard, TradeCards, NodeHotspot,
}
