/*
 * Defines an immutable software package record, whose seat count defaults to two when omitted.
 */
namespace BlackHatCity.Core;

public sealed record SoftwarePackage(string Id, string Name, string Author, string Publisher,
    int Version, AuditStatus Audit, LicenseModel DefaultModel, bool Blueprint, bool Module, int DefaultSeats = 2);
