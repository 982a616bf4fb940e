namespace BlackHatCity.Core;

/// <summary>
/// One project as the player sees it: where it stands (<see cref="Stage"/>),
/// what it is called (<see cref="Label"/>), how much has been pooled
/// (<see cref="Pooled"/> of <see cref="Goal"/>), the
/// <see cref="Decorate"/> flag and a <see cref="Hint"/>.
/// </summary>
public sealed record ProjectFace(
    ProjectStage Stage,
    string Label,
    int Pooled,
    int Goal,
    bool Decorate,
    string Hint);
