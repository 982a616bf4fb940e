/*
 * Contract for a network transport that starts on a session endpoint, sends envelopes, streams
 * received ones asynchronously and is disposed asynchronously.
 */
namespace BlackHatCity.Core;

public interface INetworkBackend : IAsyncDisposable
{
    string Name { get; }
    bool IsHost { get; }
    ValueTask StartAsync(SessionEndpoint endpoint, CancellationToken cancellationToken = default);
    ValueTask SendAsync(NetworkEnvelope envelope, CancellationToken cancellationToken = default);
    IAsyncEnumerable<NetworkEnvelope> ReceiveAsync(CancellationToken cancellationToken = default);
}
