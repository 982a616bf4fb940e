/*
 * Builds a phone-style contacts screen in Godot where the user adds people and groups to a
 * ContactBook and browses them filtered by one selected group. The constructor builds every
 * control once, draws the initial view and subscribes Render to the book's Changed event, so the
 * lists redraw whenever the book reports a change. Refresh takes a game state, collects the
 * aliases of every player except the local one and re-renders so that matching contact names get
 * an online marker. The current filter lives in _group, where "Alle" means no filter, and the mail
 * button passes a recipient to the composeTo callback.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>
/// Lokale Telefon-App "Kontakte": Personen und Gruppen frei anlegen.
/// </summary>
public partial class ContactsApp : Control
{
    private readonly ContactBook _book;
    /// <summary>
    /// Receives the contact name and a recipient, which is the address or, when the address is
    /// empty, the name again.
    /// </summary>
    private readonly Action<string, string> _composeTo;
    private readonly VBoxContainer _groupList;
    private readonly VBoxContainer _contactList;
    private readonly LineEdit _name;
    private readonly LineEdit _address;
    private readonly LineEdit _newGroup;
    private readonly OptionButton _kind;
    /// <summary>
    /// "Alle" is a pseudo-group that shows every contact; it is prepended in Render rather than
    /// taken from the book's groups.
    /// </summary>
    private string _group = "Alle";
    /// <summary>
    /// Aliases of other players from the last Refresh, matched against contact names without regard
    /// to case; the whole set is replaced on each Refresh.
    /// </summary>
    private HashSet<string> _online = new(StringComparer.OrdinalIgnoreCase);

    public ContactsApp(ContactBook book, Action<string, string> composeTo)
    {
        _book = book;
        _composeTo = composeTo;
        // The UI rebuilds through this handler, which is why AddContact and the row buttons do not
        // call Render themselves.
        _book.Changed += Render;

        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        var title = new Label { Text = "KONTAKTE" };
        title.AddThemeColorOverride("font_color", new Color("57e0a8"));
        title.AddThemeFontSizeOverride("font_size", 15);
        root.AddChild(title);

        var add = new HBoxContainer();
        add.AddThemeConstantOverride("separation", 4);
        _name = new LineEdit { PlaceholderText = "Name", CustomMinimumSize = new Vector2(120, 0) };
        add.AddChild(_name);
        _address = new LineEdit { PlaceholderText = "Adresse (optional, z. B. f@nightschool.onion)", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        add.AddChild(_address);
        _kind = new OptionButton();
        _kind.AddItem("NPC");
        _kind.AddItem("Spieler");
        add.AddChild(_kind);
        var addBtn = new Button { Text = "＋ Hinzufügen" };
        addBtn.Pressed += AddContact;
        add.AddChild(addBtn);
        root.AddChild(add);

        var split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddChild(split);

        var left = new VBoxContainer { CustomMinimumSize = new Vector2(150, 0) };
        left.AddThemeConstantOverride("separation", 3);
        var gl = new Label { Text = "GRUPPEN" };
        gl.AddThemeColorOverride("font_color", new Color("57e0a8"));
        gl.AddThemeFontSizeOverride("font_size", 12);
        left.AddChild(gl);
        _groupList = new VBoxContainer();
        _groupList.AddThemeConstantOverride("separation", 2);
        left.AddChild(_groupList);
        left.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });
        _newGroup = new LineEdit { PlaceholderText = "Neue Gruppe" };
        _newGroup.TextSubmitted += (_) => CreateGroup();
        left.AddChild(_newGroup);
        var groupBtn = new Button { Text = "＋ Gruppe" };
        groupBtn.Pressed += CreateGroup;
        left.AddChild(groupBtn);
        split.AddChild(left);

        var scroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        _contactList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _contactList.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_contactList);
        split.AddChild(scroll);

        // Draws the initial view so the group list already shows "Alle" with its count before any
        // game state arrives.
        Render();
    }

    public void Refresh(GameStateDto? state)
    {
        var me = PlayerLocator.Me(state);
        // The local player is excluded by Id, so your own alias never shows as online; a null
        // state or a null player list leaves the set empty and clears every marker.
        _online = new HashSet<string>(
            (state?.Players ?? Array.Empty<PlayerViewDto>()).Where(p => p.Id != me?.Id).Select(p => p.Alias),
            StringComparer.OrdinalIgnoreCase);
        Render();
    }

    private void AddContact()
    {
        // Either a name or an address is enough; if both are blank nothing is added and the fields
        // keep their text.
        if (string.IsNullOrWhiteSpace(_name.Text) && string.IsNullOrWhiteSpace(_address.Text)) return;
        var kind = _kind.Selected == 1 ? "Spieler" : "NPC";
        // The contact goes into the selected group, so adding while "Alle" is selected files it
        // under "Alle"; the text is passed untrimmed.
        _book.Add(_name.Text, _address.Text, kind, _group == "Alle" ? "Alle" : _group);
        _name.Clear();
        _address.Clear();
    }

    private void CreateGroup()
    {
        // Blank input is ignored; the name is trimmed, added and then becomes the selected group.
        if (string.IsNullOrWhiteSpace(_newGroup.Text)) return;
        var name = _newGroup.Text.Trim();
        _book.AddGroup(name);
        _newGroup.Clear();
        _group = name;
        // Called explicitly so that the new selection is highlighted.
        Render();
    }

    private void Render()
    {
        // QueueFree defers deletion to the end of the frame, so the old buttons stay as children
        // until then and the new ones are appended after them.
        foreach (var child in _groupList.GetChildren()) child.QueueFree();
        foreach (var name in new[] { "Alle" }.Concat(_book.Groups))
        {
            // For example, with five contacts of which two are in "Crew", the buttons read "Alle
            // (5)" and "Crew (2)".
            var count = name == "Alle" ? _book.Contacts.Count : _book.Contacts.Count(c => c.Group == name);
            var button = new Button { Text = $"{name} ({count})", ToggleMode = true, ButtonPressed = name == _group, Alignment = HorizontalAlignment.Left, Flat = true };
            button.AddThemeColorOverride("font_color", new Color(name == _group ? "ffd478" : "9fc7ba"));
            var alias = name;
            // Clicking a group makes it the filter and redraws both lists.
            button.Pressed += () => { _group = alias; Render(); };
            _groupList.AddChild(button);
        }

        foreach (var child in _contactList.GetChildren()) child.QueueFree();
        // Filtering uses exact group-name equality; sorting by name uses the default string
        // comparer.
        var contacts = _book.Contacts.Where(c => _group == "Alle" || c.Group == _group).OrderBy(c => c.Name).ToArray();
        // An empty filtered list shows a hint label instead of rows and stops here.
        if (contacts.Length == 0)
        {
            var empty = new Label { Text = "Noch keine Kontakte. Füge Spieler per Name hinzu oder übernimm Absender aus dem Postfach (＋ Kontakt).", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            empty.AddThemeColorOverride("font_color", new Color("5f7d74"));
            _contactList.AddChild(empty);
            return;
        }
        foreach (var contact in contacts) _contactList.AddChild(ContactRow(contact));
    }

    private PanelContainer ContactRow(Contact contact)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", Card());
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        var info = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Only the contact's name is compared with the player aliases; the address plays no part
        // in the online check.
        var isOnline = _online.Contains(contact.Name);
        var nameLabel = new Label { Text = (contact.Kind == "Spieler" ? "👤 " : "✉ ") + contact.Name + (isOnline ? "  ● online" : "") };
        nameLabel.AddThemeColorOverride("font_color", new Color(isOnline ? "9fe0c0" : "e8f6ef"));
        info.AddChild(nameLabel);
        // For example, a contact with an address, kind NPC and group Crew shows "f@x · NPC ·
        // Crew", and one without an address shows "keine Adresse" first.
        var detail = new Label { Text = (contact.Address.Length > 0 ? contact.Address : "keine Adresse") + " · " + contact.Kind + " · " + contact.Group };
        detail.AddThemeColorOverride("font_color", new Color("7f9a92"));
        detail.AddThemeFontSizeOverride("font_size", 11);
        detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        info.AddChild(detail);
        row.AddChild(info);

        var compose = new Button { Text = "✉ Mail" };
        compose.TooltipText = "Schnell eine E-Mail an diesen Kontakt schreiben";
        compose.Pressed += () => _composeTo(contact.Name, contact.Address.Length > 0 ? contact.Address : contact.Name);
        row.AddChild(compose);

        var groupMenu = new MenuButton { Text = "Gruppe ▾" };
        var popup = groupMenu.GetPopup();
        // Items are added without explicit ids, so Godot gives each item its index as its id; the
        // handler therefore reads the text back by id. Index 0 is "Alle" and the book's groups
        // follow.
        popup.AddItem("Alle");
        foreach (var g in _book.Groups) popup.AddItem(g);
        popup.IdPressed += (id) => { var g = popup.GetItemText((int)id); _book.SetGroup(contact, g); };
        row.AddChild(groupMenu);

        var del = new Button { Text = "✕" };
        del.AddThemeColorOverride("font_color", new Color("ff9a8a"));
        // Removal only changes the book, and the row disappears through the Changed-driven Render.
        del.Pressed += () => _book.Remove(contact);
        row.AddChild(del);

        panel.AddChild(row);
        return panel;
    }

    /// <summary>
    /// A new StyleBoxFlat is made on each call, so each row's panel gets its own instance.
    /// </summary>
    private static StyleBoxFlat Card()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color("0c141c"),
            BorderColor = new Color("183a30"),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 5, ContentMarginBottom = 5,
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
        };
    }
}
