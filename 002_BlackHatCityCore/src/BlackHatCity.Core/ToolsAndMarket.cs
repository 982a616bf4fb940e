/*
 * Holds the tool sizes used for storage accounting and the black-market laptop upgrades. TryBuy
 * finds an upgrade by id, ignoring case, checks the player's money, deducts the cost and then runs
 * the upgrade's Apply delegate on the laptop, reporting the result through message.
 */
namespace BlackHatCity.Core;

/// <summary>
/// Größen der Tools in MB.
/// </summary>
public static class ToolCatalog
{
    private static readonly Dictionary<string, int> Sizes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ip_lookup"] = 2, ["file_downloader"] = 4, ["file_deleter"] = 4,
        ["log_deleter"] = 6, ["trace_detector"] = 8, ["password_breaker"] = 8,
        ["monitor_bypass"] = 12, ["trojan"] = 10, ["worm"] = 10,
        ["virus"] = 8, ["keysniffer"] = 8, ["log_modifier"] = 6,
        ["log_undeleter"] = 8, ["firewall_disable"] = 8, ["firewall_bypass"] = 10,
    };

    /// <summary>
    /// The lookup ignores case, and an unlisted tool counts as 4 MB, so InstalledMb of ["trojan",
    /// "custom"] is 10 + 4 = 14.
    /// </summary>
    public static int Size(string tool) => Sizes.GetValueOrDefault(tool, 4);

    /// <summary>Speicherbedarf der installierten Software.</summary>
    public static int InstalledMb(IEnumerable<string> software) => software.Sum(Size);
}

/// <summary>
/// Schwarzmarkt — Hochrüstung des persönlichen Laptops.
/// </summary>
public sealed record HardwareUpgrade(string Id, string Name, decimal Cost, string Description, Action<Laptop> Apply);

public static class BlackMarket
{
    /// <summary>
    /// Each Apply changes the laptop in place; the battery upgrade sets the charge to 100 whatever
    /// the capacity.
    /// </summary>
    public static IReadOnlyList<HardwareUpgrade> Upgrades { get; } =
    [
        new("cpu", "Overclock CPU", 400m, "+1 CPU: schnellere Aktionen", l => l.Cpu++),
        new("ram", "RAM-Modul", 300m, "+2 RAM: mehr Daemons", l => l.Ram += 2),
        new("storage", "Verschlüsselter Speicher", 250m, "+128 MB Speicher", l => l.StorageMb += 128),
        new("battery", "Hochleistungsakku", 200m, "Akku auf 100 %", l => l.Battery = 100),
    ];

    public static bool TryBuy(Player player, string upgradeId, out string message)
    {
        var upgrade = Upgrades.FirstOrDefault(u => u.Id.Equals(upgradeId, StringComparison.OrdinalIgnoreCase));
        if (upgrade is null) { message = "Upgrade nicht verfügbar."; return false; }
        if (player.Money < upgrade.Cost) { message = "Nicht genug Credits."; return false; }
        // All listed costs are whole numbers, so the int cast deducts the full price; 400m takes
        // 400 credits.
        player.Money -= (int)upgrade.Cost;
        upgrade.Apply(player.Laptop);
        message = $"Installiert: {upgrade.Name}.";
        return true;
    }
}
