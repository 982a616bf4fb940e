/*
 * Runs an in-game mail client as a Godot control, keeping four folders as in-memory lists of
 * MailItem keyed by the names in Folders. The constructor builds the whole widget tree once, and
 * UpdateButtons then sets which actions are usable. Refresh takes a GameStateDto, turns the
 * player's job offers into Inbox mails, and reloads the attachment picker from the inventory. User
 * actions then move or copy MailItem objects between the lists and redraw the Tree through
 * RebuildTree. The _selected, _folder and _composing fields are shared by the handlers and decide
 * what the buttons and the job-accept button show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>The BHC Mailbuddy client (Windows Mail substitute), end to end:
/// folders (Inbox / Sent / Saved / Deleted), reading pane with From/Subject/
/// Date plus real NPC portraits, compose with To / Subject / attachment, and
/// the buttons New, Reply, Delete, Save, Save Attachment, Add Contact.
/// Mission briefings arrive in the inbox; delivered tools come as messages
/// with an attachment you can save.</summary>
public partial class LegacyMailView : Control
{
    private static readonly string[] Folders = { "Inbox", "Sent Mail", "Saved Mail", "Deleted Mail" };

    /// <summary>
    /// One list per entry in Folders; indexing with any other name throws, so the folder names used
    /// below must match these keys exactly.
    /// </summary>
    private readonly Dictionary<string, List<MailItem>> _folders = Folders.ToDictionary(
        name => name, _ => new List<MailItem>());
    /// <summary>
    /// Filled by Op in the constructor; UpdateButtons looks buttons up by these keys, so every key
    /// it reads must be registered before its first call.
    /// </summary>
    private readonly Dictionary<string, Button> _ops = new();
    private readonly Dictionary<string, Button> _folderButtons = new();
    private readonly Label _accountLabel;
    private readonly Tree _tree;
    private readonly VBoxContainer _readingPane;
    private readonly Label _fromLabel;
    private readonly Label _subjectLabel;
    private readonly Label _dateLabel;
    private readonly TextureRect _readPortrait;
    private readonly HBoxContainer _fromRow;
    private readonly Label _alphaHint;
    private readonly RichTextLabel _bodyView;
    private readonly VBoxContainer _compose;
    private readonly LineEdit _to;
    private readonly LineEdit _subject;
    private readonly TextEdit _bodyEdit;
    private readonly OptionButton _attachPick;
    private readonly Action<string, string>? _onAddContact;
    private readonly Action<string>? _onAcceptJob;
    /// <summary>
    /// Assigned in the constructor before any handler can run, so the null-forgiving initializer is
    /// never observed.
    /// </summary>
    private Button _acceptJobButton = null!;

    private string _folder = "Inbox";
    private string _alias = "kajo";
    private MailItem? _selected;
    private bool _composing;
    /// <summary>
    /// Job ids currently offered in the last Refresh, compared case-insensitively; a job mail can
    /// only be accepted while its id is in this set.
    /// </summary>
    private readonly HashSet<string> _offeredJobIds = new(StringComparer.OrdinalIgnoreCase);

    public LegacyMailView(Action<string, string>? onAddContact = null, Action<string>? onAcceptJob = null)
    {
        _onAddContact = onAddContact;
        _onAcceptJob = onAcceptJob;

        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        var header = new PanelContainer();
        header.AddThemeStyleboxOverride("panel", Bar("0e2a22"));
        var headerRow = new HBoxContainer();
        // Starts from the default alias; Refresh rewrites it with the player's alias.
        _accountLabel = new Label { Text = $"{_alias}@meridian.onion", SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        _accountLabel.AddThemeColorOverride("font_color", new Color("ffd478"));
        _accountLabel.AddThemeFontSizeOverride("font_size", 16);
        headerRow.AddChild(_accountLabel);
        var refresh = new Button { Text = "⟳ Nachrichten abrufen", Flat = true };
        refresh.AddThemeColorOverride("font_color", new Color("9fe0d0"));
        // Only redraws the current folder from the local lists; new messages enter only through
        // Refresh.
        refresh.Pressed += RebuildTree;
        headerRow.AddChild(refresh);
        header.AddChild(headerRow);
        root.AddChild(header);

        _alphaHint = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
        _alphaHint.AddThemeColorOverride("font_color", new Color("edc783"));
        _alphaHint.AddThemeFontSizeOverride("font_size", 12);
        root.AddChild(_alphaHint);

        var opRow = new HBoxContainer();
        opRow.AddThemeConstantOverride("separation", 6);
        // Each Op call registers its button under the key in _ops; the handler is wired once here.
        opRow.AddChild(Op("New", "✚ Verfassen", StartCompose));
        opRow.AddChild(Op("Reply", "↩ Antworten", Reply));
        opRow.AddChild(Op("Delete", "🗑 Löschen", DeleteMessage));
        opRow.AddChild(Op("SaveMail", "💾 Sichern", SaveMailToFolder));
        opRow.AddChild(Op("Save", "📎 Anhang sichern", SaveAttachment));
        opRow.AddChild(Op("AddContact", "＋ Kontakt", AddSenderToContacts));
        root.AddChild(opRow);

        // Column 0 shows the unread dot, 1 sender, 2 subject (prefixed when an attachment exists),
        // 3 the received stamp.
        _tree = new Tree { Columns = 4, HideRoot = true, CustomMinimumSize = new Vector2(0, 150) };
        _tree.SetColumnTitlesVisible(true);
        _tree.SetColumnTitle(0, "•");
        _tree.SetColumnTitle(1, "Von");
        _tree.SetColumnTitle(2, "Betreff");
        _tree.SetColumnTitle(3, "Empfangen");
        _tree.SetColumnExpand(0, false);
        _tree.SetColumnCustomMinimumWidth(0, 28);
        _tree.SetColumnExpand(1, true);
        _tree.SetColumnExpand(2, true);
        _tree.SetColumnExpand(3, false);
        _tree.SetColumnCustomMinimumWidth(3, 90);
        _tree.ItemSelected += OnItemSelected;
        root.AddChild(_tree);

        var split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddChild(split);

        var folderPane = new PanelContainer { CustomMinimumSize = new Vector2(150, 0) };
        folderPane.AddThemeStyleboxOverride("panel", Bar("0a1620"));
        var folderList = new VBoxContainer();
        folderList.AddThemeConstantOverride("separation", 3);
        var folderTitle = new Label { Text = "ORDNER" };
        folderTitle.AddThemeColorOverride("font_color", new Color("57e0a8"));
        folderTitle.AddThemeFontSizeOverride("font_size", 12);
        folderList.AddChild(folderTitle);
        // Toggle buttons, one per folder; only Inbox starts pressed to match the initial _folder
        // value.
        foreach (var name in Folders)
        {
            var button = new Button
            {
                Text = name, ToggleMode = true,
                ButtonPressed = name == "Inbox", Alignment = HorizontalAlignment.Left, Flat = true
            };
            button.AddThemeColorOverride("font_color", new Color("9fc7ba"));
            // Copies the loop variable into a local so each lambda carries its own folder name.
            var folderName = name;
            button.Pressed += () => SwitchFolder(folderName);
            _folderButtons[name] = button;
            folderList.AddChild(button);
        }
        folderPane.AddChild(folderList);
        split.AddChild(folderPane);

        var reading = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _readingPane = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        var readHeader = new PanelContainer();
        readHeader.AddThemeStyleboxOverride("panel", Bar("0c1c26"));
        var readStack = new VBoxContainer();
        _subjectLabel = new Label { Text = "Keine Nachricht gewählt" };
        _subjectLabel.AddThemeColorOverride("font_color", new Color("ffd478"));
        _subjectLabel.AddThemeFontSizeOverride("font_size", 15);
        _fromRow = new HBoxContainer();
        _fromRow.AddThemeConstantOverride("separation", 8);
        // Hidden until OnItemSelected finds a portrait for the selected sender.
        _readPortrait = new TextureRect
        {
            CustomMinimumSize = new Vector2(64, 64),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Visible = false
        };
        _fromRow.AddChild(_readPortrait);
        _fromLabel = FieldLabel("");
        _fromLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _fromRow.AddChild(_fromLabel);
        _dateLabel = FieldLabel("");
        readStack.AddChild(_subjectLabel);
        readStack.AddChild(_fromRow);
        readStack.AddChild(_dateLabel);
        readHeader.AddChild(readStack);
        _readingPane.AddChild(readHeader);

        _bodyView = new RichTextLabel { BbcodeEnabled = true, SizeFlagsVertical = SizeFlags.ExpandFill };
        _bodyView.AddThemeColorOverride("default_color", new Color("cfe8df"));
        _readingPane.AddChild(_bodyView);
        // Shown only by UpdateJobButton when the selected mail belongs to a currently offered job.
        _acceptJobButton = new Button { Text = "✓ Auftrag annehmen", Visible = false };
        _acceptJobButton.Pressed += AcceptSelectedJob;
        _readingPane.AddChild(_acceptJobButton);
        reading.AddChild(_readingPane);

        // Compose area and reading pane occupy the same slot; StartCompose and CancelCompose swap
        // their visibility.
        _compose = new VBoxContainer { Visible = false, SizeFlagsVertical = SizeFlags.ExpandFill };
        _to = new LineEdit { PlaceholderText = "An (z. B. f@nightschool.onion)" };
        _subject = new LineEdit { PlaceholderText = "Betreff" };
        _compose.AddChild(_to);
        _compose.AddChild(_subject);
        _bodyEdit = new TextEdit { SizeFlagsVertical = SizeFlags.ExpandFill, PlaceholderText = "Nachricht …" };
        _compose.AddChild(_bodyEdit);
        _attachPick = new OptionButton();
        _compose.AddChild(_attachPick);
        var composeRow = new HBoxContainer();
        composeRow.AddChild(Op("Send", "➤ Senden", SendMessage));
        composeRow.AddChild(Op("Attach", "📎 Anhang", ToggleAttachPicker));
        composeRow.AddChild(Op("Cancel", "✕ Abbrechen", CancelCompose));
        _compose.AddChild(composeRow);
        reading.AddChild(_compose);
        split.AddChild(reading);

        // Sets the initial enabled and visible state: nothing is selected and compose is off, so
        // Reply, Delete, Save and AddContact start disabled.
        UpdateButtons();
    }

    /// <summary>
    /// Counts only Inbox mails whose Read flag is false; OnItemSelected is what sets Read.
    /// </summary>
    public int UnreadCount => _folders["Inbox"].Count(mail => !mail.Read);

    public void Refresh(GameStateDto? state)
    {
        // A null state or missing player falls back to the default alias and to empty offer and
        // inventory lists.
        var me = PlayerLocator.Me(state);
        _alias = me?.Alias ?? "kajo";
        _accountLabel.Text = $"{_alias}@meridian.onion";
        _alphaHint.Visible = state?.Alpha != null;
        _alphaHint.Text = state?.Alpha != null
            ? "Aufträge kommen vom Einsatzboard und der Netzkarte. Mail-Jobs sind in dieser Alpha gesperrt."
            : "";
        // Rebuilt from scratch each call, so an offer that disappears from the state can no longer
        // be accepted even though its mail stays in the Inbox.
        _offeredJobIds.Clear();
        foreach (var job in me?.Offers ?? Array.Empty<JobDto>())
            _offeredJobIds.Add(job.Id);
        SyncInbox(state);
        UpdateAttachments(me);
        // Skipped while composing; the tree is redrawn later by folder switches, deletes, saves or
        // the refresh button.
        if (!_composing) RebuildTree();
        UpdateJobButton();
    }

    /// <summary>
    /// Adds one Inbox mail per offered job, keyed "job:" plus the job id, so repeated refreshes
    /// update the body instead of duplicating the mail.
    /// </summary>
    private void SyncInbox(GameStateDto? state)
    {
        var inbox = _folders["Inbox"];
        // Example: Day 3, Hour 7 gives "T3 07:00"; with no state the stamp is empty.
        var stamp = state == null ? "" : $"T{state.Day} {state.Hour:00}:00";
        var me = PlayerLocator.Me(state);
        foreach (var job in me?.Offers ?? Array.Empty<JobDto>())
        {
            // Any track other than "Red" is shown as blue, and a Scope other than the two named
            // values adds no scope note.
            var source = job.Track == "Red" ? "[color=#ff6a7a]● RED-OP[/color]" : "[color=#6fd3ff]● BLUE-OP[/color]";
            var scope = job.Scope == "TeamOnly" ? "  ·  [color=#ffd478]nur als Crew[/color]"
                      : job.Scope == "Team" ? "  ·  [color=#9fe0c0]Team möglich[/color]" : "";
            var body = $"{job.Brief}\n\n{source}{scope}   [color=#7f9a92]Belohnung:[/color] {job.Reward} CR   " +
                       $"[color=#7f9a92]Schwierigkeit:[/color] {job.Difficulty}/5\n" +
                       $"[color=#7f9a92]Ziel:[/color] {job.TargetName}   [color=#5f7d74](IP selbst finden: ip_lookup)[/color]";
            // The lookup searches only the Inbox, so a job mail moved to another folder gets a
            // fresh Inbox copy on the next Refresh while its offer is still listed.
            var existing = inbox.FirstOrDefault(m => m.Id == $"job:{job.Id}");
            if (existing == null)
                inbox.Insert(0, new MailItem {
                    Id = $"job:{job.Id}", Sender = job.Sender, Subject = "Auftrag: " + job.Title,
                    Body = body, Received = stamp, JobId = job.Id });
            else
                existing.Body = body; // Mail bleibt Informationsquelle, nicht Angebotsavatar
        }
    }

    /// <summary>
    /// Checks the offer set again at click time rather than trusting the button's visibility.
    /// </summary>
    private void AcceptSelectedJob()
    {
        var id = _selected?.JobId;
        if (id != null && _offeredJobIds.Contains(id))
            _onAcceptJob?.Invoke(id);
    }

    /// <summary>
    /// Visible only when the selection is a job mail, that job is still offered, compose is off and
    /// the reading pane is shown.
    /// </summary>
    private void UpdateJobButton()
    {
        var id = _selected?.JobId;
        _acceptJobButton.Visible = id != null && _offeredJobIds.Contains(id) && !_composing && _readingPane.Visible;
    }

    private static void Ensure(List<MailItem> inbox, string id, string sender, string subject, string body, string received, bool isMission, string? attachment)
    {
        var existing = inbox.FirstOrDefault(mail => mail.Id == id);
        if (existing == null)
            inbox.Insert(0, new MailItem { Id = id, Sender = sender, Subject = subject, Body = body,
                Received = received, IsMission = isMission, Attachment = attachment });
        else
        {
            existing.Subject = subject;
            existing.Body = body;
            existing.Attachment = attachment;
        }
    }

    /// <summary>
    /// Index 0 is always the "no attachment" entry, so inventory items start at index 1;
    /// SendMessage relies on that offset.
    /// </summary>
    private void UpdateAttachments(PlayerViewDto? me)
    {
        _attachPick.Clear();
        _attachPick.AddItem("— kein Anhang —");
        foreach (var item in me?.Inventory ?? Array.Empty<string>())
            _attachPick.AddItem(item);
    }

    /// <summary>
    /// Sets every folder button's pressed state and colour explicitly, so exactly one appears
    /// active even when a toggle button was clicked twice.
    /// </summary>
    private void SwitchFolder(string folder)
    {
        _folder = folder;
        foreach (var (name, button) in _folderButtons)
        {
            button.ButtonPressed = name == folder;
            button.AddThemeColorOverride("font_color", new Color(name == folder ? "ffd478" : "9fc7ba"));
        }
        // Leaving a folder ends any compose in progress and drops the selection, since _selected
        // must belong to _folder.
        CancelCompose();
        _selected = null;
        RebuildTree();
    }

    /// <summary>
    /// Rebuilds every row of the current folder; the mail Id is stored as metadata in column 0 so
    /// OnItemSelected can find the MailItem again.
    /// </summary>
    private void RebuildTree()
    {
        _tree.Clear();
        var root = _tree.CreateItem();
        var parity = false;
        foreach (var mail in _folders[_folder])
        {
            var item = _tree.CreateItem(root);
            // Unread mails get the dot; read mails leave the column empty.
            item.SetText(0, mail.Read ? "" : "●");
            item.SetCustomColor(0, new Color("57e0a8"));
            // The icon is set only when the sender maps to a role and that role's portrait texture
            // exists; otherwise the row has text only.
            if (ArtCatalog.RoleOf(mail.Sender) is { } role && ArtStore.Get(ArtCatalog.Portrait(role)) is { } tex)
            {
                item.SetIcon(1, tex);
                item.SetIconMaxWidth(1, 32);
            }
            item.SetText(1, mail.Sender);
            item.SetText(2, (mail.Attachment != null ? "📎 " : "") + mail.Subject);
            item.SetText(3, mail.Received);
            var fg = new Color(mail.Read ? "9fbcb2" : "ffffff");
            for (var column = 1; column <= 3; column++)
            {
                item.SetCustomColor(column, fg);
                // Alternate rows get a dark background: with five mails, rows 1 and 3 are shaded
                // and rows 0, 2 and 4 keep the default.
                if (parity)
                    item.SetCustomBgColor(column, new Color("0c141c"), false);
            }
            if (parity)
                item.SetCustomBgColor(0, new Color("0c141c"), false);
            item.SetMetadata(0, mail.Id);
            parity = !parity;
        }
        UpdateButtons();
    }

    /// <summary>
    /// Looks the mail up by the metadata Id in the current folder, marks it read, leaves compose
    /// mode and fills the reading pane.
    /// </summary>
    private void OnItemSelected()
    {
        var item = _tree.GetSelected();
        if (item == null) return;
        _selected = _folders[_folder].FirstOrDefault(mail => mail.Id == item.GetMetadata(0).AsString());
        if (_selected == null) return;
        _selected.Read = true;
        _composing = false;
        _compose.Visible = false;
        _readingPane.Visible = true;
        _subjectLabel.Text = _selected.Subject;
        _fromLabel.Text = "Von: " + _selected.Sender + (_selected.Attachment != null ? "   ·   📎 " + _selected.Attachment : "");
        _dateLabel.Text = "Empfangen: " + _selected.Received;
        if (ArtCatalog.RoleOf(_selected.Sender) is { } role && ArtStore.Get(ArtCatalog.Portrait(role)) is { } tex)
        {
            _readPortrait.Texture = tex;
            _readPortrait.Visible = true;
        }
        else
        {
            _readPortrait.Texture = null;
            _readPortrait.Visible = false;
        }
        // The hint is added only to the displayed text; the stored Body is not changed.
        var extra = _selected.IsMission ? "\n\n[color=#57e0a8]» Auftrag aktiv. Uplink holen, dann scannen.[/color]" : "";
        _bodyView.Text = _selected.Body + extra;
        // Clears the unread dot on the row directly instead of rebuilding, so the Tree selection
        // stays in place.
        item.SetText(0, "");
        UpdateButtons();
        UpdateJobButton();
    }

    private void ToggleAttachPicker() => _attachPick.Visible = !_attachPick.Visible;

    private void AddSenderToContacts()
    {
        // Sent mails store "An " plus the recipient as sender, so they are refused here, matching
        // the AddContact check in UpdateButtons.
        if (_selected == null || _selected.Sender.StartsWith("An ", StringComparison.Ordinal)) return;
        var (name, address) = ParseSender(_selected.Sender);
        _onAddContact?.Invoke(name, address);
        // The confirmation is appended to the view only and disappears the next time the mail is
        // selected.
        _bodyView.Text += $"\n\n[color=#57e0a8]Kontakt '{name}' ins Adressbuch übernommen.[/color]";
    }

    private static (string name, string address) ParseSender(string sender)
    {
        var open = sender.IndexOf('<');
        var close = sender.IndexOf('>');
        if (open >= 0 && close > open)
            return (sender[..open].Trim(), sender[(open + 1)..close].Trim());
        return (sender.Trim(), sender.Trim());
    }

    /// <summary>
    /// Public entry used to prefill a draft; StartCompose clears the fields first, then these lines
    /// fill them.
    /// </summary>
    public void ComposeTo(string name, string address)
    {
        StartCompose();
        _to.Text = address;
        _subject.Text = "";
        _bodyEdit.Text = $"Hallo {name},\n\n";
        _bodyEdit.GrabFocus();
    }

    /// <summary>
    /// Resets all draft fields and the attachment picker to "no attachment" each time compose
    /// opens.
    /// </summary>
    private void StartCompose()
    {
        _composing = true;
        _compose.Visible = true;
        _readingPane.Visible = false;
        _to.Text = "";
        _subject.Text = "";
        _bodyEdit.Text = "";
        _attachPick.Selected = 0;
        UpdateButtons();
        UpdateJobButton();
    }

    private void Reply()
    {
        if (_selected == null) return;
        StartCompose();
        _to.Text = _selected.Sender;
        // "Auftrag: X" becomes "Re: Auftrag: X", while "Re: X" is kept as is, so replies do not
        // stack prefixes.
        _subject.Text = _selected.Subject.StartsWith("Re:") ? _selected.Subject : "Re: " + _selected.Subject;
        _bodyEdit.Text = "\n\n----\n" + _selected.Body;
    }

    private void SendMessage()
    {
        // A non-blank subject is the only requirement; the To field may be empty.
        if (!_composing || string.IsNullOrWhiteSpace(_subject.Text)) return;
        // Selected index 0 is the "no attachment" entry, so only indices above it carry an
        // inventory item name.
        var attachment = _attachPick.Selected > 0 ? _attachPick.GetItemText(_attachPick.Selected) : null;
        _folders["Sent Mail"].Insert(0, new MailItem
        {
            Id = "sent:" + Guid.NewGuid().ToString("N")[..8],
            Sender = "An " + _to.Text, Subject = _subject.Text, Body = _bodyEdit.Text,
            Read = true, Received = "gesendet", Attachment = attachment
        });
        CancelCompose();
        // Shows the Sent folder with the new mail at the top; SwitchFolder also clears the
        // selection.
        SwitchFolder("Sent Mail");
    }

    private void CancelCompose()
    {
        _composing = false;
        _compose.Visible = false;
        _readingPane.Visible = true;
        UpdateButtons();
        UpdateJobButton();
    }

    /// <summary>
    /// Stores a copy under "saved:" plus the original Id, so saving the same mail twice adds
    /// nothing; this copy does not carry IsMission.
    /// </summary>
    private void SaveMailToFolder()
    {
        if (_selected == null || _folder == "Saved Mail") return;
        var saved = _folders["Saved Mail"];
        var id = "saved:" + _selected.Id;
        if (saved.Any(m => m.Id == id)) return;
        saved.Insert(0, new MailItem { Id = id, Sender = _selected.Sender, Subject = _selected.Subject,
            Body = _selected.Body, Received = _selected.Received, Read = true, Attachment = _selected.Attachment });
        RebuildTree();
    }

    private void DeleteMessage()
    {
        if (_selected == null) return;
        // The same MailItem object is moved, not copied; deleting from Deleted Mail itself removes
        // it for good.
        _folders[_folder].Remove(_selected);
        if (_folder != "Deleted Mail")
            _folders["Deleted Mail"].Insert(0, _selected);
        _selected = null;
        _subjectLabel.Text = "Keine Nachricht gewählt";
        _fromLabel.Text = "";
        _dateLabel.Text = "";
        _bodyView.Text = "";
        RebuildTree();
    }

    /// <summary>
    /// Copies the mail, IsMission included, into Saved Mail under the same "saved:" id scheme as
    /// SaveMailToFolder, so whichever runs first wins and the other adds nothing; the confirmation
    /// line is still shown.
    /// </summary>
    private void SaveAttachment()
    {
        if (_selected?.Attachment == null) return;
        var saved = _folders["Saved Mail"];
        var copy = new MailItem { Id = "saved:" + _selected.Id, Sender = _selected.Sender,
            Subject = _selected.Subject, Body = _selected.Body, Read = true, Received = _selected.Received,
            Attachment = _selected.Attachment, IsMission = _selected.IsMission };
        if (saved.All(m => m.Id != copy.Id))
            saved.Insert(0, copy);
        _bodyView.Text += "\n\n[color=#57e0a8]Anhang gespeichert · Nachricht in 'Saved Mail' abgelegt.[/color]";
    }

    /// <summary>
    /// All selection-based actions are off while composing; SaveMail is not set here, so it stays
    /// enabled and relies on its own handler check.
    /// </summary>
    private void UpdateButtons()
    {
        var has = _selected != null;
        _ops["Reply"].Disabled = !has || _composing;
        _ops["Delete"].Disabled = !has || _composing;
        _ops["Save"].Disabled = !has || _selected?.Attachment == null || _composing;
        // The null-forgiving access is only reached when has is true, because the earlier operands
        // short-circuit.
        _ops["AddContact"].Disabled = !has || _composing || _selected!.Sender.StartsWith("An ", StringComparison.Ordinal);
        _ops["New"].Disabled = _composing;
        // Send, Attach and Cancel live in the compose row and are shown only during compose.
        _ops["Send"].Visible = _composing;
        _ops["Attach"].Visible = _composing;
        _ops["Cancel"].Visible = _composing;
    }

    /// <summary>
    /// Creates a small button, hooks the action and registers it under key in _ops, replacing any
    /// earlier button with the same key.
    /// </summary>
    private Button Op(string key, string text, Action action)
    {
        var button = new Button { Text = text };
        button.AddThemeFontSizeOverride("font_size", 12);
        button.Pressed += action;
        _ops[key] = button;
        return button;
    }

    /// <summary>
    /// Grey 12-point label used for the From and Date lines of the reading header.
    /// </summary>
    private static Label FieldLabel(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeColorOverride("font_color", new Color("7f9a92"));
        label.AddThemeFontSizeOverride("font_size", 12);
        return label;
    }

    /// <summary>
    /// A new flat style box per call, with 10 px side and 6 px top and bottom margins and 3 px
    /// rounded corners, used for the header, folder pane and reading header backgrounds.
    /// </summary>
    private static StyleBoxFlat Bar(string color) => new()
    {
        BgColor = new Color(color),
        ContentMarginLeft = 10,
        ContentMarginRight = 10,
        ContentMarginTop = 6,
        ContentMarginBottom = 6,
        CornerRadiusTopLeft = 3,
        CornerRadiusTopRight = 3,
        CornerRadiusBottomLeft = 3,
        CornerRadiusBottomRight = 3
    };
}
