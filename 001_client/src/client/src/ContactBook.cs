/*
 * Holds contacts and user-made groups in two in-memory lists and raises Changed after every edit
 * that alters them.
 */
namespace BlackHatCity.Client;

/// <summary>The local address book: contacts and free groups, kept in memory.</summary>
public sealed class ContactBook
{
    private readonly List<Contact> _contacts = new();
    private readonly List<string> _groups = new();

    public event Action? Changed;
    public IReadOnlyList<Contact> Contacts => _contacts;
    public IReadOnlyList<string> Groups => _groups;

    public void Add(string name, string address, string kind = "NPC", string group = "Alle")
    {
        // A blank name falls back to the trimmed address, so a contact always shows some label.
        _contacts.Add(new Contact { Name = string.IsNullOrWhiteSpace(name) ? address.Trim() : name.Trim(), Address = address.Trim(), Kind = kind, Group = group });
        Changed?.Invoke();
    }

    public void AddGroup(string name)
    {
        // "Alle" is the built-in default group and is never stored; adding a name that is already
        // present does nothing and raises no event.
        if (name == "Alle" || _groups.Contains(name)) return;
        _groups.Add(name);
        Changed?.Invoke();
    }

    public void SetGroup(Contact contact, string group)
    {
        contact.Group = group;
        Changed?.Invoke();
    }

    public void Remove(Contact contact)
    {
        // Changed fires only when the contact was actually in the list.
        if (_contacts.Remove(contact)) Changed?.Invoke();
    }
}
