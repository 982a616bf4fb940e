/*
 * Enumerations shared across the core, covering arenas, crews, knowledge, hosts, the map,
 * possession, rival and territory phases, site access and stage actions. Members without explicit
 * values are numbered from zero in declaration order. So the first member of each enum is its
 * default value, and inserting a member shifts the numbers of every member after it.
 */
namespace BlackHatCity.Core;

public enum ArenaKind { SafePublic, PrivatePve, ParticipationOpen, ConfirmedPvp }

public enum AuditStatus { Clean, Unchecked }

public enum CollectibleKind { Blueprint, Material, Module, Card, Cosmetic, Rack, Achievement, Monument, Boss, Vintage, Titleholder }

public enum CommandFeedbackKind { Idle, Pending, Confirmed, Rejected, Ambiguous }

public enum ConsentMark { None, Current, Stale, Refused }

public enum CosmeticCoverage { Applied, PreviewOnly, OpenExtension, LaterCut }

public enum CrewMarkKind { Help, Handoff, Support, Cover, Fragment, Target }

public enum CrewPresence { Online, Offline, Reconnect }

/// <summary>
/// The values rise with rank, so a numeric comparison orders Owner above Admin above Member,
/// whatever order the members are written in.
/// </summary>
public enum CrewRole { Owner = 2, Admin = 1, Member = 0 }

public enum CueKind { Insight, Access, Suspicion, Locating, Help, Transfer, Failure, Completion }

public enum EdgeKind { Link, Relay, Uplink }

public enum GuideAnchor { Board, Scene, Action, Trace, Rig }

public enum GuideStep { PickJob, Investigate, Access, Transfer, Danger, Retreat, HandIn, FirstPart, Done }

public enum HolderKind { Player, Crew }

public enum HostOwnerKind { Player, Crew, Npc }

public enum HostProfile { Relay, Compute, Dropzone }

/// <summary>
/// The explicit values 0 to 4 make the levels an ordered scale, so a comparison such as level &gt;=
/// Located covers Located, Examined and Accessible.
/// </summary>
public enum KnowledgeLevel { None = 0, Hint = 1, Located = 2, Examined = 3, Accessible = 4 }

public enum KnowledgeScope { Participant, Operation, World }

public enum LicenseModel { Personal, Crew, Released, Crafted }

public enum LicenseStatus { Active, Reserved, Revoked, Transferred }

public enum MapGlyph { Home, Workstation, Server, Relay, Security, PublicService }

public enum MapRole { Entry, OwnRelay, Hop, Side, Objective, Public, Home }

/// <summary>
/// UsedMarketPersistence parses saved part slots by these exact member names, case-sensitively.
/// Renaming a member makes saved parts in that slot fail to load.
/// </summary>
public enum PartSlot { Cpu, Ram, Storage, Network }

public enum PossessionKind { Offer, Owned, Installed, Locked, Pending }

public enum ProjectStage { Absent, Started, Building, Complete }

public enum ReconnectOutcome { Connected, BudgetExhausted, Shutdown }

public enum RevierIncidentPhase { Active, Retreat, Resolve, Cooldown }

public enum RevierPhase { Quiet, Open, Protected }

public enum RiskKind { Load, Bait, Beacon }

public enum RiskScopeKind { Npc, Rival, Revier }

public enum RivalPhase { Lobby, Confirm, Prepare, Active, Resolve, Closed }

public enum SammlungKind { Card, Rack, Module, Theme, Project }

public enum SiteAccess { Guest, Publisher, Admin }

public enum SiteBlockKind { Text, CrewCard, Depot, Shop }

public enum SiteLayer { Visit, Publish, Manage, PlayerSite }

public enum StageAction { Idle, Scan, Access, Link, Decrypt, Transfer, Logs, Disconnect }

public enum StageInterrupt { None, RouteBroken, LinkLost, ProcessStopped, Isolated }

public enum StageKind { Unknown, Workstation, Gateway, Archive, FileServer, CryptoVault, Login, Ice, Proxy, Honeypot }
