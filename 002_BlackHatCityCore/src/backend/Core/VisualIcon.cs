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
}
