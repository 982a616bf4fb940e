/*
 * Immutable positional record holding one result's text, counts, flags and tick, plus read-only
 * lists of other save records and a nested next-step record; generated equality compares each
 * field, lists included, with that field's own Equals.
 */
using System.Collections.Generic;

namespace BlackHatCity.Core;

public sealed record AlphaResultSave(
    string Outcome,
    string Headline,
    string ContractId,
    string ContractTitle,
    string OperationId,
    int Reward,
    int Reputation,
    int Loss,
    bool Contributed,
    string Contribution,
    IReadOnlyList<AlphaLootSave> Loot,
    IReadOnlyList<AlphaUnlockSave> Unlocks,
    IReadOnlyList<AlphaEventSave> Events,
    string BottleneckFact,
    string BottleneckNote,
    bool HistoryIncomplete,
    bool AlreadyClaimed,
    AlphaNextStepSave Next,
    long Tick);
