/*
 * Record pairing a stash name with its size in megabytes.
 */
namespace BlackHatCity.Core;

public sealed record HostStashDto(string Name, int SizeMb);
