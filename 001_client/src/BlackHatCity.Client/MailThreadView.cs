/*
 * Shows the game's messages as a two-level tree of threads and messages beside a reading pane, and
 * turns clicks into text commands passed to the submit callback. Refresh takes each new game state
 * and stores the messages, the player's files and the file expected as proof. It rebuilds the tree
 * and the pane only when a derived key has changed. RebuildList and RefreshPane both read the
 * shared selection id and folder flag, which Select, SelectKind, SwitchFolder and tree clicks set.
 * Perform maps each action button to a command string, such as "op accept" with the contract id or
 * "mail archive" with the message id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Mailclient für Kontakt und Runnermail. Jede Nachricht ist lesbar, archivierbar und, wo vorgesehen, mit Antwort und Anhang bedienbar.
/// Der Client ist nur Eingabe und Darstellung: Annahme, Start, Sicherung, Beurteilung und Zahlung entscheidet der Server.
/// </summary>
public partial class MailThreadView : Control
{
    /// <summary>
    /// Receives every command string this view produces, for example "mail read" with a message id
    /// or "op deliver" with a file name; the view never changes message state itself.
    /// </summary>
    private readonly Action<string> _submit;
    /// <summary>
    /// Called with an app name; only the "Zum Einsatz" button uses it, passing "Einsatz".
    /// </summary>
    private readonly Action<string> _openApp;

    private readonly Label _account;
    private readonly Label _contact;
    private readonly Label _subject;
    private readonly Label _from;
    private readonly Label _meta;
    private readonly Label _hint;
    private readonly TextureRect _portrait;
    private readonly RichTextLabel _body;
    private readonly Tree _tree;
    private readonly HFlowContainer _actions;
    private readonly HBoxContainer _proofRow;
    private readonly OptionButton _proofPick;
    private readonly Button _inbox;
    private readonly Button _archive;
    private readonly VBoxContainer _reading;

    private IReadOnlyList<AlphaMessageDto> _messages = Array.Empty<AlphaMessageDto>();
    private IReadOnlyList<FileDto> _files = Array.Empty<FileDto>();
    /// <summary>
    /// Name of the file that the current operation expects from this player; null when there is no
    /// operation or the player is not a member. RefreshPane uses it to preselect the proof entry.
    /// </summary>
    private string? _expectedProof;
    private string? _selectedId;
    /// <summary>
    /// True while the archive folder is shown; RebuildList lists only messages whose Archived flag
    /// equals this value.
    /// </summary>
    private bool _archived;
    /// <summary>
    /// Fingerprint of the message list from the last rebuild; setting it to "" forces the next
    /// Refresh to rebuild the tree.
    /// </summary>
    private string _listKey = "";
    /// <summary>
    /// Fingerprint of what the reading pane shows, so unchanged refreshes do not reset the buttons
    /// or the user's choice in the proof dropdown.
    /// </summary>
    private string _paneKey = "";
    /// <summary>
    /// Set while RebuildList clears and reselects tree items, so the ItemSelected events this fires
    /// do not reach OnItemSelected.
    /// </summary>
    private bool _muteSelect;

    /// <summary>
    /// Builds the layout once: a bar with the account label and folder buttons, a contact line,
    /// then a split with the message tree on the left and the reading pane on the right, which
    /// holds a header, body, proof row, action buttons and hint.
    /// </summary>
    public MailThreadView(Action<string> submit, Action<string> openApp)
    {
        _submit = submit;
        _openApp = openApp;

        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);

        var bar = new PanelContainer();
        bar.AddThemeStyleboxOverride("panel", UiChrome.PanelBox(new AccessibilitySettings(), false));
        var barLine = new HBoxContainer();
        barLine.AddThemeConstantOverride("separation", 8);
        _account = OperationsApp.Text("ghost@meridian.onion", "e6a23c", 16, false, true);
        _account.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        barLine.AddChild(_account);
        _inbox = OperationsApp.CompactButton("Postfach", () => SwitchFolder(false));
        _archive = OperationsApp.CompactButton("Archiv", () => SwitchFolder(true));
        barLine.AddChild(_inbox);
        barLine.AddChild(_archive);
        bar.AddChild(barLine);
        root.AddChild(bar);

        _contact = OperationsApp.Text("", "8aa0b3", 11, wrap: true);
        root.AddChild(_contact);

        var split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddChild(split);

        _tree = new Tree
        {
            Columns = 3,
            HideRoot = true,
            CustomMinimumSize = new Vector2(300, 160),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _tree.SetColumnTitlesVisible(true);
        _tree.SetColumnTitle(0, "•");
        _tree.SetColumnTitle(1, "Von");
        _tree.SetColumnTitle(2, "Betreff");
        _tree.SetColumnExpand(0, false);
        _tree.SetColumnCustomMinimumWidth(0, 22);
        _tree.SetColumnExpand(1, true);
        _tree.SetColumnCustomMinimumWidth(1, 110);
        _tree.SetColumnExpand(2, true);
        _tree.SetColumnExpandRatio(2, 2);
        _tree.ItemSelected += OnItemSelected;
        split.AddChild(_tree);

        _reading = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        _reading.AddThemeConstantOverride("separation", 8);
        var head = new PanelContainer();
        head.AddThemeStyleboxOverride("panel", UiChrome.PanelBox(new AccessibilitySettings(), true));
        var headLine = new HBoxContainer();
        headLine.AddThemeConstantOverride("separation", 8);
        _portrait = new TextureRect { CustomMinimumSize = new Vector2(56, 56), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Visible = false };
        headLine.AddChild(_portrait);
        var headText = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        headText.AddThemeConstantOverride("separation", 2);
        _subject = OperationsApp.Text("Keine Nachricht gewählt", "e8eef4", 16, wrap: true);
        _from = OperationsApp.Text("", "3ddc7a", 12, wrap: true);
        _meta = OperationsApp.Text("", "8aa0b3", 11, wrap: true);
        headText.AddChild(_subject);
        headText.AddChild(_from);
        headText.AddChild(_meta);
        headLine.AddChild(headText);
        head.AddChild(headLine);
        _reading.AddChild(head);

        _body = new RichTextLabel { BbcodeEnabled = false, SizeFlagsVertical = SizeFlags.ExpandFill, FitContent = false, SelectionEnabled = true };
        _body.AddThemeColorOverride("default_color", new Color("e8eef4"));
        _body.AddThemeFontSizeOverride("normal_font_size", 13);
        _reading.AddChild(_body);

        _proofRow = new HBoxContainer { Visible = false };
        _proofRow.AddThemeConstantOverride("separation", 8);
        _proofRow.AddChild(OperationsApp.Text("BELEG", "8aa0b3", 11));
        _proofPick = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, FitToLongestItem = false, ClipText = true, CustomMinimumSize = new Vector2(200, 32) };
        _proofRow.AddChild(_proofPick);
        _reading.AddChild(_proofRow);

        _actions = new HFlowContainer();
        _actions.AddThemeConstantOverride("h_separation", 8);
        _reading.AddChild(_actions);

        _hint = OperationsApp.Text("", "8aa0b3", 11, wrap: true);
        _reading.AddChild(_hint);
        split.AddChild(_reading);

        // Starts in the inbox, which disables the inbox button. The message list is still empty
        // here, so the pane shows its empty-state texts until the first Refresh.
        SwitchFolder(false);
    }

    /// <summary>Anzahl der ungelesenen, nicht archivierten Nachrichten.</summary>
    public int UnreadCount => _messages.Count(m => !m.Read && !m.Archived);

    /// <summary>Öffnet eine konkrete Nachricht.</summary>
    public void Select(string messageId)
    {
        _selectedId = messageId;
        // Switches to the folder that holds the message, so it is visible in the rebuilt tree; an
        // unknown id falls back to the inbox.
        _archived = _messages.FirstOrDefault(m => m.Id == messageId)?.Archived ?? false;
        _listKey = "";
        RebuildList();
        RefreshPane();
    }

    /// <summary>Öffnet die neueste Nachricht dieses Typs; bei Angeboten die vorrangige.</summary>
    public void SelectKind(string kind)
    {
        // Offers go through Preferred. Other kinds take the newest non-archived message of that
        // kind, with ties broken by descending ordinal id. Nothing happens when no message
        // matches.
        var message = kind == "offer" ? Preferred(_messages) : _messages.Where(m => m.Kind == kind && !m.Archived).OrderByDescending(m => m.Tick).ThenByDescending(m => m.Id, StringComparer.Ordinal).FirstOrDefault();
        if (message is not null) Select(message.Id);
    }

    /// <summary>
    /// Picks the message to open by default from the non-archived ones. First it looks for one with
    /// a "deliver" action, then "start", then "accept". Failing that it takes the oldest unread
    /// message, and last the newest message overall. Returns null when every message is archived or
    /// the list is empty.
    /// </summary>
    private static AlphaMessageDto? Preferred(IReadOnlyList<AlphaMessageDto> messages)
    {
        var active = messages.Where(m => !m.Archived).ToArray();
        foreach (var action in new[] { "deliver", "start", "accept" })
        {
            // Within one action the oldest tick wins. Sorting ids by length before ordinal puts
            // "m9" ahead of "m10", although "m10" comes first by ordinal compare alone.
            var found = active.Where(m => m.Actions.Contains(action)).OrderBy(m => m.Tick).ThenBy(m => m.Id.Length).ThenBy(m => m.Id, StringComparer.Ordinal).FirstOrDefault();
            if (found is not null) return found;
        }
        return active.Where(m => !m.Read).OrderBy(m => m.Tick).ThenBy(m => m.Id.Length).ThenBy(m => m.Id, StringComparer.Ordinal).FirstOrDefault()
               ?? active.OrderByDescending(m => m.Tick).ThenByDescending(m => m.Id.Length).ThenByDescending(m => m.Id, StringComparer.Ordinal).FirstOrDefault();
    }

    private void SwitchFolder(bool archived)
    {
        _archived = archived;
        // Disables the button of the folder already shown, so only the other folder can be chosen.
        _inbox.Disabled = !archived;
        _archive.Disabled = archived;
        // Clears the selection when the selected message belongs to the other folder. It is also
        // cleared when the id matches no message, because null never equals true or false.
        if (_messages.FirstOrDefault(m => m.Id == _selectedId)?.Archived != archived) _selectedId = null;
        _listKey = "";
        RebuildList();
        RefreshPane();
    }

    /// <summary>
    /// Entry point for each new game state; a null state or missing parts leave empty lists and a
    /// null expected proof.
    /// </summary>
    public void Refresh(GameStateDto? state)
    {
        var me = PlayerLocator.Me(state);
        _messages = state?.Alpha?.Messages ?? Array.Empty<AlphaMessageDto>();
        _files = me?.Files ?? Array.Empty<FileDto>();
        // Finds the operation member whose id matches the local player and takes that member's
        // file name.
        _expectedProof = state?.Alpha?.Operation?.Members.FirstOrDefault(m => m.Id == me?.Id)?.File;
        if (me is not null) _account.Text = $"{me.Alias}@meridian.onion";
        _contact.Text = state?.Alpha?.Contact is { Length: > 0 } name
            ? $"Vermittlung: {name} <broker@relay.example>  ·  Antworten mit Beleg zahlen aus, Terminal: op deliver [datei]"
            : "";
        var unread = UnreadCount;
        _inbox.Text = unread > 0 ? $"Postfach ({unread})" : "Postfach";

        // Covers every field the tree shows or groups by, so a change to read, archived, status or
        // actions triggers a rebuild, while body text changes only reach RefreshPane.
        var key = string.Join("|", _messages.Select(m => $"{m.Id}:{(m.Read ? 1 : 0)}:{(m.Archived ? 1 : 0)}:{m.Status}:{string.Join(",", m.Actions)}"));
        if (key != _listKey)
        {
            _listKey = key;
            // Auto-selection happens only in the inbox and only when nothing is selected, so a
            // message the user has chosen is kept across updates.
            if (_selectedId is null && !_archived) _selectedId = Preferred(_messages)?.Id;
            RebuildList();
        }
        RefreshPane();
    }

    // ------------------------------------------------------------- Liste

    private static string ThreadTitle(AlphaMessageDto m) => m.ContractTitle ?? m.Thread;

    /// <summary>
    /// Repopulates the tree from the current folder's messages and reselects the message stored in
    /// _selectedId.
    /// </summary>
    private void RebuildList()
    {
        _muteSelect = true;
        try
        {
            _tree.Clear();
            var root = _tree.CreateItem();
            TreeItem? select = null;
            // Groups by thread and puts the thread with the newest message first. Ties are broken
            // by the longest and then the largest id among the messages in each thread.
            var threads = _messages.Where(m => m.Archived == _archived)
                .GroupBy(m => m.Thread)
                .OrderByDescending(g => g.Max(m => m.Tick))
                .ThenByDescending(g => g.Max(m => m.Id.Length))
                .ThenByDescending(g => g.Max(m => m.Id), StringComparer.Ordinal);
            foreach (var group in threads)
            {
                var head = _tree.CreateItem(root);
                // The thread badge follows the status of the first offer in the thread. A thread
                // without an offer, or with an unknown status, gets an empty badge.
                var offer = group.FirstOrDefault(m => m.Kind == "offer");
                var badge = offer?.Status switch { "open" => "ANGEBOT", "accepted" => "ANGENOMMEN", "running" => "LÄUFT", "paid" => "BEZAHLT", "declined" => "ABGELEHNT", _ => "" };
                head.SetText(1, ThreadTitle(group.First()));
                head.SetText(2, badge);
                head.SetCustomColor(1, new Color("3ddc7a"));
                head.SetCustomColor(2, new Color(offer?.Status == "paid" ? "a3e9c4" : "e6a23c"));
                head.SetSelectable(0, false);
                head.SetSelectable(1, false);
                head.SetSelectable(2, false);
                // Header rows carry an empty id and cannot be selected, so OnItemSelected ignores
                // them.
                head.SetMetadata(0, "");

                foreach (var m in group.OrderByDescending(m => m.Tick).ThenByDescending(m => m.Id.Length).ThenByDescending(m => m.Id, StringComparer.Ordinal))
                {
                    var child = _tree.CreateItem(head);
                    child.SetText(0, m.Read ? "" : "●");
                    child.SetCustomColor(0, new Color("3ddc7a"));
                    var role = ArtCatalog.RoleOf(m.From);
                    if (role is { } pr)
                    {
                        if (ArtStore.Get(ArtCatalog.Portrait(pr)) is { } portrait) { child.SetIcon(1, portrait); child.SetIconMaxWidth(1, 24); }
                    }
                    child.SetText(1, ShortSender(m.From));
                    child.SetText(2, (m.Attachment is { Length: > 0 } ? "📎 " : "") + m.Subject);
                    var color = new Color(m.Read ? "8aa0b3" : "e8eef4");
                    child.SetCustomColor(1, color);
                    child.SetCustomColor(2, color);
                    child.SetMetadata(0, m.Id);
                    if (m.Id == _selectedId) select = child;
                }
            }
            if (select is not null)
            {
                // Selecting here raises ItemSelected, but _muteSelect is still true, so no read
                // command is sent.
                select.Select(2);
                _tree.ScrollToItem(select);
            }
        }
        finally
        {
            _muteSelect = false;
        }
    }

    /// <summary>
    /// Looks up the contract's family in OnlineAlpha.Contracts; returns null for a null id or a
    /// contract that is not listed.
    /// </summary>
    private static string? FamilyOf(string? contractId)
    {
        if (contractId is null) return null;
        return OnlineAlpha.Contracts.FirstOrDefault(c => c.Id == contractId)?.Family;
    }

    /// <summary>
    /// Keeps the part before the first " / ", so "A / B" becomes "A". A separator at position 0
    /// leaves the text whole.
    /// </summary>
    private static string ShortSender(string from)
    {
        var cut = from.IndexOf(" / ", StringComparison.Ordinal);
        return cut > 0 ? from[..cut] : from;
    }

    /// <summary>
    /// Handles a click on a message row; it marks unread messages as read and shows the message in
    /// the pane.
    /// </summary>
    private void OnItemSelected()
    {
        if (_muteSelect) return;
        var item = _tree.GetSelected();
        var id = item?.GetMetadata(0).AsString();
        // Header rows carry an empty id and are ignored here.
        if (string.IsNullOrEmpty(id)) return;
        _selectedId = id;
        var message = _messages.FirstOrDefault(m => m.Id == id);
        if (message is not null && !message.Read)
        {
            // Clears the unread dot at once; the message's Read flag changes only when the
            // server's next state arrives and the list key changes.
            item!.SetText(0, "");
            _submit($"mail read {id}");
        }
        RefreshPane();
    }

    // ------------------------------------------------------------- Lesebereich

    private void RefreshPane()
    {
        var m = _messages.FirstOrDefault(x => x.Id == _selectedId);
        // The key combines the message serialized as JSON, the file names and the expected proof.
        // A change to any of them redraws the pane, and a missing message uses the fixed key "-".
        var key = m is null ? "-" : JsonSerializer.Serialize(m) + "/" + string.Join(",", _files.Select(f => f.Name)) + "/" + _expectedProof;
        if (key == _paneKey) return;
        _paneKey = key;

        // Old action buttons go before either branch, so the empty state shows no buttons.
        OperationsApp.Clear(_actions);
        if (m is null)
        {
            _subject.Text = _messages.Count == 0 ? "Noch keine Nachrichten." : "Keine Nachricht gewählt";
            _from.Text = "";
            _meta.Text = "";
            _body.Text = "";
            _portrait.Visible = false;
            _proofRow.Visible = false;
            _hint.Text = _messages.Count == 0 ? "Der Kontakt meldet sich, sobald Arbeit vorliegt." : "Nachricht links auswählen.";
            return;
        }

        _subject.Text = m.Subject;
        _from.Text = $"Von: {m.From}";
        var meta = m.Kind switch
        {
            "offer" => $"Angebot · {m.Reward} CR · Status {StatusWord(m.Status)}",
            "accepted" => "Annahme und Anleitung",
            "delivery" => $"Deine Abgabe · Anhang {m.Attachment}",
            "receipt" => $"Zahlungsbestätigung · +{m.Amount} CR · Beleg {m.Attachment}",
            "closed" => "Einsatz beendet",
            _ => "Nachricht",
        };
        _meta.Text = meta;
        var contactRole = ArtCatalog.RoleOf(m.From);
        if (contactRole is { } cr && ArtStore.Get(ArtCatalog.Portrait(cr)) is { } portrait) { _portrait.Texture = portrait; _portrait.Visible = true; }
        else _portrait.Visible = false;
        _body.Text = m.Body;

        var deliver = m.Actions.Contains("deliver");
        var family = FamilyOf(m.ContractId);
        // For the families "manipulieren" and "ermitteln" no file is chosen, so the proof row
        // stays hidden; Perform then sends "op deliver" without a file name.
        var contentFailure = family is "manipulieren" or "ermitteln";
        _proofRow.Visible = deliver && !contentFailure;
        if (deliver && !contentFailure)
        {
            _proofPick.Clear();
            var index = 0;
            var preselect = -1;
            foreach (var f in _files)
            {
                var origin = string.IsNullOrEmpty(f.Origin) ? "lokal" : $"von {f.Origin}";
                _proofPick.AddItem($"{f.Name}  ·  {f.SizeMb} MB  ·  {origin}");
                // Compares names ignoring case, so "Data.zip" matches an expected "data.zip"; if
                // several files match, the last one is preselected.
                if (_expectedProof is not null && f.Name.Equals(_expectedProof, StringComparison.OrdinalIgnoreCase)) preselect = index;
                index++;
            }
            // With no files, the placeholder becomes entry 0. Perform rejects it because index 0
            // is not below a file count of 0.
            if (_files.Count == 0) _proofPick.AddItem("— keine Datei auf dem Rechner —");
            // Falls back to the first entry when no file matches the expected proof.
            _proofPick.Select(Math.Max(0, preselect));
        }

        foreach (var action in m.Actions)
        {
            var (label, hint) = action switch
            {
                "accept" => ("Annehmen", "Verbindlich annehmen. Das Ziel entsteht erst beim Start."),
                "decline" => ("Ablehnen", "Angebot dieser Runde ablehnen."),
                "start" => ("Einsatz starten", "Instanziert das Ziel und öffnet das Zeitfenster (20 Minuten)."),
                "deliver" => ("Beleg senden", "Antwort mit dem gewählten Anhang. Der Server prüft Name, Vollständigkeit und Herkunft."),
                "archive" => ("Archivieren", "Nur die Ablage ändert sich. Annahme und Zahlung bleiben beim Auftrag."),
                "restore" => ("Ins Postfach", "Nachricht zurück ins Postfach."),
                _ => (action, ""),
            };
            // The lambda captures this message, so a button acts on the message shown when the
            // pane was built.
            var button = OperationsApp.Button(label, () => Perform(action, m));
            button.TooltipText = hint;
            if (action is "accept" or "start" or "deliver") button.AddThemeColorOverride("font_color", new Color("3ddc7a"));
            _actions.AddChild(button);
        }
        // A running offer gets a shortcut to the operation app in addition to its server-provided
        // actions.
        if (m.Status == "running" && m.Kind == "offer")
            _actions.AddChild(OperationsApp.Button("Zum Einsatz", () => _openApp("Einsatz")));
        _hint.Text = m.Kind switch
        {
            "offer" when m.Actions.Contains("accept") => "Annehmen und Starten sind zwei Schritte: Nach dem Start läuft das Zeitfenster.",
            "offer" when m.Actions.Contains("start") => "Angenommen. Der Start öffnet das Ziel; danach Route, Scan, Zugang, Transfer, Logs, Trennung.",
            "offer" when deliver => _files.Count == 0 ? "Noch keine Datei gesichert. Der Beleg liegt auf dem Zielsystem." : "Beleg wählen und senden. Falsche oder unvollständige Dateien lehnt der Auftraggeber ab.",
            "receipt" => "Bezahlt. Nächste Angebote liegen als eigene Nachrichten im Postfach.",
            _ => "",
        };
    }

    /// <summary>
    /// Turns status codes into display words; unknown codes are shown unchanged.
    /// </summary>
    private static string StatusWord(string status) => status switch
    {
        "open" => "offen",
        "accepted" => "angenommen",
        "running" => "läuft",
        "paid" => "bezahlt",
        "declined" => "abgelehnt",
        _ => status,
    };

    /// <summary>
    /// Sends the server command for one action button; unknown actions send nothing.
    /// </summary>
    private void Perform(string action, AlphaMessageDto m)
    {
        switch (action)
        {
            case "accept": _submit($"op accept {m.ContractId}"); break;
            case "decline": _submit($"op decline {m.ContractId}"); break;
            case "start": _submit($"op start {m.ContractId}"); break;
            case "deliver":
                // These families deliver without naming a file, matching the hidden proof row.
                if (FamilyOf(m.ContractId) is "manipulieren" or "ermitteln") { _submit("op deliver"); break; }
                var index = _proofPick.Selected;
                // Checks the dropdown index against the file list, which also covers the
                // placeholder entry and a missing selection (-1); in that case only the hint
                // changes.
                if (index < 0 || index >= _files.Count) { _hint.Text = "Kein Beleg auf dem Rechner. Erst die Datei am Ziel sichern."; break; }
                _submit($"op deliver {_files[index].Name}");
                break;
            case "archive": _submit($"mail archive {m.Id}"); break;
            case "restore": _submit($"mail restore {m.Id}"); break;
        }
    }
}
