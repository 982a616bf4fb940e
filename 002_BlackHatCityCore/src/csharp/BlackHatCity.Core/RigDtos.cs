namespace BlackHatCity.Core;

/// <summary>Teil am Rechner im `rig`-Payload, eingebaut oder im Lager.</summary>
public sealed record RigPartDto(
    string Id,
    string Slot,
    string Model,
    string Name,
    int Value,
    string Unit,
    bool Installed);

/// <summary>Marktangebot eines Teils samt aktuellem Wert im Slot und
/// Freischaltung.</summary>
public sealed record RigOfferDto(
    string Model,
    string Slot,
    string Name,
    int Value,
    string Unit,
    int Price,
    int CurrentValue,
    bool Unlocked = true,
    string UnlockHint = "");
