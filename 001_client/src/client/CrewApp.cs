/*
 * Builds a scrolling crew screen once in the constructor and then keeps it current through
 * repeated Refresh calls. The buttons and text fields never change game state themselves: they
 * check input locally and pass a text command such as "crew invite alias" to the submit callback
 * given at construction. Refresh sets the header texts and button states on each call, unless no
 * local player is found. It then compares a joined signature of crew, roster, invite, board and
 * operation data with the stored key, and rebuilds the member, invite, treasury, project, board
 * and note lists only when that signature differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Crewraum: dauerhafte Crew UND eigener Mehrspieler-Einsatz
/// nebeneinander.
/// </summary>
public partial class CrewApp : Control
{
    private readonly Label _title;
    private readonly Label _hint;
    private readonly Label _presence;
    private readonly LineEdit _name;
    private readonly LineEdit _invite;
    private readonly LineEdit _note;
    private readonly LineEdit _boardNote;
    private readonly LineEdit _kasseAmount;
    private readonly VBoxContainer _members;
    private readonly VBoxContainer _invites;
    private readonly VBoxContainer _incoming;
    private readonly VBoxContainer _notes;
    private readonly VBoxContainer _board;
    private readonly VBoxContainer _kasse;
    private readonly VBoxContainer _project;
    private readonly ProgressBar _projectBar;
    private readonly Button _create;
    private readonly Button _inviteBtn;
    private readonly Button _accept;
    private readonly Button _leave;
    private readonly Button _deposit;
    private readonly Button _withdraw;
    /// <summary>
    /// Receives every command string the panel produces; the panel itself only validates and
    /// formats.
    /// </summary>
    private readonly Action<string> _submit;
    private readonly CrewEmblem _emblem = new();
    /// <summary>
    /// Signature of the state the lists were last rebuilt from; Refresh compares against it to skip
    /// rebuilding identical content.
    /// </summary>
    private string _key = "";

    public CrewApp(Action<string> submit)
    {
        _submit = submit;
        // Only vertical scrolling is allowed, so the content is sized to the panel width instead
        // of scrolling sideways.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(scroll);
        // ExpandFill lets the column span the scroll area's width, so the boxes and flow rows
        // below stretch with it.
        var root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 12);
        scroll.AddChild(root);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        header.AddChild(_emblem);
        header.AddChild(new PortraitSprite(ArtCatalog.PortraitRole.Crew, 64));
        var headers = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        headers.AddThemeConstantOverride("separation", 2);
        headers.AddChild(
            OperationsApp.Text("CREW", "3ddc7a", 11, true));
        _title = OperationsApp.Text("Gemeinsam in die Leitung.", "e8eef4", 24, true);
        headers.AddChild(_title);
        _presence = OperationsApp.Text("", "8aa0b3", 13);
        headers.AddChild(_presence);
        _hint = OperationsApp.Text("", "8aa0b3", 12);
        headers.AddChild(_hint);
        header.AddChild(headers);
        root.AddChild(header);

        var commands = new HFlowContainer();
        _name = new LineEdit
        {
            PlaceholderText = "Crew-Name (ein Wort)",
            MaxLength = 32,
            CustomMinimumSize = new Vector2(200, 32)
        };
        commands.AddChild(_name);
        // Create and accept both go through CrewCommand, which requires the single-word name from
        // the field above.
        _create = OperationsApp.Button("Gründen",
            () => CrewCommand("create"));
        commands.AddChild(_create);
        _accept = OperationsApp.Button("Einladung annehmen",
            () => CrewCommand("accept"));
        commands.AddChild(_accept);
        // Leaving needs no name, so it submits directly without validation.
        _leave = OperationsApp.Button("Verlassen", () => submit("crew leave"));
        commands.AddChild(_leave);
        root.AddChild(commands);

        var invitations = new HFlowContainer();
        _invite = new LineEdit
        {
            PlaceholderText = "Alias zum Einladen",
            MaxLength = 32,
            CustomMinimumSize = new Vector2(200, 32)
        };
        invitations.AddChild(_invite);
        _inviteBtn = OperationsApp.Button("Einladen", () =>
        {
            // Only an empty alias is rejected here; the trimmed text is sent as typed.
            var alias = _invite.Text.Trim();
            if (alias.Length == 0)
            {
                _hint.Text = "Alias für die Einladung eingeben.";
                return;
            }
            _submit($"crew invite {alias}");
        });
        invitations.AddChild(_inviteBtn);
        root.AddChild(invitations);

        root.AddChild(OperationsApp.Box("MITGLIEDER / PRÄSENZ",
            out _members));
        root.AddChild(OperationsApp.Box("CREW-KASSE", out _kasse));

        var funds = new HBoxContainer();
        // MaxLength 8 combined with the digit check in Kasse caps an amount at 99999999.
        _kasseAmount = new LineEdit
        {
            PlaceholderText = "Betrag",
            MaxLength = 8,
            CustomMinimumSize = new Vector2(100, 32)
        };
        funds.AddChild(_kasseAmount);
        _deposit = OperationsApp.Button("Einzahlen", () => Kasse("deposit"));
        funds.AddChild(_deposit);
        _withdraw = OperationsApp.Button("Abheben", () => Kasse("withdraw"));
        funds.AddChild(_withdraw);
        root.AddChild(funds);

        var projectBox = OperationsApp.Box("PROJEKT", out _project);
        // The bar works in percent (0–100); Refresh converts pooled and goal values into that
        // range.
        _projectBar = new ProgressBar
        {
            ShowPercentage = true,
            MaxValue = 100,
            CustomMinimumSize = new Vector2(0, 14)
        };
        // The bar stays inside the project box across rebuilds; Refresh removes every other child
        // but keeps this one.
        _project.AddChild(_projectBar);
        root.AddChild(projectBox);

        root.AddChild(OperationsApp.Box("OFFENE EINLADUNGEN DER CREW",
            out _invites));
        root.AddChild(OperationsApp.Box("DEINE EINLADUNGEN", out _incoming));
        root.AddChild(
            OperationsApp.Text("ARBEITSTEILUNG", "3ddc7a", 11, true));
        root.AddChild(OperationsApp.Text(
            "Recon findet den Zugang. Intrusion öffnet ihn. Exfiltration sichert die Daten. " +
            "Support deckt den Trace. Aufgaben wechseln; jeder behält den eigenen Rechner. " +
            "Unterstützer brauchen kein Pflichtfragment.", "8aa0b3", 12));
        root.AddChild(OperationsApp.Box(
            "CREW-BOARD / DAUERHAFT, NUR DIESE CREW", out _board));
        var boardNotes = new HBoxContainer();
        _boardNote = new LineEdit
        {
            PlaceholderText = "Notiz an die Crew …",
            MaxLength = 240,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        boardNotes.AddChild(_boardNote);
        boardNotes.AddChild(OperationsApp.Button("An Board", SendBoard));
        root.AddChild(boardNotes);
        // Pressing Enter in the field does the same as clicking the button.
        _boardNote.TextSubmitted += _ => SendBoard();
        root.AddChild(OperationsApp.Box(
            "EINSATZ-NOTIZEN / NUR DIESER EINSATZ", out _notes));

        var teamNotes = new HBoxContainer();
        _note = new LineEdit
        {
            PlaceholderText = "Plan mit der Einsatz-Crew teilen …",
            MaxLength = 240,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        teamNotes.AddChild(_note);
        teamNotes.AddChild(OperationsApp.Button("Notiz teilen", SendNote));
        root.AddChild(teamNotes);
        // Enter here shares the note button's path, including its empty check and clearing.
        _note.TextSubmitted += _ => SendNote();
    }

    /// <summary>
    /// Formats "crew create Name" or "crew accept Name", so the name must be one token: "Black Hat"
    /// fails the whitespace check and only shows the hint, while "BlackHat" is sent.
    /// </summary>
    private void CrewCommand(string command)
    {
        var name = _name.Text.Trim();
        if (name.Length == 0 || name.Any(char.IsWhiteSpace))
        {
            _hint.Text = "Bitte einen Crew-Namen ohne Leerzeichen eingeben.";
            return;
        }
        _submit($"crew {command} {name}");
    }

    /// <summary>
    /// Whitespace-only input is ignored; otherwise the trimmed text is sent as an operation note
    /// and the field is cleared after submitting.
    /// </summary>
    private void SendNote()
    {
        if (string.IsNullOrWhiteSpace(_note.Text)) return;
        _submit($"note {_note.Text.Trim()}");
        _note.Clear();
    }

    /// <summary>
    /// Same rules as SendNote, but the "crew note" prefix targets the persistent crew board instead
    /// of the current operation.
    /// </summary>
    private void SendBoard()
    {
        if (string.IsNullOrWhiteSpace(_boardNote.Text)) return;
        _submit($"crew note {_boardNote.Text.Trim()}");
        _boardNote.Clear();
    }

    /// <summary>
    /// Accepts only digit characters, so "-5", "1.5" or "" show the hint and nothing is sent; the
    /// field is cleared only after a successful submit.
    /// </summary>
    private void Kasse(string action)
    {
        var amount = _kasseAmount.Text.Trim();
        if (amount.Length == 0 || !amount.All(char.IsDigit))
        {
            _hint.Text = "Betrag für die Kasse eingeben.";
            return;
        }
        _submit($"crew {action} {amount}");
        _kasseAmount.Clear();
    }

    /// <summary>
    /// Called repeatedly with fresh state; header, hint and button states are recomputed every
    /// time, while list rows are rebuilt only when the signature changes.
    /// </summary>
    public void Refresh(
        GameStateDto state,
        CollaborationDto? board,
        IReadOnlyList<PlayerPresence> presence)
    {
        // Without a local player nothing is touched, so the panel keeps whatever it showed last.
        var me = PlayerLocator.Me(state);
        if (me is null)
        {
            return;
        }
        var crew = state.Crew;
        var identity = CrewFx.Identity(crew);
        _emblem.Update(identity);
        var inCrew = identity.HasCrew;
        _title.Text = inCrew ? $"Crew / {identity.Name}" : "Gemeinsam in die Leitung.";
        _presence.Text = inCrew
            ? $"{identity.Online}/{identity.Total} online  ·  {CrewFx.RoleTitle(identity.Role)}  ·  Kasse {identity.Treasury} CR"
            : "Ohne Einsatz nutzbar. Gründen oder eine Einladung annehmen.";
        // The crew founding feature counts as locked only when it is listed and not unlocked; if
        // the list or entry is absent, founding is not blocked here.
        var crewFound = me.Unlocks?.Features.FirstOrDefault(f => f.Id == "crew.found");
        var locked = crewFound is not null && !crewFound.Unlocked;
        // The hint is chosen by priority: solo session first, then the unlock requirement for
        // players outside a crew, then the generic join text, and for members the role description
        // plus their trade right.
        _hint.Text = !state.CoopEnabled
            ? "Solo-Sitzung. Crews werden im Online-/Koop-Modus verfügbar."
            : locked && !inCrew
                ? crewFound!.Missing
                : !inCrew
                    ? "Gründe eine Crew oder nimm eine Einladung an. Offener Namensbeitritt ist geschlossen."
                    : RoleHint(crew!.MyRole) + (crew.CanTrade
                        ? " Handelsrecht."
                        : " kein Handelsrecht.");
        var operationOffer = state.Alpha?.JoinOffer;
        if (operationOffer is not null)
        {
            // Appended to whichever hint was chosen above whenever an operation join offer exists.
            _hint.Text += $" Offener Einsatz {operationOffer.Title}: PLATZ frei, BUDGET {operationOffer.Reward} CR.";
        }
        _create.Disabled = !state.CoopEnabled || locked;
        _create.TooltipText = locked
            ? crewFound!.Missing
            : "Eine dauerhafte Crew anlegen.";
        _accept.Disabled = !state.CoopEnabled;
        // Inviting requires coop, crew membership and the Owner or Admin role; the short-circuit
        // stops the role check whenever any earlier condition already disables the button.
        _inviteBtn.Disabled =
            !state.CoopEnabled || !inCrew
            || crew!.MyRole is not ("Owner" or "Admin");
        _leave.Disabled = !inCrew;
        _deposit.Disabled = !inCrew;
        _withdraw.Disabled =
            !inCrew || crew!.MyRole is not ("Owner" or "Admin");
        // The restriction text appears only for crew members who lack the role; outside a crew the
        // generic description is shown.
        _withdraw.TooltipText = _withdraw.Disabled && inCrew
            ? "Nur Owner/Admin heben ab. Austritt leert die Kasse nicht."
            : "Aus der gemeinsamen Kasse auf das eigene Konto.";
        // IDs of players whose presence entry reports a connection; used together with roster data
        // to decide who is online.
        var connected = presence.Where(p => p.Connected)
            .Select(p => p.PlayerId).ToHashSet();
        // Falls back to an empty list when there is no running operation, so the lookups below
        // simply find no operation member.
        var members = state.Alpha?.Operation?.Members
            ?? Array.Empty<AlphaMemberDto>();
        // Joins every value the rebuild depends on into one string; null parts become empty
        // segments. Only values included here trigger a rebuild, so a displayed value left out of
        // the signature is redrawn only when something else in it changes.
        var signature = string.Join("|", new[]
        {
            crew?.Id, crew?.Name, crew?.MyRole,
            crewFound?.Unlocked.ToString(), crewFound?.Missing,
            crew?.Treasury.ToString(), crew?.CanTrade.ToString(), me.Money.ToString(),
            identity.Project?.Pooled.ToString(), identity.Project?.Complete.ToString()
        }.Concat((crew?.Members ?? Array.Empty<CrewRosterMemberDto>())
            .Select(m => $"{m.Id}:{m.Alias}:{m.Role}:{m.Online}:{connected.Contains(m.Id)}"))
            .Concat((crew?.Invites ?? Array.Empty<CrewRosterInviteDto>())
            .Select(i => $"{i.InviteeId}:{i.InviteeAlias}"))
            .Concat((crew?.Incoming ?? Array.Empty<CrewRosterInviteDto>())
            .Select(i => $"{i.CrewId}:{i.InviteeId}"))
            .Concat((crew?.Board ?? Array.Empty<CrewBoardNoteDto>())
            .Select(n => $"{n.Id}{n.CanDelete}"))
            .Concat((board?.Notes ?? Array.Empty<SharedNote>())
            .Select(n => n.Id))
            .Concat(members.Select(m => $"{m.Id}:{m.Disconnected}:{m.HasAccess}:{m.Covering}")));
        // Equal signature means the lists are already current; the header and buttons were
        // refreshed above anyway.
        if (signature == _key) return;
        _key = signature;
        OperationsApp.Clear(_members);
        OperationsApp.Clear(_invites);
        OperationsApp.Clear(_incoming);
        OperationsApp.Clear(_notes);
        OperationsApp.Clear(_board);
        OperationsApp.Clear(_kasse);
        // ToArray snapshots the children before removal, so the collection is not changed while
        // being enumerated; QueueFree defers freeing the removed nodes.
        foreach (var child in _project.GetChildren(false).Where(c => c != _projectBar).ToArray())
        {
            _project.RemoveChild(child);
            child.QueueFree();
        }

        if (inCrew)
        {
            foreach (var member in crew!.Members)
            {
                var row = new HBoxContainer();
                var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                var operationMember = members.FirstOrDefault(m => m.Id == member.Id);
                // A member counts as present if the roster or the live presence list says so; the
                // operation's disconnected flag is passed separately.
                var memberPresence = CrewFx.Presence(member.Online || connected.Contains(member.Id), operationMember?.Disconnected ?? false);
                var nameLine = $"{member.Alias}  /  {CrewFx.RoleTitle(member.Role).ToUpperInvariant()}  /  {CrewFx.PresenceLabel(memberPresence)}" + (member.Id == me.Id ? "  /  DU" : "");
                text.AddChild(OperationsApp.Text(nameLine, CrewFx.PresenceColor(memberPresence), 13, true));
                // At most one caption line: operation details if the member is in the operation,
                // else the local player's own location, else an offline note; other online members
                // outside the operation get none.
                if (operationMember is not null)
                {
                    text.AddChild(OperationsApp.Text(
                        CrewFx.MemberCaption(operationMember, member.Id == me.Id), "8aa0b3", 11));
                }
                else if (member.Id == me.Id)
                {
                    // Falls back to the raw location ID when no location with that ID is listed.
                    var location = state.Locations.FirstOrDefault(l => l.Id == me.LocationId)?.Name ?? me.LocationId;
                    text.AddChild(OperationsApp.Text($"{location}  ·  {me.ConnectedTo ?? "nicht verbunden"}", "8aa0b3", 11));
                }
                else if (memberPresence == CrewPresence.Offline)
                {
                    text.AddChild(OperationsApp.Text(
                        "Offline. Nach der Rückkehr übernimmt die Person ihren Platz wieder.", "8aa0b3", 11));
                }
                row.AddChild(text);
                // The local player's own row never gets action buttons.
                if (member.Id != me.Id)
                {
                    if (CanKick(crew.MyRole, member.Role))
                    {
                        row.AddChild(OperationsApp.Button("Ausschließen",
                            () => _submit($"crew kick {member.Id}")));
                    }
                    // Only the Owner can hand over leadership to any other member and promote, and
                    // promotion is offered only to plain Members.
                    if (crew.MyRole == "Owner")
                    {
                        row.AddChild(OperationsApp.Button("Leitung übergeben",
                            () => _submit($"crew transfer {member.Id}")));
                        if (member.Role == "Member")
                        {
                            row.AddChild(OperationsApp.Button("Zum Admin",
                                () => _submit($"crew promote {member.Id}")));
                        }
                    }
                    // Trace cover is offered only for members currently online, and it runs the
                    // monitor_bypass program against that member's ID.
                    if (memberPresence == CrewPresence.Online)
                    {
                        var cover = OperationsApp.Button("Trace abschirmen",
                            () => _submit($"run monitor_bypass {member.Id}"));
                        cover.TooltipText =
                            "Benötigt Monitor Bypass, mindestens CPU 4 / RAM 6 und alle Ressourcen frei.";
                        row.AddChild(cover);
                    }
                }
                _members.AddChild(row);
            }
        }
        else
        {
            _members.AddChild(OperationsApp.Text(
                "Noch keine dauerhafte Crew. Gründen oder eine Einladung annehmen. Die Ansicht bleibt ohne Einsatz nutzbar.",
                "8aa0b3", 12));
        }

        if (inCrew && crew!.Invites.Count > 0)
        {
            foreach (var invite in crew.Invites)
            {
                _invites.AddChild(OperationsApp.Text(
                    $"{invite.InviteeAlias}  ·  eingeladen von {invite.InviterAlias}",
                    "e8eef4", 13, true));
            }
        }
        else
        {
            _invites.AddChild(OperationsApp.Text(
                inCrew ? "Keine offenen Einladungen."
                    : "Einladungen erscheinen, sobald du in einer Crew bist.",
                "8aa0b3", 12));
        }
        // Checked through crew?.Incoming rather than inCrew, so incoming invitations are listed
        // whenever the crew data carries them; they are accepted or declined by crew name.
        if (crew?.Incoming is { Count: > 0 })
        {
            foreach (var invite in crew.Incoming)
            {
                var row = new HBoxContainer();
                var label = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                label.AddChild(OperationsApp.Text(
                    $"{invite.CrewName}  ·  von {invite.InviterAlias}",
                    "e8eef4", 13, true));
                row.AddChild(label);
                row.AddChild(OperationsApp.Button("Annehmen",
                    () => _submit($"crew accept {invite.CrewName}")));
                row.AddChild(OperationsApp.Button("Ablehnen",
                    () => _submit($"crew decline {invite.CrewName}")));
                _incoming.AddChild(row);
            }
        }
        else
        {
            _incoming.AddChild(OperationsApp.Text(
                "Keine offenen Einladungen an dich.", "8aa0b3", 12));
        }

        if (inCrew)
        {
            _kasse.AddChild(OperationsApp.Text(
                $"Gemeinsam {crew!.Treasury} CR  ·  dein Konto {me.Money} CR",
                "e8eef4", 13, true));
            _kasse.AddChild(OperationsApp.Text(
                "Einzahlen dürfen alle Mitglieder. Abheben nur Owner/Admin. Verlassen oder Ausschluss nimmt nichts aus der Kasse.",
                "8aa0b3", 11));
        }
        else
        {
            _kasse.AddChild(OperationsApp.Text(
                "Die Kasse erscheint, sobald du in einer Crew bist. Fremde Konten bleiben unsichtbar.",
                "8aa0b3", 12));
        }

        // Prefers the crew's own project and falls back to the collection project when the crew
        // has none.
        var projectValue = identity.Project ?? state.Sammlung?.Project;
        // Pooled 250 with goal 1000 gives 25.0; a missing project or a goal of zero or less shows
        // 0, which also avoids dividing by zero.
        _projectBar.Value = projectValue is null || projectValue.Goal <= 0
            ? 0
            : 100.0 * projectValue.Pooled / projectValue.Goal;
        _project.AddChild(OperationsApp.Text(
            CrewFx.ProjectLine(projectValue),
            projectValue?.Complete == true ? "a3e9c4" : "8aa0b3", 12));

        // Without crew data the loop runs zero times, and the placeholder below then fills the
        // box.
        foreach (var note in crew?.Board ?? Array.Empty<CrewBoardNoteDto>())
        {
            var row = new HBoxContainer();
            var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            text.AddChild(OperationsApp.Text(
                $"{note.AuthorAlias} / {note.Text}", "e8eef4", 12, true));
            row.AddChild(text);
            // The delete button appears only on notes the state marks as deletable, and it removes
            // them by ID.
            if (note.CanDelete)
            {
                row.AddChild(OperationsApp.Button("Löschen",
                    () => _submit($"crew unnote {note.Id}")));
            }
            _board.AddChild(row);
        }
        // The box was cleared above, so zero children means no notes were added in this pass.
        if (_board.GetChildCount(false) == 0)
        {
            _board.AddChild(OperationsApp.Text(
                inCrew
                    ? "Noch keine dauerhafte Crew-Notiz. Sie überlebt den Neustart."
                    : "Erst Mitglied, dann Board.",
                "8aa0b3", 12));
        }
        // Shows only the five most recent operation notes; the author comes from the crew roster,
        // then the player list, then the fixed label "Operator".
        foreach (var note in (board?.Notes ?? Array.Empty<SharedNote>()).TakeLast(5))
        {
            var author = crew?.Members.FirstOrDefault(m => m.Id == note.AuthorId)?.Alias
                ?? state.Players.FirstOrDefault(p => p.Id == note.AuthorId)?.Alias
                ?? "Operator";
            _notes.AddChild(OperationsApp.Text($"{author} / {note.Text}", "8aa0b3", 12));
        }
        if (_notes.GetChildCount(false) == 0)
        {
            _notes.AddChild(OperationsApp.Text(
                "Einsatznotizen gelten nur für den laufenden Einsatz der Crew, nicht als dauerhaftes Crew-Board.",
                "8aa0b3", 12));
        }
    }

    /// <summary>
    /// Any role other than Owner or Admin, including unexpected values, gets the member
    /// description.
    /// </summary>
    private static string RoleHint(string role) => role switch
    {
        "Owner" => "Als Leitung lädst du ein, schließt aus, beförderst, hebst aus der Kasse ab und schreibst ans Board.",
        "Admin" => "Als Verwalter kannst du einladen, Mitglieder ausschließen und aus der Kasse abheben.",
        _ => "Mitglied: einzahlen und ans Board schreiben. Abheben und Ausschluss bleiben der Leitung.",
    };

    /// <summary>
    /// The Owner can never be kicked; the Owner may kick Admins and Members, an Admin only Members,
    /// so Admin versus Admin gives false.
    /// </summary>
    private static bool CanKick(string actorRole, string targetRole) =>
        targetRole != "Owner"
        && (actorRole == "Owner" || (actorRole == "Admin" && targetRole == "Member"));
}
