using System;
using BlackHatCity.Core;

namespace BlackHatCity.Client {
/// Server authority link.
public interface ICoopClient {
    bool IsConnected { get; }
    string TransportName { get; }
    string LocalPlayerId { get; }

    /// <summary>The authoritative simulation this client drives/observes.</summary>
    GameState AuthoritativeState { get; }

    /// <summary>Notifications the simulation/link publishes for the UI.</summary>
    event Action<AuthorityMessage> MessageReceived;

    /// <summary>Submits a player action to the authority.</summary>
    void Submit(string command);

    /// Advances the authority clock.
    void Poll(double delta);

    void Shutdown();
}
}
