namespace BlackHatCity.Core;

/// <summary>Eine Notiz auf dem Session- oder Crew-Board.</summary>
public sealed record SharedNote(string Id, string AuthorId, string Text, long CreatedAtTick, string? CrewId = null);

/// <summary>Eine Markierung auf der gemeinsamen Karte mit Lebensdauer.</summary>
public sealed record MapPing(string Id, string AuthorId, PingKind Kind, string TargetId, long CreatedAtTick, int TtlTicks);

/// <summary>Die Live-Position eines Spielers in der Stadt.</summary>
public sealed record PlayerPosition(string PlayerId, string LocationId, float Progress, long Tick);
