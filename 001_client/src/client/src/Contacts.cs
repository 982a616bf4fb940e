/*
 * Holds a contact's name, address, kind and group, with "NPC" and "Alle" as defaults.
 */
namespace BlackHatCity.Client;

/// <summary>A phone contact.</summary>
public sealed class Contact
{
    public required string Name { get; set; }
    public string Address { get; set; } = "";
    public string Kind { get; set; } = "NPC";
    public string Group { get; set; } = "Alle";
}
