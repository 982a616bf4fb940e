/*
 * Immutable records that only carry display values for route hops, file transfers and trace
 * status, with no logic of their own.
 */
namespace BlackHatCity.Core;

public sealed record StageHop(string Ip, string Label, string Kind,
    bool Current, bool Tracer);

public sealed record TransferView(string ProcessId, string Kind, string Source,
    string Destination, string FileName, int DoneMb, int TotalMb, int Progress,
    int EtaTicks, double RateMb, string Bottleneck, string Direction, bool Live);

/// <summary>
/// Unlike TransferView's int, EtaTicks here is nullable, so a trace can carry no estimate.
/// </summary>
public sealed record TraceView(bool Suspicion, string SuspicionLabel, bool Locating,
    bool Progressing, string Node, bool ShowNode, bool ShowTimers, double Progress,
    double? EtaTicks, string Caption);
