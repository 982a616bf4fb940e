/*
 * Connects a single local player to an in-process AuthoritativeCoopSession through ICoopClient.
 * Submit applies commands and immediately publishes either accepted deltas or rejections. Poll
 * advances session time once at least one second has accumulated. Queued messages, starting with
 * the snapshot queued at construction, are always flushed before any new one, so listeners get the
 * snapshot first.
 */
using BlackHatCity.Core;
using System;
using System.Collections.Concurrent;

namespace BlackHatCity.Client;

public sealed class LocalCoopClient : ICoopClient
{
    private readonly AuthoritativeCoopSession _session;
    private readonly string _playerId;
    private long _sequence;
    private double _accumulator;
    private readonly ConcurrentQueue<AuthorityMessage> _pending = new();

    public LocalCoopClient(AuthoritativeCoopSession session, string playerId)
    {
        _session = session; _playerId = playerId;
        _pending.Enqueue(new AuthorityMessage(true, "snapshot", session.CreateSnapshot(), null, null, null));
    }

    public bool IsConnected => true;
    public string TransportName => "local";
    public string? LocalPlayerId => _playerId;
    public GameState AuthoritativeState => _session.State;
    public event Action<AuthorityMessage>? MessageReceived;

    public void Submit(string command)
    {
        // Pre-increment makes the first command's sequence number 1.
        var response = _session.Apply(new CommandRequest(_playerId, ++_sequence, command));
        // An accepted command whose Delta is null publishes nothing.
        if (response.Accepted && response.Delta is not null) Publish(new AuthorityMessage(true, "delta", null, response.Delta, response, null));
        else if (!response.Accepted) Publish(new AuthorityMessage(false, "rejected", null, null, response, response.Error));
    }
    public void Poll(double delta)
    {
        _accumulator += delta;
        // The accumulator is reset rather than reduced, so a single 2.5-second frame advances only
        // one tick.
        if (_accumulator >= 1d) { _accumulator = 0d; Publish(new AuthorityMessage(true, "delta", null, _session.AdvanceTime(1), null, null)); }
        while (_pending.TryDequeue(out var message)) MessageReceived?.Invoke(message);
    }
    public void Shutdown() { }
    private void Publish(AuthorityMessage message) { while (_pending.TryDequeue(out var queued)) MessageReceived?.Invoke(queued); MessageReceived?.Invoke(message); }
}
