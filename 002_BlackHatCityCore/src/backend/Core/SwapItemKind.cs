namespace BlackHatCity.Core;

/// Genau zwei Kinds: Lizenz-Übergabe und verbaute Part-Übergabe.
public enum SwapItemKind
{
    License,
    Part,
}

public enum SwapStatus
{
    Open,
    Completed,
    Cancelled,
}
