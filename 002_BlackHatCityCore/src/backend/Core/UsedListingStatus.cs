namespace BlackHatCity.Core;

/// Closed gebrauchter-Hardware-Angebotszustand (17.4a): `Open` → `Sold` (Kauf) oder
/// `Open` → `Cancelled` (Verkäufer-Storno). `Sold`/`Cancelled` sind terminal.
public enum UsedListingStatus
{
    Open,
    Sold,
    Cancelled,
}
