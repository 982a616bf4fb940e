/*
 * Two positional, immutable records that hold file details and actor log entries, compared by
 * value.
 */
namespace BlackHatCity.Core;
public sealed record AlphaFileSave(string Name, int SizeMb, bool Encrypted);
public sealed record AlphaLogSave(string ActorId, long Tick, string Action);
