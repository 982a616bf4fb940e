/*
 * Positional records carrying rival implant and host data, plus a save record that refers to host
 * and actor by id.
 */
using System.Collections.Generic;

namespace BlackHatCity.Core;

public sealed record RivalImplantDto(
    string Host, string Kind, bool Mine, bool Veiled, bool Sensor, bool Fallback,
    int Load, int Cpu, int Bandwidth, bool Isolated);

/// <summary>
/// Each host record nests its implant records.
/// </summary>
public sealed record RivalHostDto(
    string Role, string Ip, int CpuUsed, int CpuTotal, int NpcCpu, int BwUsed, int BwTotal, int NpcBw,
    IReadOnlyList<RivalImplantDto> Implants);

/// <summary>
/// Lost defaults to false when omitted; record equality compares FoundBy by list reference, not
/// contents.
/// </summary>
public sealed record RivalImplantSave(
    string Id, string HostId, string ActorId, string Side, string Kind,
    bool Veil, bool Sensor, bool Fallback, int Load, bool Isolated,
    IReadOnlyList<string> FoundBy, bool Lost = false);
