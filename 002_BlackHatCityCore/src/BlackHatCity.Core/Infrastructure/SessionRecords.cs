namespace BlackHatCity.Core;

public sealed record CommandRequest(string PlayerId, long Sequence, string Text);

public sealed record CommandResponse(bool Accepted, string? Error, StateDelta? Delta = null, IReadOnlyList<string>? Lines = null);

/// <summary>Wer in der Session ist: Spieler, Alias, Peer, verbunden, Trace-Stufe.</summary>
public sealed record PlayerPresence(string PlayerId, string Alias, int PeerId, bool Connected, int Trace);

public sealed record StateDelta(int FromRevision, int ToRevision, string Reason, GameStateDto State, IReadOnlyList<PlayerPresence> Players, CollaborationDto Board);

public sealed record SessionSnapshot(int Revision, GameStateDto State, IReadOnlyList<PlayerPresence> Players, IReadOnlyList<string> ActiveMods, CollaborationDto Board);

/// <summary>Eine Nachricht der Autorität an den Client: Snapshot, Delta oder Ablehnung.</summary>
public sealed record AuthorityMessage(bool Ok, string Kind, SessionSnapshot? Snapshot, StateDelta? Delta, CommandResponse? Response, string? Error);
