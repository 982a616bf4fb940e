namespace BlackHatCity.Core;

/// <summary>Der komplette Bühnenzustand für eine Darstellung (PRES-03).</summary>
public sealed record StageView(StageKind Kind, string KindLabel, string SimState, IReadOnlyList<StageHop> Hops,
    TransferView? Transfer, TraceView Trace, StageAction Action, StageInterrupt Interrupt, bool Particles);
