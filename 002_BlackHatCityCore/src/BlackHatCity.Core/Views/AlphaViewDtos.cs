/*
 * A positional record that repeats SavedMessage's fields in the same order, then adds an Actions
 * list and optional ContractTitle and Reward arguments that default to null and 0.
 */
namespace BlackHatCity.Core;

public sealed record AlphaMessageDto(
    string Id,
    string Thread,
    string Kind,
    string From,
    string Subject,
    string Body,
    long Tick,
    bool Read,
    bool Archived,
    string? ContractId,
    string? OperationId,
    string? Attachment,
    int Amount,
    string Status,
    IReadOnlyList<string> Actions,
    string? ContractTitle = null,
    int Reward = 0);
