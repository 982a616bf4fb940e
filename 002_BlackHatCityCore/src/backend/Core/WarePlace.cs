namespace BlackHatCity.Core;

/// Closed ware destination on purchase delivery.
public enum WarePlace
{
    Reserved = 0,
    BoughtDeliveredStock = 1,
    BoughtDeliveredPickup = 2,
    PickedUp = 3,
    Installed = 4,
    Vault = 5,
    Personal = 6,
    DriveBay = 7,
    Listed = 8,
}
