/*
 * An immutable positional record that holds one stored message's fields and compares by value
 * rather than by reference.
 */
namespace BlackHatCity.Core;

public sealed record SavedMessage(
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
    string Status);
