/*
 * Holds a fixed catalog of rack host models with their prices, ownership limits and per-tier
 * capacities. Model ids match case-insensitively, and a null or unknown id falls back to the
 * standard model. That normalized model chooses the capacity table used by the profile hints.
 * Profile text is parsed from several aliases, and a repeatable id is derived from a player id by
 * hashing.
 */
namespace BlackHatCity.Core;

public static class HostCatalog
{
    public const string Standard = "standard";
    public const string Compact = "compact";

    public const int BuyPrice = 1200;
    public const int CompactPrice = 800;
    public const int UpgradePrice = 800;
    /// <summary>
    /// Capacity only separates tier 2 and above from lower tiers, so any tier past this still gets
    /// the tier-2 values.
    /// </summary>
    public const int MaxTier = 2;

    // Feste Grenzen dieses Schnitts: ein Rack je Besitz.
    public const int MaxPersonal = 1;
    public const int MaxCrew = 1;

    public static readonly IReadOnlyList<HostModel> Models =
    [
        new HostModel(
            Standard,
            "Standard-Rack",
            BuyPrice,
            "Ohne eigenen Server fehlt Relay, Rechnen und Depot; Laptop-Upgrades ersetzen das nicht.",
            "Ausgewogene Kapazität, drei Profile, Ausbau auf Stufe 2.",
            "Teuer. Genau ein persönliches Rack — Modellwahl beim Kauf, kein späterer Tausch in diesem Schnitt.",
            "rack buy oder op upgrade relay. C04-Freigabe infra.personal_rack.",
            "Maximal eines persönlich und eines je Crew. Kein zweites Modell parallel."),
        new HostModel(
            Compact,
            "Kompakt-Rack",
            CompactPrice,
            "Das Standard-Rack ist teuer und für reinen Relay-Betrieb überdimensioniert.",
            "Günstiger, stärkere Relay-Bremse, passt zu leisen Builds.",
            "Weniger CPU, Depot und Rechentempo. Dieselbe C04-Sperre. Kein zweites Rack.",
            "rack buy compact oder rack buy crew compact.",
            "Ersetzt nicht das Standard-Rack: wer schon eines hat, kauft keins dazu."),
    ];

    /// <summary>
    /// Searches Models case-insensitively; a null or unknown id returns null because Equals against
    /// null is false.
    /// </summary>
    public static HostModel? FindModel(string id) =>
        Models.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For example, "COMPACT" gives the canonical "compact", while null or "xl" gives the standard
    /// id.
    /// </summary>
    public static string NormalizeModel(string id) => FindModel(id)?.Id ?? Standard;

    /// <summary>
    /// This is an exact, case-sensitive match, so any id other than the lowercase compact id,
    /// including null, is priced at BuyPrice.
    /// </summary>
    public static int PriceOf(string model) => model == Compact ? CompactPrice : BuyPrice;

    public static HostCapacity Capacity(int tier) => Capacity(Standard, tier);

    public static HostCapacity Capacity(string model, int tier)
    {
        // Normalizing first means any casing of the compact id selects the compact table, and the
        // null model passed from ProfileHint selects the standard table.
        bool compact = NormalizeModel(model) == Compact;
        if (compact)
        {
            return tier >= 2
                ? new HostCapacity(2, 4, 64, 16, 0.55, 5)
                : new HostCapacity(1, 2, 32, 8, 0.7, 3);
        }

        return tier >= 2
            ? new HostCapacity(4, 8, 128, 24, 0.62, 7)
            : new HostCapacity(2, 4, 64, 12, 0.8, 4);
    }

    /// <summary>
    /// Any profile other than Compute or Dropzone, including an undefined enum value, is named
    /// Relay.
    /// </summary>
    public static string ProfileName(HostProfile profile) => profile switch
    {
        HostProfile.Compute => "Rechnen",
        HostProfile.Dropzone => "Depot",
        _ => "Relay",
    };

    public static string Label(HostProfile profile) => ProfileName(profile);

    public static string ProfileHint(HostProfile profile, int tier, string? model = null)
    {
        var cap = Capacity(model, tier);
        return profile switch
        {
            HostProfile.Compute =>
                $"Entschlüsseln und Login-Knacken laufen auf dem Rack (Tempo {cap.ComputeRate}), nicht auf dem Laptop.",
            HostProfile.Dropzone =>
                $"Beute bis {cap.Storage} MB landet im Rack-Depot, auch wenn die Laptop-Platte voll ist.",
            _ =>
                $"Unauffälliger Hop im nächsten Einsatz; bremst die Rückverfolgung auf {cap.RelayBrake:0.00}×.",
        };
    }

    /// <summary>
    /// Trims the text and lowercases it with the invariant culture, so " CPU " parses to Compute;
    /// unmatched text returns null for the caller to reject.
    /// </summary>
    public static HostProfile? ParseProfile(string text) => text.Trim().ToLowerInvariant() switch
    {
        "relay" or "hop" => HostProfile.Relay,
        "compute" or "rechnen" or "cpu" => HostProfile.Compute,
        "dropzone" or "depot" or "drop" or "stash" => HostProfile.Dropzone,
        _ => null,
    };

    /// <summary>
    /// SHA-256 gives 32 bytes, which is 64 hex characters. These are lowercased and cut to the
    /// first 32, so the same player id always maps to the same id.
    /// </summary>
    public static string MigratedId(string playerId) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("c03|" + playerId + "|own_relay")))
            .ToLowerInvariant()[..32];
}
