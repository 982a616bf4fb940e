/*
 * Immutable value-equality record carrying one license listing's identifiers, package details,
 * pricing amounts, seller and crew names, and two flags.
 */
namespace BlackHatCity.Core;

public sealed record LicenseListingDto(
    string Id,
    string LicenseId,
    string PackageId,
    string PackageName,
    string Model,
    string Author,
    string Publisher,
    int Version,
    string Audit,
    int Price,
    int Fee,
    int SellerProceeds,
    string SellerAlias,
    string CrewName,
    bool ToKasse,
    bool Mine);
