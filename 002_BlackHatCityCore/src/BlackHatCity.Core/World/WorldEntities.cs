/*
 * Persistable implant state as a positional record; Lost and HardTried default to false when
 * omitted.
 */
using System.Collections.Generic;

namespace BlackHatCity.Core;

public sealed record RevierImplantSave(string Id, string HostId, string ActorId, string Kind, bool Veil, bool Sensor, bool Fallback, bool Harden, bool Quiet, int Load, bool Isolated, IReadOnlyList<string> FoundBy, long ExpiresAt, bool Lost = false, bool HardTried = false);
