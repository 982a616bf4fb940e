/*
 * Holds one mailbox message: the Id is fixed at creation, while the text fields and read flag stay
 * settable, and the attachment and job id may be null.
 */
namespace BlackHatCity.Client;

/// <summary>An email in the player's mailbox.</summary>
public sealed class MailItem
{
    public required string Id { get; init; }
    public required string Sender { get; set; }
    public required string Subject { get; set; }
    public required string Body { get; set; }
    public bool Read { get; set; }
    public string Received { get; set; } = "";
    public bool IsMission { get; set; }
    public string? Attachment { get; set; }
    public string? JobId { get; set; }
}
