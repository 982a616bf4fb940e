namespace BlackHatCity.Core;

/// <summary>
/// D-01. Read-only projection of the window the player stands in - what
/// is in the open, what it will cost, and how far that cost can go.
/// </summary>
public sealed record ParticipationCard(string Window, int SecondsLeft, string Exposed,
    string Budget, string LossCap, bool BeforeConfirm, bool Live, string Next);
