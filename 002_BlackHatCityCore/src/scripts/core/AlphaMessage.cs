namespace BlackHatCity.Core;

/// <summary>
/// One in-world message in the playable mailbox. Every reply changes the world state
/// and is either confirmed or denied by the server; nothing here is a UI toggle.
/// Sender, subject and body are plain strings - built by the game, never executable.
/// </summary>
public sealed class AlphaMessage
{
    public required string Id { get; init; }

    /// <summary>"arbeit" for Alpha 1 mail; later chapters add more threads.</summary>
    public required string Thread { get; init; }

    /// <summary>offer | briefing | amendment | newsletter | decline | confirm | debrief | system</summary>
    public required string Kind { get; init; }

    public required string From { get; init; }
    public required string Subject { get; init; }
    public required string Body { get; init; }
    public long Tick { get; init; }

    public bool Read { get; set; }
    public bool Archived { get; set; }

    /// <summary>new | accepted | declined</summary>
    public string Status { get; set; } = "";

    public string? ContractId { get; init; }
    public string? OperationId { get; set; }
    public string? Attachment { get; init; }
    public int Amount { get; init; }
}

/// <summary>
/// Alpha 1 ships ONE seeded offer - a conscious constraint, not a failure.
/// The architecture already carries the parts Alpha 2 needs: an index for offer
/// state, messages that reference contracts by stable id, a sequence for
/// deterministic generated ids, and replies that post under a thread id.
/// </summary>
public sealed class Mailbox
{
    public List<AlphaMessage> Messages { get; } = [];

    /// <summary>Deterministic id counter for messages posted after startup.</summary>
    public int Seq { get; set; }

    public AlphaMessage? Offer(string thread) =>
        Messages.FirstOrDefault(m => m.Kind == "offer" && m.Thread == thread);

    public AlphaMessage? Find(string id) =>
        Messages.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<AlphaMessage> Offers => Messages.Where(m => m.Kind == "offer");
}
