using System.Security.Cryptography;

namespace BlackHatCity.Core;

/// <summary>
/// Der Rechner eines Spielers: je Slot genau ein Teil eingebaut,
/// der Rest liegt im Lager.
/// </summary>
public sealed class Rig
{
    public const int StockCapacity = 6;

    public Dictionary<PartSlot, PartItem> Installed { get; } = new();

    /// <summary>Lager, reihenfolgeerhaltend.</summary>
    public List<PartItem> Stock { get; } = new();

    /// <summary>Jedes Teil am Rechner — eingebaut und im Lager.</summary>
    public IEnumerable<PartItem> All => Installed.Values.Concat(Stock);

    /// <summary>Eingebauter Wert eines Slots, 0 ohne Teil.</summary>
    public int ValueOf(PartSlot slot) =>
        Installed.TryGetValue(slot, out PartItem? part) ? part.Value : 0;
}
