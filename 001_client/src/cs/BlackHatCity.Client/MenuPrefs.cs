namespace BlackHatCity.Client;

/// <summary>
/// Client-side preferences for menu presentation.
/// </summary>
public sealed class MenuPrefs
{
    /// <summary>Disable non-essential menu motion.</summary>
    public bool ReducedMotion { get; set; }

    /// <summary>Toggle the CRT overlay.</summary>
    public bool Crt { get; set; } = true;
}
