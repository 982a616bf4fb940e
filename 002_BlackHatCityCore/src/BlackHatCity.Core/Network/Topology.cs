/*
 * Declares immutable value-equality records for network edges, node endpoints and timed actor
 * access grants.
 */
namespace BlackHatCity.Core;

public sealed record NetworkEdge(string From, string To, EdgeKind Kind, string Scope);

public sealed record Endpoint(string NodeId, string Ip);

public sealed record AccessGrant(string ActorId, string Source, long Tick);
