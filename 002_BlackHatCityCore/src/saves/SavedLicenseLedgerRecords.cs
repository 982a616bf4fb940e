/*
 * Two immutable positional records hold saved license data as plain strings, flags and numbers: a
 * grant with its holder, permission flags, seat count and install list, and a listing with seller,
 * price, fee and status.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BlackHatCity.Core
{
    /// <summary>
    /// Record equality compares Installs by list reference, not by contents.
    /// </summary>
    public sealed record SavedLicenseGrant(
        string Id,
        string PackageId,
        string Model,
        string AuthorId,
        string AuthorLabel,
        string PublisherId,
        string PublisherLabel,
        int Version,
        string Audit,
        string HolderKind,
        string HolderId,
        string Status,
        bool Transferable,
        bool Sellable,
        bool Copyable,
        int ConcurrentSeats,
        IReadOnlyList<string> Installs,
        string OriginLicenseId,
        long CreatedAtTick);

    /// <summary>
    /// Nothing here checks Price, Fee or Status values.
    /// </summary>
    public sealed record SavedLicenseListing(
        string Id,
        string LicenseId,
        string SellerId,
        string SellerAlias,
        string CrewId,
        bool ToKasse,
        int Price,
        int Fee,
        long ListedAtTick,
        string Status,
        string TradeId);
}
