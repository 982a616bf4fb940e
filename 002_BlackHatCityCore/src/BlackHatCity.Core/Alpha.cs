using System.Collections.Generic;

namespace BlackHatCity.Core;

// The rendered result of one completed run.
public sealed record AlphaResultDto(string Outcome, string Headline, string ContractId, string ContractTitle, string OperationId, int Reward, int Reputation, int Loss, bool Contributed, string Contribution,
    IReadOnlyList<AlphaLootDto> Loot, IReadOnlyList<AlphaUnlockGainDto> Unlocks, IReadOnlyList<AlphaEventDto> Events, string BottleneckFact, string BottleneckNote, bool HistoryIncomplete,
    bool AlreadyClaimed, AlphaNextStepDto Next, long Tick);

// The stored slice of a result's loot.
public sealed record AlphaLootSave(string Kind, string Name, string Destination, bool Kept);

// One unlock gained or spent, stored with its id and title.
public sealed record AlphaUnlockSave(string Id, string Title);

// One banked consequence: its kind, the fact that fired, its note, and whether
// the fact was incomplete.
public sealed record AlphaEventSave(string Kind, string Fact, string Note, bool Incomplete);
