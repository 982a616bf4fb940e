namespace BlackHatCity.Core;

/// <summary>
/// Persisted snapshot of one part: what is written for each installed /
/// stock entry of a <see cref="SavedRig"/>. A plain data record holding
/// the part's <see cref="Id"/>, <see cref="Model"/>, <see cref="Slot"/>,
/// friendly <see cref="Name"/> and <see cref="Value"/>.
/// </summary>
public sealed record SavedPart(string Id, string Model, string Slot, string Name, int Value);
