namespace BlackHatCity.Core
{
    /// <summary>The active crew's project, shaped for the result screen's project read.</summary>
    public sealed record ProjectDto(string Id, string Name, int Pooled, int Goal,
        bool Complete, bool CanClaim, bool Claimed, string Hint);
}
