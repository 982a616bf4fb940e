/*
 * Declares the enumerations shared across the game model. None sets explicit values, so each
 * member's number is its declared position from 0 and the first member is the default of an unset
 * field; inserting a member shifts every later number.
 */
namespace BlackHatCity.Core;

public enum Faction { Scene, Company, State, Syndicate, Activists, IndependentOperators, CreativeMinds }
public enum ObjectiveKind { Download, Delete, Sniff, Inject, Scan, Travel, Decide, Upload, Repair, Stealth, Obfuscate, Plant }
public enum FileKind { Data, Tool, Log, Virus, Blueprint, Evidence }
public enum MarketKind { Cpu, Ram, Storage, Battery, Bandwidth, QuickConnect, ToolTunnel, ToolSniff, ToolGhost, ToolRelay, ToolTraceDetector, SoftIpLookup, SoftDownloader, SoftDeleter, SoftLogDeleter, SoftLogDeleterUpgrade, SoftPasswordBreaker, SoftMonitorBypass, SoftTrojan, SoftWorm, SoftVirus, SoftKeySniffer, SoftLogModifier, SoftLogUnDeleter, SoftFirewallDisable, SoftFirewallBypass, Blueprint, GearLockpick, GearDecoder, GearCameraLoop, GearBribe, GearBioSpoof }
public enum ProcessKind { Download, Upload, Decrypt, PasswordBreak, MonitorBypass, FirewallBypass, RiskLoad }
public enum NodeKind { Server, Router, Firewall, Workstation, Proxy, Database, Vault, Console }
public enum SecurityClass { Lock, Keypad, Camera, Guard, Biometric }
public enum GearKind { Lockpick, Decoder, CameraLoop, Bribe, BioSpoof }
public enum TraceLevel { Invisible, Suspicion, ActivePursuit, Alarm, Manhunt, Compromised }
/// <summary>
/// CitySimulation.Travel lowers the encounter count by one in Fog, never below zero; Clear and Rain
/// leave it unchanged.
/// </summary>
public enum Weather { Clear, Rain, Fog }
/// <summary>
/// CitySimulation.Travel maps None and Low to zero encounters, Medium to one, and High to two.
/// </summary>
public enum PhysicalRisk { None, Low, Medium, High }
public enum VenueKind { HardwareShop, SoftwareShop, Fence, Building, Contact }
public enum CampaignAct { Entry, Ascent, Fall, Revenge, Freedom }
public enum MissionType { DataTheft, DataDeletion, Surveillance, Sabotage, SecurityTest, Infiltration }
public enum JobTrack { Blue, Red }
public enum JobCategory { Standard, Regular, Bounty }
public enum JobScope { Solo, Team, TeamOnly }
public enum MissionPhase { Preparation, Execution, Escape, Completed, Failed }
public enum AccessPoint { Wifi, Ethernet, Usb, Bluetooth, Cellular }
/// <summary>
/// Undecided comes first, so an Ending field left unset reads as Undecided.
/// </summary>
public enum Ending { Undecided, Ghost, Hero, Criminal }
/// <summary>
/// None is 0 and thus the value of an unset ConsequenceKind.
/// </summary>
public enum ConsequenceKind { None, ObjectiveChanged, SecurityEscalated, LaptopCompromised, MissionCompleted, MissionFailed }
public enum PingKind { Location, Node, Objective, Danger, Help }
public enum PvPStatus { Lobby, Preparation, Active, Resolution, Resolved }
