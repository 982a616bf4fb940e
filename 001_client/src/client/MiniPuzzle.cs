/*
 * Shows a full-screen overlay with a dark shade that runs one of two small puzzles. A type of
 * "code" builds a digit-memory pad, and any other type builds a timing bar. The constructor builds
 * the shared frame (shade, heading and cancel button) and then adds the widgets for the chosen
 * puzzle. _Process then moves the timing marker, or counts down how long the code stays visible,
 * each frame. Solving the puzzle calls the win callback, and the cancel button calls the cancel
 * callback.
 */
using System;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Eine spielbare Mini-Aufgabe. Sie ueberdeckt das Spiel als gedimmter Schleier,
/// der Raum dahinter ist nicht bedienbar.
/// </summary>
public partial class MiniPuzzle : Control
{
    private readonly string _type;
    private readonly int _level;
    private readonly Action _onWin;
    private readonly Action _onCancel;

    public MiniPuzzle(string type, int level, string title,
        Action onWin, Action onCancel)
    {
        _type = type;
        // Clamping the level to 1..5 keeps every difficulty value derived from it within a fixed
        // range.
        _level = Math.Clamp(level, 1, 5);
        _onWin = onWin;
        _onCancel = onCancel;

        var shade = new ColorRect
        {
            Color = new Color("06090f", 0.96f),
        };
        // The full-rect shade is added as a child, so the overlay covers the whole area behind it.
        shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(shade);

        var box = new VBoxContainer();
        box.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        box.AddThemeConstantOverride("separation", 10);
        AddChild(box);

        var heading = new Label
        {
            Text = title,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        heading.AddThemeColorOverride("font_color", new Color("57e0a8"));
        heading.AddThemeFontSizeOverride("font_size", 18);
        box.AddChild(heading);

        if (_type == "code") BuildCode(box);
        else BuildTiming(box);

        var cancel = new Button { Text = "Abbrechen" };
        cancel.Pressed += () => _onCancel();
        box.AddChild(cancel);
    }

    // --- Timing: der Marker pendelt, im Feld des Ziels STOP -------------

    private ColorRect _marker;
    private ColorRect _zone;
    private Label _status;
    private float _pos;
    private float _dir = 1f;
    private float _speed;
    private int _hits;
    private int _need;

    private void BuildTiming(VBoxContainer box)
    {
        _need = _level;
        // Speed is in pixels per second: level 1 gives 290 and level 5 gives 570.
        _speed = 220 + _level * 70;

        _status = Info($"Triff den grünen Bereich  ·  0/{_need}");
        box.AddChild(_status);

        var track = new Control { CustomMinimumSize = new Vector2(420, 34) };
        var bg = new ColorRect { Color = new Color("122a24") };
        bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        track.AddChild(bg);

        // Zone width shrinks with level: level 1 gives 104 px and level 5 gives 40 px, so the
        // floor of 36 is not reached within the clamped range.
        int zoneW = Math.Max(36, 120 - _level * 16);
        // The zone starts centred on the 420 px track.
        _zone = new ColorRect
        {
            Color = new Color("1f6b57"),
            Position = new Vector2((420 - zoneW) / 2f, 2),
            Size = new Vector2(zoneW, 30),
        };
        track.AddChild(_zone);

        _marker = new ColorRect
        {
            Color = new Color("ffd478"),
            Position = new Vector2(0, 0),
            Size = new Vector2(6, 34),
        };
        track.AddChild(_marker);
        box.AddChild(track);

        var stop = new Button { Text = "STOP" };
        stop.Pressed += TimingStop;
        box.AddChild(stop);
    }

    private void TimingStop()
    {
        // The marker is 6 px wide, so adding 3 tests its centre rather than its left edge.
        float m = _marker.Position.X + 3; // Markermitte
        bool hit = m >= _zone.Position.X
                   && m <= _zone.Position.X + _zone.Size.X;
        if (hit)
        {
            _hits++;
            // die Zone springt an eine neue Stelle, damit nicht alles
            // an derselben sitzt
            _zone.Position = new Vector2(
                (float)GD.RandRange(0, 420 - _zone.Size.X), 2);
            if (_hits >= _need)
            {
                _onWin();
                return;
            }
            _status.Text = $"Treffer! {_hits}/{_need}";
        }
        else
        {
            _status.Text = $"Daneben. Zurück auf 0/{_need}.";
            // A miss resets progress, so the required hits must come in a row.
            _hits = 0;
        }
    }

    // --- Code: Zahlenfolge merken, kurz danach eingeben -----------------

    private string _code = "";
    private string _entry = "";
    private Label _codeLabel;
    private double _revealLeft;

    private void BuildCode(VBoxContainer box)
    {
        // The code has level + 2 digits, so level 1 gives 3 digits and level 5 gives 7 digits.
        int digits = _level + 2;
        var rng = new Random();
        for (int i = 0; i < digits; i++) _code += rng.Next(0, 10);
        // Reveal time in seconds: level 1 gives 1.8 and level 5 gives 3.0.
        _revealLeft = 1.5 + _level * 0.3;

        _status = Info("Merke dir den Code …");
        box.AddChild(_status);
        _codeLabel = new Label
        {
            Text = _code,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _codeLabel.AddThemeColorOverride("font_color", new Color("ffd478"));
        _codeLabel.AddThemeFontSizeOverride("font_size", 30);
        box.AddChild(_codeLabel);

        var pad = new GridContainer { Columns = 5 };
        for (int i = 0; i < 10; i++)
        {
            string digit = i.ToString();
            var b = new Button
            {
                Text = digit,
                CustomMinimumSize = new Vector2(48, 40),
            };
            // Each loop pass captures its own local digit, so every button reports its own number.
            b.Pressed += () => CodeInput(digit);
            pad.AddChild(b);
        }
        box.AddChild(pad);
    }

    private void CodeInput(string digit)
    {
        // Input is ignored while the code is still on screen.
        if (_revealLeft > 0) return; // Code ist noch offen
        _entry += digit;
        _status.Text = new string('•', _entry.Length);
        // The entry is compared only once it reaches the code length, and a wrong entry clears it
        // for a fresh try.
        if (_entry.Length < _code.Length) return;
        if (_entry == _code) _onWin();
        else
        {
            _entry = "";
            _status.Text = "Falsch. Neuer Versuch.";
        }
    }

    public override void _Process(double delta)
    {
        if (_type == "timing" && _marker != null)
        {
            // The marker moves at constant speed and bounces between 0 and 414, which is the track
            // width minus the marker width.
            _pos += _dir * _speed * (float)delta;
            if (_pos <= 0) { _pos = 0; _dir = 1; }
            if (_pos >= 420 - 6) { _pos = 420 - 6; _dir = -1; }
            _marker.Position = new Vector2(_pos, 0);
        }
        else if (_type == "code" && _revealLeft > 0)
        {
            _revealLeft -= delta;
            if (_revealLeft <= 0)
            {
                // The placeholder always shows three blanks, whatever the code length.
                _codeLabel.Text = "＿ ＿ ＿";
                _status.Text = "Jetzt eingeben:";
            }
        }
    }

    private static Label Info(string text)
    {
        var label = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        label.AddThemeColorOverride("font_color", new Color("bfe8dc"));
        return label;
    }
}
