namespace BlackHatCity.Core;

// Terminal presentation rows. Managed module copies are parameterized
// software, not mass-produced property; purchased software is marked as
// possibly transferable, copied use right.
public sealed record LicenseGrantDto(
    string Id, string PackageId, string PackageName, string Model, string Author,
    string Publisher, int Version, string Audit, string HolderKind, string Status,
    bool Transferable, bool Sellable, bool Copyable, int Seats, int UsedSeats,
    bool Mine, bool Seated, string Rights);
