using System.Collections.Generic;

namespace BlackHatCity.Core;

/// <summary>One server you own or manage — a terminal's view of a HostRecord.</summary>
public sealed record HostDto(
    string Id,
    string OwnerKind,
    string OwnerId,
    string OwnerLabel,
    string Profile,
    int Tier,
    int Cpu,
    int Ram,
    int Storage,
    int Bandwidth,
    int StashUsed,
    int BusyCpu,
    bool CanManage,
    bool Reserved,
    string Benefit,
    IReadOnlyList<HostStashDto> Stash,
    int UpgradePrice,
    bool CanUpgrade,
    string Model = "standard");

/// <summary>A tenant server listed as for rent. `Kind` is the rent id,
/// `Price` is the next-cycle charge in CR.</summary>
public sealed record HostOfferDto(
    string Kind,
    string Name,
    int Price,
    string Profile,
    string Hint,
    string Model = "standard");

/// <summary>The Hosting-yard page: what you own, what you can rent.</summary>
public sealed record HostYardDto(
    IReadOnlyList<HostDto> Servers,
    IReadOnlyList<HostOfferDto> Offers,
    bool CanBuyPersonal,
    bool CanBuyCrew);
