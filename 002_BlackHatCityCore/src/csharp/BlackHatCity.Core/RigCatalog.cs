/*
 * Keeps a fixed list of parts per slot and answers lookups against it: by model name, by slot for
 * the items on sale sorted by value, and for the next upgrade above a current value. It also maps
 * slots to unit and label strings, and maps wire or UI words back to slots. Migrated turns a bare
 * legacy slot value into a PartItem, taking model and name from the catalog when a part matches
 * both slot and value.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BlackHatCity.Core;

public sealed record PartDefinition(string Model, PartSlot Slot, string Name, int Value, int Price)
{
    public string Unit => RigCatalog.Unit(Slot);
    /// <summary>
    /// Price 0 marks each slot's starter part (cpu-3, ram-6, disk-128, net-6), so Offers never
    /// lists it.
    /// </summary>
    public bool ForSale => Price > 0;
}

/// <summary>
/// One concrete part owned by a player: Id tells apart copies of the same model, and the price is
/// not carried over.
/// </summary>
public sealed class PartItem
{
    public required string Id { get; init; }
    public required string Model { get; init; }
    public required PartSlot Slot { get; init; }
    public required string Name { get; init; }
    public required int Value { get; init; }
}

/// <summary>Statischer Teilekatalog plus das Markt-Angebot je Slot,
/// aufsteigend nach Wert.</summary>
public static class RigCatalog
{
    /// <summary>
    /// NextAbove walks these in value order, so Ram at current value 8 skips ram-8 and returns
    /// ram-10, while at 12 it returns null.
    /// </summary>
    public static readonly IReadOnlyList<PartDefinition> Parts =
    [
        new("cpu-3", PartSlot.Cpu, "Kernel 3", 3, 0),
        new("cpu-4", PartSlot.Cpu, "Kernel 4", 4, 400),
        new("cpu-5", PartSlot.Cpu, "Kernel 5", 5, 800),
        new("cpu-6", PartSlot.Cpu, "Kernel 6", 6, 1200),
        new("ram-6", PartSlot.Ram, "Riegel 6", 6, 0),
        new("ram-8", PartSlot.Ram, "Riegel 8", 8, 200),
        new("ram-10", PartSlot.Ram, "Riegel 10", 10, 400),
        new("ram-12", PartSlot.Ram, "Riegel 12", 12, 600),
        new("disk-128", PartSlot.Storage, "Platte 128", 128, 0),
        new("disk-256", PartSlot.Storage, "Platte 256", 256, 350),
        new("disk-384", PartSlot.Storage, "Platte 384", 384, 700),
        new("disk-512", PartSlot.Storage, "Platte 512", 512, 1050),
        new("net-6", PartSlot.Network, "Leitung 6", 6, 0),
        new("net-9", PartSlot.Network, "Leitung 9", 9, 500),
        new("net-12", PartSlot.Network, "Leitung 12", 12, 1000),
        new("net-15", PartSlot.Network, "Leitung 15", 15, 1500),
        new("net-18", PartSlot.Network, "Leitung 18", 18, 2000)
    ];

    /// <summary>
    /// Keys are compared case-insensitively, so Find("CPU-4") returns cpu-4; two models differing
    /// only in case would make this initializer throw.
    /// </summary>
    private static readonly Dictionary<string, PartDefinition> ByModel =
        Parts.ToDictionary(p => p.Model, StringComparer.OrdinalIgnoreCase);

    public static PartDefinition? Find(string model) => ByModel.GetValueOrDefault(model);

    /// <summary>Die verkäuflichen Teile eines Slots, günstig vor teuer.</summary>
    public static IEnumerable<PartDefinition> Offers(PartSlot slot) =>
        Parts.Where(p => p.Slot == slot && p.ForSale).OrderBy(p => p.Value);

    /// <summary>Nächsthöheres verkäufliches Teil über dem Istwert.
    /// Kein Höheres → <c>null</c>.</summary>
    public static PartDefinition? NextAbove(PartSlot slot, int currentValue) =>
        Offers(slot).FirstOrDefault(p => p.Value > currentValue);

    /// <summary>
    /// Every slot other than the three named falls to "MB/s", which is how Network gets its unit.
    /// </summary>
    public static string Unit(PartSlot slot) => slot switch
    {
        PartSlot.Cpu => "Kerne",
        PartSlot.Ram => "GB",
        PartSlot.Storage => "MB",
        _ => "MB/s"
    };

    public static string Label(PartSlot slot) => slot switch
    {
        PartSlot.Cpu => "CPU",
        PartSlot.Ram => "RAM",
        PartSlot.Storage => "Speicher",
        _ => "Netzkarte"
    };

    /// <summary>Slot-Wort vom Wire und UI-Namen.</summary>
    public static PartSlot? ParseSlot(string text) => text.ToLowerInvariant() switch
    {
        "cpu" => PartSlot.Cpu,
        "ram" => PartSlot.Ram,
        "disk" or "storage" or "speicher" => PartSlot.Storage,
        "link" or "net" or "network" or "netzkarte" or "leitung" => PartSlot.Network,
        _ => null
    };

    /// <summary>Altbestand als Teil: Kennung deterministisch aus Spieler und
    /// Slot, Modell und Name aus dem Katalog, sonst ein Ersatzname.</summary>
    public static PartItem Migrated(string playerId, PartSlot slot, int value)
    {
        // Starter parts match here too. With no match, Cpu value 7 becomes model "cpu-7" and name
        // "Altbestand CPU 7".
        PartDefinition? model = Parts.FirstOrDefault(p => p.Slot == slot && p.Value == value);
        return new PartItem
        {
            Id = StableId(playerId, slot),
            Slot = slot,
            Value = value,
            Model = model?.Model ?? $"{slot.ToString().ToLowerInvariant()}-{value}",
            Name = model?.Name ?? $"Altbestand {Label(slot)} {value}"
        };
    }

    /// <summary>
    /// The same player and slot always hash to the same id, keeping repeated migration stable; the
    /// id is the first 32 of the 64 lowercase hex characters.
    /// </summary>
    public static string StableId(string playerId, PartSlot slot) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"c01|{playerId}|{slot}"))).ToLowerInvariant()[..32];
}
