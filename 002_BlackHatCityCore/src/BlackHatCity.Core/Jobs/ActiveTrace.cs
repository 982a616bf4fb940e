namespace BlackHatCity.Core;

/// <summary>A trace working along the player's connection chain node by node; clearing the last node busts the player.</summary>
public sealed class ActiveTrace
{
    /// <summary>Chain nodes cleared so far; the trace busts us once this reaches the end.</summary>
    public int Cleared { get; set; }

    /// <summary>Progress into the node being cleared, 0.0..1.0.</summary>
    public double Progress { get; set; }

    /// <summary>Clear speed per game tick.</summary>
    public double Speed { get; set; }

    public List<string> Chain { get; } = new();

    /// <summary>Chain nodes the player has wiped; reaching one makes an unscripted trace go cold.</summary>
    public HashSet<string> Wiped { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool Busted { get; set; }

    /// <summary>Reached a wiped node — the trace stops without a bust.</summary>
    public bool Cold { get; set; }

    public int HopsTotal => Chain.Count;

    public bool Scripted { get; set; }

    public string? JobId { get; set; }

    /// <summary>Node currently being cleared (index Cleared). Null once the whole chain is cleared.</summary>
    public string? CurrentNode => Cleared < Chain.Count ? Chain[Cleared] : null;

    public bool Advance(bool connected, double slow = 1.0)
    {
        if (Busted || Cold) return false;
        string? node = CurrentNode;
        if (!Scripted && node != null && Wiped.Contains(node)) { Cold = true; return false; } // the trace goes cold quietly — no detection
        Progress += Speed * (connected ? 1.5 : 1.0) * slow;
        if (Progress < 1.0) return false;
        Progress = 0;
        Cleared++;
        if (Cleared >= Chain.Count) { Busted = true; return true; }
        return false;
    }

    /// <summary>Game ticks until the current node clears, at the current clear speed.</summary>
    public double EtaNodeTicks => Speed <= 0 ? 0 : Math.Ceiling((1.0 - Progress) / Speed);

    /// <summary>Game ticks until the whole chain clears.</summary>
    public double EtaTotalTicks => Speed <= 0 ? 0 : Math.Ceiling((Math.Max(0, Chain.Count - Cleared) - Progress) / Speed);
}
