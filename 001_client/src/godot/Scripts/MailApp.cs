/*
 * A Godot mail window that keeps four in-memory folders of MailItem lists and draws the current
 * folder as rows of a four-column Tree. The constructor builds the whole UI and registers the
 * operation buttons through Op into _ops, which UpdateButtons later indexes by key. Refresh reads
 * the player's view from a GameStateDto, turns job offers into inbox mails keyed "job:" plus the
 * job id, refills the attachment picker and redraws the list unless the compose form is open.
 * Selecting a row finds the mail by the Id stored as row metadata, marks it read and fills the
 * reading pane, while compose mode hides that pane and swaps the operation buttons. A job is
 * passed to the accept callback only when the selected mail's JobId is in the latest offer set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

public partial class MailApp : Control
{
    /// <summary>
    /// Folder names are used as keys in _folders and _folderButtons and are repeated as literals
    /// such as "Inbox" or "Saved Mail" throughout, so renaming one here means changing those
    /// literals too.
    /// </summary>
    private static readonly string[] Folders = { "Inbox", "Sent Mail", "Saved Mail", "Deleted Mail" };

    /// <summary>
    /// One list per folder, built from Folders; lists read newest first because every insertion
    /// below goes to index 0.
    /// </summary>
    private readonly Dictionary<string, List<MailItem>> _folders = Folders.ToDictionary(name => name, _ => new List<MailItem>());
    /// <summary>
    /// Filled only by Op; UpdateButtons indexes these keys directly, so a key that was never
    /// registered throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, Button> _ops = new();
    private readonly Dictionary<string, Button> _folderButtons = new();

    private readonly Label _accountLabel;
    private readonly Tree _tree;
    private readonly VBoxContainer _readingPane;
    private readonly Label _fromLabel;
    private readonly Label _subjectLabel;
    private readonly Label _dateLabel;
    private readonly RichTextLabel _bodyView;
    private readonly VBoxContainer _compose;
    private readonly LineEdit _to;
    private readonly LineEdit _subject;
    private readonly TextEdit _bodyEdit;
    private readonly OptionButton _attachPick;

    /// <summary>
    /// Must stay a key of _folders, since RebuildTree, OnItemSelected and DeleteMessage index with
    /// it.
    /// </summary>
    private string _folder = "Inbox";
    /// <summary>
    /// A reference into the current folder's list, not a copy, which is what lets DeleteMessage
    /// remove it with List.Remove.
    /// </summary>
    private MailItem? _selected;
    private string _alias = "renvetro";
    /// <summary>
    /// True while the compose form is shown; Refresh skips the tree redraw then, and UpdateButtons
    /// and UpdateJobButton read it.
    /// </summary>
    private bool _composing;
    private readonly Action<string, string>? _onAddContact;
    private readonly Action<string>? _onAcceptJob;
    private Button _acceptJobButton;
    /// <summary>
    /// Offer ids from the latest Refresh, compared case-insensitively; job mails for withdrawn
    /// offers stay in the inbox but no longer show the accept button.
    /// </summary>
    private readonly HashSet<string> _offeredJobIds = new(StringComparer.OrdinalIgnoreCase);

    public MailApp(Action<string, string>? onAddContact = null, Action<string>? onAcceptJob = null)
    {
        _onAddContact = onAddContact;
        _onAcceptJob = onAcceptJob;
        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        // account bar
        var accountBar = new PanelContainer();
        accountBar.AddThemeStyleboxOverride("panel", Bar("0e2a22"));
        var accountRow = new HBoxContainer();
        _accountLabel = new Label { Text = "renvetro@meridian.onion", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        _accountLabel.AddThemeColorOverride("font_color", new Color("ffd478"));
        _accountLabel.AddThemeFontSizeOverride("font_size", 16);
        accountRow.AddChild(_accountLabel);
        var getMail = new Button { Text = "⟳ Nachrichten abrufen", Flat = true };
        getMail.AddThemeColorOverride("font_color", new Color("9fe0d0"));
        // Redraws the current folder from the local lists only; nothing is fetched.
        getMail.Pressed += RebuildTree;
        accountRow.AddChild(getMail);
        accountBar.AddChild(accountRow);
        root.AddChild(accountBar);

        // operations bar
        var operations = new HBoxContainer();
        operations.AddThemeConstantOverride("separation", 6);
        // The keys passed to Op here and for the compose buttons are the ones UpdateButtons looks
        // up.
        operations.AddChild(Op("New", "✚ Verfassen", StartCompose));
        operations.AddChild(Op("Reply", "↩ Antworten", Reply));
        operations.AddChild(Op("Delete", "🗑 Löschen", DeleteMessage));
        operations.AddChild(Op("SaveMail", "💾 Sichern", SaveMailToFolder));
        operations.AddChild(Op("Save", "📎 Anhang sichern", SaveAttachment));
        operations.AddChild(Op("AddContact", "＋ Kontakt", AddSenderToContacts));
        root.AddChild(operations);

        // headers list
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

        // folders (left) + content (right)
        var split = new HSplitContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        root.AddChild(split);

        var folderPanel = new PanelContainer { CustomMinimumSize = new Vector2(150, 0) };
        folderPanel.AddThemeStyleboxOverride("panel", Bar("0a1620"));
        var folders = new VBoxContainer();
        folders.AddThemeConstantOverride("separation", 3);
        var folderTitle = new Label { Text = "ORDNER" };
        folderTitle.AddThemeColorOverride("font_color", new Color("57e0a8"));
        folderTitle.AddThemeFontSizeOverride("font_size", 12);
        folders.AddChild(folderTitle);
        foreach (var name in Folders)
        {
            var button = new Button { Text = name, ToggleMode = true, ButtonPressed = name == "Inbox", Alignment = HorizontalAlignment.Left, Flat = true };
            button.AddThemeColorOverride("font_color", new Color("9fc7ba"));
            var folderName = name;
            // Each button switches to its own folder name; SwitchFolder then resets the pressed
            // state of all folder buttons.
            button.Pressed += () => SwitchFolder(folderName);
            _folderButtons[name] = button;
            folders.AddChild(button);
        }
        folderPanel.AddChild(folders);
        split.AddChild(folderPanel);

        // reading + compose as one content column
        var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };

        // reading pane
        _readingPane = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        var headerPanel = new PanelContainer();
        headerPanel.AddThemeStyleboxOverride("panel", Bar("0c1c26"));
        var headers = new VBoxContainer();
        _subjectLabel = new Label { Text = "Keine Nachricht gewählt" };
        _subjectLabel.AddThemeColorOverride("font_color", new Color("ffd478"));
        _subjectLabel.AddThemeFontSizeOverride("font_size", 15);
        _fromLabel = FieldLabel("");
        _dateLabel = FieldLabel("");
        headers.AddChild(_subjectLabel);
        headers.AddChild(_fromLabel);
        headers.AddChild(_dateLabel);
        headerPanel.AddChild(headers);
        _readingPane.AddChild(headerPanel);
        _bodyView = new RichTextLabel { BbcodeEnabled = true, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _bodyView.AddThemeColorOverride("default_color", new Color("cfe8df"));
        _readingPane.AddChild(_bodyView);
        // Hidden until UpdateJobButton finds a selected, still-offered job while the reading pane
        // is visible and compose is off.
        _acceptJobButton = new Button { Text = "✓ Auftrag annehmen", Visible = false };
        _acceptJobButton.Pressed += AcceptSelectedJob;
        _readingPane.AddChild(_acceptJobButton);
        content.AddChild(_readingPane);

        // compose form
        _compose = new VBoxContainer { Visible = false, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _to = new LineEdit { PlaceholderText = "An (z. B. f@nightschool.onion)" };
        _subject = new LineEdit { PlaceholderText = "Betreff" };
        _compose.AddChild(_to);
        _compose.AddChild(_subject);
        _bodyEdit = new TextEdit { SizeFlagsVertical = Control.SizeFlags.ExpandFill, PlaceholderText = "Nachricht …" };
        _compose.AddChild(_bodyEdit);
        _attachPick = new OptionButton();
        _compose.AddChild(_attachPick);
        var composeOps = new HBoxContainer();
        composeOps.AddChild(Op("Send", "➤ Senden", SendMessage));
        composeOps.AddChild(Op("Attach", "📎 Anhang", ToggleAttachPicker));
        composeOps.AddChild(Op("Cancel", "✕ Abbrechen", CancelCompose));
        _compose.AddChild(composeOps);
        content.AddChild(_compose);

        split.AddChild(content);
        // Runs after every Op call above, compose buttons included, so all keys exist; it also
        // hides Send, Attach and Cancel at start.
        UpdateButtons();
    }

    /// <summary>
    /// Counts only Inbox mails; mails in other folders never add to the unread count.
    /// </summary>
    public int UnreadCount => _folders["Inbox"].Count(mail => !mail.Read);

    /// <summary>Live refresh: mirror mailbox and the right job offers, keeping compose
    /// content and the reading pane as they are.</summary>
    public void Refresh(GameStateDto state)
    {
        // Without a matching player the default alias is used and the offer set below stays empty.
        var me = PlayerLocator.Me(state);
        _alias = me?.Alias ?? "renvetro";
        _accountLabel.Text = "✉  " + _alias + "@meridian.onion";
        // The offer set is rebuilt from scratch on each refresh, so a withdrawn offer disappears
        // from it at once.
        _offeredJobIds.Clear();
        foreach (var offer in me?.Offers ?? Array.Empty<JobDto>()) _offeredJobIds.Add(offer.Id);
        SyncInbox(state);
        UpdateAttachments(me);
        // While composing, the list is left as is; new job mails appear at the next redraw, such
        // as a later Refresh outside compose, a folder switch or the refresh button.
        if (!_composing) RebuildTree();
        UpdateJobButton();
    }

    private void SyncInbox(GameStateDto? state)
    {
        var inbox = _folders["Inbox"];
        // Day 3 and Hour 7 give "T3 07:00"; with no state the timestamp is empty.
        var when = state is null ? "" : $"T{state.Day} {state.Hour:00}:00";
        foreach (var job in PlayerLocator.Me(state)?.Offers ?? Array.Empty<JobDto>())
        {
            // Any track other than exactly "Red" is shown as BLUE-OP.
            var track = job.Track == "Red"
                ? "[color=#ff6a7a]● RED-OP[/color]"
                : "[color=#6fd3ff]● BLUE-OP[/color]";
            // Only "TeamOnly" and "Team" add a tag; any other scope adds nothing.
            var scope = job.Scope == "TeamOnly" ? "  ·  [color=#ffd478]nur als Crew[/color]"
                      : job.Scope == "Team" ? "  ·  [color=#9fe0c0]Team möglich[/color]" : "";
            var body = job.Brief
                + "\n\n" + track + scope
                + $"   [color=#7f9a92]Belohnung:[/color] {job.Reward} CR   [color=#7f9a92]Schwierigkeit:[/color] {job.Difficulty}/5"
                + $"\n[color=#7f9a92]Ziel:[/color] {job.TargetName}   [color=#5f7d74](IP selbst finden: ip_lookup)[/color]";
            // The fixed id "job:" plus the job id (job 42 gives "job:42") makes repeated syncs
            // update the same mail instead of adding copies; this match is ordinal, unlike the
            // offer set.
            var existing = inbox.FirstOrDefault(m => m.Id == "job:" + job.Id);
            // New offers go to the top with the current timestamp; existing ones only get a fresh
            // body, so their read flag and first timestamp stay.
            if (existing is null)
                inbox.Insert(0, new MailItem
                {
                    Id = "job:" + job.Id, Sender = job.Sender, Subject = "Auftrag: " + job.Title,
                    Body = body, Received = when, JobId = job.Id,
                });
            else existing.Body = body; // keep read state
        }
    }

    private void AcceptSelectedJob()
    {
        // The offer set is checked again here, so a mail whose job is no longer offered cannot
        // trigger the callback.
        var jobId = _selected?.JobId;
        if (jobId is not null && _offeredJobIds.Contains(jobId)) _onAcceptJob?.Invoke(jobId);
    }

    private void UpdateJobButton()
    {
        var jobId = _selected?.JobId;
        var offered = jobId is not null && _offeredJobIds.Contains(jobId);
        // All three conditions must hold; starting compose or cancelling it calls this again to
        // keep the button in step.
        _acceptJobButton.Visible = offered && !_composing && _readingPane.Visible;
    }

    private void UpdateAttachments(PlayerViewDto? me)
    {
        // Rebuilt on every Refresh, with the placeholder always at index 0, which SendMessage
        // treats as no attachment.
        _attachPick.Clear();
        _attachPick.AddItem("— kein Anhang —");
        foreach (var asset in me?.Inventory ?? Array.Empty<string>()) _attachPick.AddItem(asset);
    }

    private void SwitchFolder(string folder)
    {
        _folder = folder;
        // Every folder button gets its pressed state and colour set, so only the chosen folder
        // looks active.
        foreach (var (name, button) in _folderButtons)
        {
            button.ButtonPressed = name == folder;
            button.AddThemeColorOverride("font_color", new Color(name == folder ? "ffd478" : "9fc7ba"));
        }
        // Compose is closed and the selection dropped before the redraw, so a mail from the
        // previous folder cannot stay selected; the reading-pane labels are not cleared here.
        CancelCompose();
        _selected = null;
        RebuildTree();
    }

    private void RebuildTree()
    {
        // Clearing drops all rows and the tree selection; a new root is needed because rows hang
        // under it, and HideRoot keeps it invisible.
        _tree.Clear();
        var root = _tree.CreateItem();
        // Rows alternate starting unshaded: the first row has the default background, the second
        // the dark one, and so on.
        var shade = false;
        foreach (var mail in _folders[_folder])
        {
            var row = _tree.CreateItem(root);
            row.SetText(0, mail.Read ? "" : "●");
            row.SetCustomColor(0, new Color("57e0a8"));
            row.SetText(1, mail.Sender);
            row.SetText(2, (mail.Attachment is null ? "" : "📎 ") + mail.Subject);
            row.SetText(3, mail.Received);
            var textColor = new Color(mail.Read ? "9fbcb2" : "ffffff");
            for (var column = 1; column <= 3; column++)
            {
                row.SetCustomColor(column, textColor);
                if (shade) row.SetCustomBgColor(column, new Color("0c141c"));
            }
            if (shade) row.SetCustomBgColor(0, new Color("0c141c"));
            // The mail Id in column 0 metadata is the only link back to the model, so ids must be
            // unique within a folder.
            row.SetMetadata(0, mail.Id);
            shade = !shade;
        }
        UpdateButtons();
    }

    private void OnItemSelected()
    {
        var item = _tree.GetSelected();
        if (item is null) return;
        // If two mails shared an Id, FirstOrDefault would always pick the first one.
        _selected = _folders[_folder].FirstOrDefault(mail => mail.Id == (string)item.GetMetadata(0));
        if (_selected is null) return;
        // The model is marked read here and the row's dot is cleared in place below, so the row
        // stays selected without a redraw.
        _selected.Read = true;
        _composing = false;
        _compose.Visible = false;
        _readingPane.Visible = true;
        _subjectLabel.Text = _selected.Subject;
        _fromLabel.Text = "Von: " + _selected.Sender + (_selected.Attachment is null ? "" : "   ·   📎 " + _selected.Attachment);
        _dateLabel.Text = "Empfangen: " + _selected.Received;
        var mission = _selected.IsMission ? "\n\n[color=#57e0a8]» Auftrag aktiv. Uplink holen, dann scannen.[/color]" : "";
        _bodyView.Text = _selected.Body + mission;
        item.SetText(0, "");
        UpdateButtons();
        UpdateJobButton();
    }

    private void ToggleAttachPicker() => _attachPick.Visible = !_attachPick.Visible;

    /// <summary>Übernimmt den Absender des selektierten Postings ins Kontaktbuch.</summary>
    private void AddSenderToContacts()
    {
        // Sent mails carry the "An " prefix on Sender and are skipped; UpdateButtons disables the
        // button with the same test.
        if (_selected is null || _selected.Sender.StartsWith("An ", StringComparison.Ordinal)) return;
        var (name, address) = ParseSender(_selected.Sender);
        _onAddContact?.Invoke(name, address);
        // The note is only appended to the displayed text; the stored body does not change.
        _bodyView.Text += $"\n\n[color=#57e0a8]Kontakt '{name}' ins Adressbuch übernommen.[/color]";
    }

    private static (string Name, string Address) ParseSender(string sender)
    {
        var lt = sender.IndexOf('<');
        var gt = sender.IndexOf('>');
        if (lt >= 0 && gt > lt) return (sender[..lt].Trim(), sender[(lt + 1)..gt].Trim());
        return (sender.Trim(), sender.Trim());
    }

    /// <summary>Verfasst eine Mail direkt an eine bekannte Adresse (Kontakt-Aktion).</summary>
    public void ComposeTo(string name, string address)
    {
        // StartCompose clears every field, so these assignments must come after it.
        StartCompose();
        _to.Text = address;
        _subject.Text = "";
        _bodyEdit.Text = $"Hallo {name},\n\n";
        _bodyEdit.GrabFocus();
    }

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
        if (_selected is null) return;
        StartCompose();
        _to.Text = _selected.Sender;
        // The prefix test is case-sensitive: "Re: Plan" stays as is, but "RE: Plan" becomes "Re:
        // RE: Plan".
        _subject.Text = _selected.Subject.StartsWith("Re:") ? _selected.Subject : "Re: " + _selected.Subject;
        _bodyEdit.Text = "\n\n----\n" + _selected.Body;
    }

    private void SendMessage()
    {
        // A blank subject blocks sending, while an empty recipient is accepted.
        if (!_composing || string.IsNullOrWhiteSpace(_subject.Text)) return;
        // Index 0 is the placeholder, so only an index above 0 names an inventory item.
        var attachment = _attachPick.Selected > 0 ? _attachPick.GetItemText(_attachPick.Selected) : null;
        // The id is "sent:" plus the first 8 hex digits of a new GUID.
        _folders["Sent Mail"].Insert(0, new MailItem
        {
            Id = "sent:" + Guid.NewGuid().ToString("N")[..8],
            Sender = "An " + _to.Text,
            Subject = _subject.Text,
            Body = _bodyEdit.Text,
            Read = true,
            Received = "gesendet",
            Attachment = attachment,
        });
        CancelCompose();
        // SwitchFolder clears the selection and redraws, so the new mail shows at the top of Sent
        // Mail.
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

    private void SaveMailToFolder()
    {
        // Saving from Saved Mail itself is refused, and the "saved:" id makes a second save of the
        // same mail do nothing.
        if (_selected is null || _folder == "Saved Mail") return;
        var saved = _folders["Saved Mail"];
        var copyId = "saved:" + _selected.Id;
        // SaveAttachment uses the same id scheme, so whichever of the two actions runs first
        // blocks the other's copy.
        if (saved.Any(m => m.Id == copyId)) return;
        saved.Insert(0, new MailItem
        {
            Id = copyId,
            Sender = _selected.Sender,
            Subject = _selected.Subject,
            Body = _selected.Body,
            Received = _selected.Received,
            Read = true,
            Attachment = _selected.Attachment,
        });
        RebuildTree();
    }

    private void DeleteMessage()
    {
        if (_selected is null) return;
        // Removed by reference; in Deleted Mail this drops the mail for good, since it is not
        // reinserted anywhere.
        _folders[_folder].Remove(_selected);
        if (_folder != "Deleted Mail") _folders["Deleted Mail"].Insert(0, _selected);
        _selected = null;
        _subjectLabel.Text = "Keine Nachricht gewählt";
        _fromLabel.Text = "";
        _dateLabel.Text = "";
        _bodyView.Text = "";
        RebuildTree();
    }

    private void SaveAttachment()
    {
        // The null-conditional also covers having no selection.
        if (_selected?.Attachment is null) return;
        var copy = new MailItem
        {
            Id = "saved:" + _selected.Id,
            Sender = _selected.Sender,
            Subject = _selected.Subject,
            Body = _selected.Body,
            Read = true,
            Received = _selected.Received,
            Attachment = _selected.Attachment,
            IsMission = _selected.IsMission,
        };
        // No redraw follows, so the copy shows up in the Saved Mail view at its next redraw.
        if (_folders["Saved Mail"].All(m => m.Id != copy.Id)) _folders["Saved Mail"].Insert(0, copy);
        _bodyView.Text += "\n\n[color=#57e0a8]Anhang gespeichert · Nachricht in 'Saved Mail' abgelegt.[/color]";
    }

    /// <summary>
    /// Selection-based buttons need a selection and no compose; Save also needs an attachment, and
    /// AddContact also needs a sender that does not start with "An ".
    /// </summary>
    private void UpdateButtons()
    {
        var hasSelection = _selected is not null;
        _ops["Reply"].Disabled = !hasSelection || _composing;
        _ops["Delete"].Disabled = !hasSelection || _composing;
        _ops["Save"].Disabled = !hasSelection || _selected?.Attachment is null || _composing;
        _ops["AddContact"].Disabled = !hasSelection || _composing || _selected?.Sender.StartsWith("An ", StringComparison.Ordinal) == true;
        _ops["New"].Disabled = _composing;
        _ops["Send"].Visible = _composing;
        _ops["Attach"].Visible = _composing;
        _ops["Cancel"].Visible = _composing;
    }

    /// <summary>
    /// A repeated key would overwrite the earlier entry, leaving only the last button controlled by
    /// UpdateButtons.
    /// </summary>
    private Button Op(string key, string text, Action action)
    {
        var button = new Button { Text = text };
        button.AddThemeFontSizeOverride("font_size", 12);
        button.Pressed += action;
        _ops[key] = button;
        return button;
    }

    private static Label FieldLabel(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeColorOverride("font_color", new Color("7f9a92"));
        label.AddThemeFontSizeOverride("font_size", 12);
        return label;
    }

    /// <summary>
    /// A flat panel style in the given hex colour, with 10 px side margins, 6 px top and bottom
    /// margins and 3 px rounded corners.
    /// </summary>
    private static StyleBoxFlat Bar(string color) => new()
    {
        BgColor = new Color(color),
        ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 6, ContentMarginBottom = 6,
        CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
    };
}
