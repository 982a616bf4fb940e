using System.Collections.Generic;

namespace BlackHatCity.Core
{
    /// Ein Implantat auf einem Host, live.
    public sealed record RevierImplantDto(string Host, string Kind, bool Mine, bool Veiled,
        bool Sensor, bool Fallback, bool Harden, bool Quiet, int Load, int Cpu, int Bandwidth,
        bool Isolated, string Band, int SecondsLeft);

    /// Ein Host im Revier mit seinen Implantaten.
    public sealed record RevierHostDto(string Role, string Ip, int CpuUsed, int CpuTotal,
        int NpcCpu, int BwUsed, int BwTotal, int NpcBw,
        IReadOnlyList<RevierImplantDto> Implants);

    /// Eine Revier-Karte.
    public sealed record RevierCardDto(string Id, string Name, string Phase, int SecondsLeft,
        int Holders, int Exposed, int Incidents, string GateIp, int Alarm, string Band);
}
