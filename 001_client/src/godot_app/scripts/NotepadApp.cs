/*
 * Builds a two-pane note editor entirely in code and keeps its notes in a JSON file in the user
 * data folder. The constructor loads the saved notes, builds the list pane and the editor pane,
 * then fills the list. `_selected` ties the two panes together: it is either an index into
 * `_notes` or -1 for a note that is not saved yet. Save, delete and select all read or change it.
 * Save and delete rewrite the whole file and then rebuild the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace BlackHatCity.Client;

/// <summary>Local note pad with an optional alarm.</summary>
public partial class NotepadApp : Control
{
    private readonly string _path = ProjectSettings.GlobalizePath("user://notes.json");
    private List<NoteEntry> _notes = new();
    /// <summary>
    /// -1 means the editor holds a new, unsaved note. Any other value is a position in `_notes` and
    /// is only valid until the list changes.
    /// </summary>
    private int _selected = -1;

    private readonly VBoxContainer _list;
    private readonly LineEdit _subject;
    private readonly TextEdit _body;
    private readonly CheckBox _alert;
    private readonly Label _alarmLabel;
    /// <summary>
    /// `SetAlarm` keeps this between 0 and 10080.
    /// </summary>
    private int _alarmMinutes;

    public NotepadApp()
    {
        // Loading runs before the widgets exist. `RebuildList` runs only at the end of the
        // constructor, because it needs `_list`.
        Load();
        var split = new HSplitContainer();
        split.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(split);

        var left = new VBoxContainer { CustomMinimumSize = new Vector2(230, 0) };
        var header = new GridContainer { Columns = 3 };
        foreach (var h in new[] { "Subject", "Saved On", "Alarm" })
        {
            var l = new Label { Text = h };
            l.AddThemeColorOverride("font_color", new Color("57e0a8"));
            l.AddThemeFontSizeOverride("font_size", 11);
            header.AddChild(l);
        }
        left.AddChild(header);
        var listScroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        listScroll.AddChild(_list);
        left.AddChild(listScroll);
        var actions = new HBoxContainer();
        var create = new Button { Text = "New" };
        create.Pressed += NewNote;
        actions.AddChild(create);
        var del = new Button { Text = "Delete" };
        del.Pressed += DeleteNote;
        actions.AddChild(del);
        left.AddChild(actions);
        split.AddChild(left);

        var right = new VBoxContainer();
        _subject = new LineEdit { PlaceholderText = "Betreff" };
        right.AddChild(_subject);
        _body = new TextEdit { SizeFlagsVertical = SizeFlags.ExpandFill, PlaceholderText = "Notiz …" };
        right.AddChild(_body);
        var alarmRow = new HBoxContainer();
        _alert = new CheckBox { Text = "Alert Me" };
        alarmRow.AddChild(_alert);
        var less = new Button { Text = "− Min" };
        // The buttons step by 15 minutes. At 0, pressing minus asks for -15, which is clamped back
        // to 0.
        less.Pressed += () => SetAlarm(_alarmMinutes - 15);
        alarmRow.AddChild(less);
        _alarmLabel = new Label { Text = "0 min", VerticalAlignment = VerticalAlignment.Center };
        _alarmLabel.AddThemeColorOverride("font_color", new Color("ffd478"));
        alarmRow.AddChild(_alarmLabel);
        var more = new Button { Text = "+ Min" };
        more.Pressed += () => SetAlarm(_alarmMinutes + 15);
        alarmRow.AddChild(more);
        right.AddChild(alarmRow);
        var save = new Button { Text = "Speichern" };
        save.Pressed += SaveNote;
        right.AddChild(save);
        split.AddChild(right);

        RebuildList();
    }

    private void SetAlarm(int minutes)
    {
        _alarmMinutes = Math.Clamp(minutes, 0, 10080);
        _alarmLabel.Text = $"{_alarmMinutes} min";
    }

    private void NewNote()
    {
        _selected = -1;
        _subject.Text = "";
        _body.Text = "";
        _alert.ButtonPressed = false;
        SetAlarm(0);
    }

    private void SaveNote()
    {
        // A blank or whitespace-only subject makes Save do nothing.
        if (string.IsNullOrWhiteSpace(_subject.Text))
        {
            return;
        }
        // With a valid selection, the existing entry is edited in place. Otherwise a new entry is
        // built.
        var note = _selected >= 0 && _selected < _notes.Count ? _notes[_selected] : new NoteEntry();
        note.Subject = _subject.Text.Trim();
        note.Body = _body.Text;
        // Only the local hour and minute are stored, with no date.
        note.SavedOn = DateTime.Now.ToString("HH:mm");
        note.AlarmMinutes = _alarmMinutes;
        note.Alert = _alert.ButtonPressed;
        // A new note is appended and selected, so pressing Save again updates it instead of adding
        // a copy.
        if (_selected < 0)
        {
            _notes.Add(note);
            _selected = _notes.Count - 1;
        }
        Persist();
        RebuildList();
    }

    private void DeleteNote()
    {
        if (_selected < 0 || _selected >= _notes.Count)
        {
            return;
        }
        // Removing a note shifts the indices of the later notes. The list is rebuilt below, so its
        // buttons match the new positions.
        _notes.RemoveAt(_selected);
        _selected = -1;
        Persist();
        RebuildList();
        // Clears the editor so it no longer shows the deleted note.
        NewNote();
    }

    private void RebuildList()
    {
        foreach (Node child in _list.GetChildren())
        {
            // `QueueFree` deletes the old rows at the end of the frame, so they are still children
            // while the new rows are added.
            child.QueueFree();
        }
        for (var i = 0; i < _notes.Count; i++)
        {
            var note = _notes[i];
            // Each button gets its own copy of the index. The for-loop variable `i` is shared, so
            // a lambda capturing it would see the final count.
            var index = i;
            var entry = new Button
            {
                Text = $"{note.Subject}\n  {note.SavedOn}  {(note.Alert ? $"⏰ {note.AlarmMinutes}m" : "")}",
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(0, 40),
            };
            entry.AddThemeFontSizeOverride("font_size", 12);
            entry.Pressed += () => Select(index);
            _list.AddChild(entry);
        }
        if (_notes.Count == 0)
        {
            var empty = new Label { Text = "(keine Notizen)" };
            empty.AddThemeColorOverride("font_color", new Color("5f7d74"));
            _list.AddChild(empty);
        }
    }

    private void Select(int index)
    {
        _selected = index;
        // The index comes from a button made by the last rebuild, so it points into the current
        // list.
        var note = _notes[index];
        _subject.Text = note.Subject;
        _body.Text = note.Body;
        _alert.ButtonPressed = note.Alert;
        SetAlarm(note.AlarmMinutes);
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // If deserialization returns null, the list becomes empty. If the file is missing,
                // the empty list set at construction stays.
                _notes = JsonSerializer.Deserialize<List<NoteEntry>>(File.ReadAllText(_path)) ?? new List<NoteEntry>();
            }
        }
        catch
        {
            _notes = new List<NoteEntry>();
        }
    }

    private void Persist()
    {
        try
        {
            // The whole list is rewritten as indented JSON on every save or delete.
            File.WriteAllText(_path, JsonSerializer.Serialize(_notes, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // persistence is best effort
        }
    }
}
