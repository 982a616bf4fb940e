/*
 * Shows one guide card in a panel at the screen edge. The card fills a portrait, one or two
 * sketched place marks, a title, a body, a place line, optional review and mode notes, and three
 * buttons. The constructor builds the whole widget tree once and leaves it hidden. Present then
 * fills it from a GuideCard, or hides it again when given null. The buttons only raise Continue,
 * Skip and Repeat, so the owner subscribes to those events and calls Present again to move on.
 */
using System.Collections.Generic;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

// Die Handführung am Bildschirmrand: Karte, Ort und Knöpfe zum Weiter, Überspringen und Wiederholen.
public partial class GuideStrip : PanelContainer
{
    private readonly PlaceMark _mark;
    private readonly PlaceMark _second;
    private readonly Label _title, _body, _place, _review, _mode;
    private readonly Button _next, _skip, _again;

    public GuideStrip()
    {
        // The strip stays hidden until Present receives a card.
        Visible = false;
        // Stop keeps clicks on the strip from falling through to controls underneath.
        MouseFilter = MouseFilterEnum.Stop;
        SizeFlagsVertical = SizeFlags.Fill;
        ClipContents = false;
        AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("0c121c"), BorderColor = new Color("e6a23c"), BorderWidthLeft = 3,
            ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 6, ContentMarginBottom = 6
        });

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        row.AddChild(new PortraitSprite(ArtCatalog.PortraitRole.Client, 48) { SizeFlagsVertical = SizeFlags.ShrinkBegin });
        _mark = new PlaceMark { CustomMinimumSize = new Vector2(64, 44), SizeFlagsVertical = SizeFlags.ShrinkBegin };
        row.AddChild(_mark);
        // The second mark starts hidden and is shown only when the card names a second slug.
        _second = new PlaceMark { CustomMinimumSize = new Vector2(64, 44), Visible = false, SizeFlagsVertical = SizeFlags.ShrinkBegin };
        row.AddChild(_second);
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        text.AddThemeConstantOverride("separation", 2);
        row.AddChild(text);
        _title = OperationsApp.Text("", "e6a23c", 13);
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.AddChild(_title);
        _body = OperationsApp.Text("", "e8eef4", 13, true, false);
        _body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.AddChild(_body);
        _place = OperationsApp.Text("", "8aa0b3", 11, true, false);
        // The place line is capped at two lines because the combined two-place form can run long.
        _place.MaxLinesVisible = 2;
        _place.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.AddChild(_place);
        _review = OperationsApp.Text("", "a3e9c4", 11);
        _review.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.AddChild(_review);
        _mode = OperationsApp.Text("", "3ddc7a", 11);
        _mode.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.AddChild(_mode);

        var actions = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        actions.AddThemeConstantOverride("separation", 4);
        row.AddChild(actions);
        // Each button invokes its event with ?., so a press with no subscriber does nothing.
        _next = OperationsApp.Button("Weiter", () => Continue?.Invoke());
        _skip = OperationsApp.Button("Überspringen", () => Skip?.Invoke());
        _again = OperationsApp.Button("Nochmal", () => Repeat?.Invoke());
        foreach (var b in new[] { _next, _skip, _again })
        {
            b.CustomMinimumSize = new Vector2(120, 24);
        }
        actions.AddChild(_next);
        actions.AddChild(_skip);
        actions.AddChild(_again);
    }

    public event System.Action Continue;
    public event System.Action Skip;
    public event System.Action Repeat;

    /// <summary>
    /// A null card hides the strip and drops its minimum size. Otherwise, reduced goes down to both
    /// place marks and adds a note, while muted only adds a note.
    /// </summary>
    public void Present(GuideCard card, bool reduced, bool muted)
    {
        if (card == null)
        {
            Visible = false;
            CustomMinimumSize = Vector2.Zero; // nichts reservieren
            return;
        }
        Visible = true;
        // Mindesthöhe: der Karteninhalt wächst hinein, Maus und Button bleiben stehen.
        CustomMinimumSize = new Vector2(0, 132);
        _title.Text = card.Title; _body.Text = card.Body;
        // For Title "A", Text "x", SecondTitle "B" and SecondText "y", the result is "A: x  |  B:
        // y". A null or empty SecondTitle gives just "A: x".
        _place.Text = card.Place.SecondTitle is { Length: > 0 }
            ? $"{card.Place.Title}: {card.Place.Text}  |  {card.Place.SecondTitle}: {card.Place.SecondText}"
            : card.Place.Title + ": " + card.Place.Text;
        // The review line is visible only when the card carries non-empty review text.
        _review.Text = card.Review; _review.Visible = card.Review.Length > 0;
        var note = new List<string>();
        if (muted) note.Add("Ton aus — die Lage steht im Text.");
        if (reduced) note.Add("Bewegung reduziert — die Zustände bleiben stehen.");
        // If both flags are set, the two notes are joined by one space. If neither is set, the
        // text is empty and the line is hidden.
        _mode.Text = string.Join(" ", note); _mode.Visible = note.Count > 0;
        // The slug and Reduced values are read only in _Draw, so setting them alone does not
        // repaint. QueueRedraw makes the new values show.
        _mark.Slug = card.Place.Slug; _mark.Reduced = reduced; _mark.QueueRedraw();
        _second.Visible = card.Place.SecondSlug is { Length: > 0 };
        // When the second mark is hidden, its old slug and Reduced values are left in place rather
        // than cleared.
        if (_second.Visible)
        {
            _second.Slug = card.Place.SecondSlug; _second.Reduced = reduced; _second.QueueRedraw();
        }
    }
}

// Skizzierter Ortsplatz, aus Flächen gezeichnet — keine Fotos zum Lizenzieren.
public partial class PlaceMark : Control
{
    /// <summary>
    /// Any slug other than "datalink" draws the same fallback scene. The default therefore only
    /// matters in that it is not "datalink".
    /// </summary>
    public string Slug { get; set; } = "nightschool";
    public bool Reduced { get; set; }

    public override void _Draw()
    {
        // The frame follows the control's actual size, but the shapes use fixed coordinates sized
        // for the 64 by 44 minimum that GuideStrip sets.
        var rect = new Rect2(Vector2.Zero, Size);
        DrawRect(rect, new Color("07090f"));
        DrawRect(rect, new Color("2a3a55"), filled: false, width: 1f);
        if (Slug == "datalink")
        {
            // die Datenwand: ein Turm mit zwei Lämpchen
            DrawRect(new Rect2(18, 8, 22, 32), new Color("2a3a55"));
            DrawRect(new Rect2(24, 14, 5, 5), new Color("e6a23c"));
            DrawRect(new Rect2(32, 22, 5, 5), new Color("3ddc7a"));
        }
        else
        {
            // sonst: ein niedriger Kasten und ein höherer mit Antenne
            DrawRect(new Rect2(6, 26, 22, 16), new Color("2a3a55"));
            DrawRect(new Rect2(32, 18, 16, 24), new Color("2a3a55"));
            DrawLine(new Vector2(40, 18), new Vector2(40, 6), new Color("3ddc7a"), 1.5f);
            DrawRect(new Rect2(12, 30, 5, 4), new Color("3ddc7a"));
            DrawRect(new Rect2(36, 24, 4, 4), new Color("e6a23c"));
        }
        // This small mark is drawn only when motion is not reduced.
        if (!Reduced)
        {
            DrawRect(new Rect2(4, 4, 6, 2), new Color("3ddc7a", 0.7f));
        }
    }
}
