/*
 * Parses PvP balance JSON with case-insensitive property names; StandardPvp re-reads the embedded
 * pvp.json on each access, and a null result throws.
 */
using System.Text.Json;

namespace BlackHatCity.Core;

public static class BalanceConfig
{
    public static PvpBalance StandardPvp => LoadPvp(CampaignContent.ReadEmbedded("pvp.json"));
    public static PvpBalance LoadPvp(string json) =>
        JsonSerializer.Deserialize<PvpBalance>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("Ungültige PvP-Balance.");
}
