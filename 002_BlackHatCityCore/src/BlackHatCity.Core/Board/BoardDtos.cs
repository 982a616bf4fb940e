namespace BlackHatCity.Core;

// A contract on the acquisition board.

public sealed record AlphaContract(
    string Id,
    string Title,
    string Brief,
    int Reward,
    int Security,
    int SizeMb,
    bool Encrypted,
    int RequiredJobs,
    bool Crew,
    string Family = "beschaffen");
