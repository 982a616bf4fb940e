namespace BlackHatCity.Core;

/// <summary>
/// One hour's slice shown on the BILANZ screen: gains (<see cref="In"/>), outflow
/// (<see cref="Out"/>), and the signed <see cref="Net"/> gain.
/// </summary>
public sealed record HourBucketDto(
    long Hour,
    int In,
    int Out,
    int Net,
    int Trades,
    int TradeVolume,
    int Losses,
    int Returns
);

/// <summary>
/// Owned upgrades grouped by kind for the BILANZ bottom bar: how many of this kind the
/// player holds and one catalogue id (by the id-prefix convention) to show its glyph.
/// </summary>
public sealed record UpgradeShareDto(string Id, string Kind, int Count);

/// <summary>
/// Read-only snapshot shared by the BILANZ-screen SHELL verb and app — one place computes
/// it. The counters mirror the ledger receipts; <see cref="Hours"/> follows ledger receipt
/// order; <see cref="Upgrades"/> groups owned upgrades by kind for the bottom bar.
/// </summary>
public sealed record BilanzDto(
    long Hour,
    int OwnHourNet,
    int OwnHourIn,
    int OwnHourOut,
    IReadOnlyList<HourBucketDto> Hours,
    IReadOnlyList<UpgradeShareDto> Upgrades,
    int OpenListings,
    int OpenVolume,
    int Fills,
    int TradeVolume,
    int Losses,
    int Returns,
    string Note
);

/// <summary>
/// The persisted running trade sheet — counters per hour. The BILANZ body reads these so
/// the screen still shows the session's sheet immediately after a restart.
/// </summary>
public sealed record SavedHour(
    long Hour,
    int In,
    int Out,
    int Trades,
    int TradeVolume,
    int Losses,
    int Returns
);
