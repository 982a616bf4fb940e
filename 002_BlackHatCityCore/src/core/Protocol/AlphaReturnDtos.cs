namespace BlackHatCity.Core;

/// <summary>
/// One record from the server's effect ledger.  <c>Elapsed</c> is intentionally absent: the server supplies only
/// an ordered fact, and rendering keeps that order instead of inventing exact durations.
/// </summary>
public sealed record AlphaEventDto(string Kind, string Fact, string Note, bool Incomplete);

/// <summary>Loot is classified by destination; <c>Kept</c> marks items that remain.</summary>
public sealed record AlphaLootDto(string Kind, string Name, string Destination, bool Kept);

/// <summary>A durable unlock effected by this return.</summary>
public sealed record AlphaUnlockGainDto(string Id, string Title);

/// <summary>The one explicit next action shown in the return panel.</summary>
public sealed record AlphaNextStepDto(string Title, string Detail, string OpenApp, string Command = null);
