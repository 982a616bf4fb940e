namespace BlackHatCity.Client;

/// <summary>
/// Ein Notizzettel mit Betreff, Text und optionalem Wecker.
/// </summary>
public sealed class NoteEntry
{
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public int AlarmMinutes { get; set; }
    public bool Alert { get; set; }
    public string SavedOn { get; set; } = "";
}
