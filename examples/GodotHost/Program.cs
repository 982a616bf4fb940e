// GodotHost: does the Godot engine's part for the client's main scene script, and no more. It builds a SceneTree, adds
// BlackHatCity.Client.Main to its root (so _Ready runs), runs frames (_Process, then _Draw where a redraw is queued,
// through the Godot stand-in's SceneTree.ProcessFrame) and routes input read from standard input, one command a line:
//   show                    print the visible UI as indented text
//   click TEXT              press the first visible button whose text contains TEXT (case-insensitive)
//   fill PLACEHOLDER=TEXT   set the text of the visible LineEdit/TextEdit with that placeholder, emit text_changed
//   enter PLACEHOLDER       emit text_submitted on that LineEdit
//   pick TEXT               select the item containing TEXT in the first visible OptionButton that has one
//   wait SECONDS            run frames for that much game time
// After every command one frame runs. At the end of input (or when the game quits) it exits; with no input at all it
// shows the menu.
using BlackHatCity.Client;
using Godot;

const double FrameSeconds = 1.0 / 60, WaitFrameSeconds = 0.25;

var tree = new SceneTree();
tree.Root.AddChild(new Main());
Frame(FrameSeconds);
var any = false;
while (!tree.QuitRequested && Console.ReadLine() is { } line)
{
    any = true;
    var (verb, arg) = line.Trim().Split(' ', 2) is [var v, .. var rest] ? (v.ToLowerInvariant(), rest.FirstOrDefault() ?? "") : ("", "");
    switch (verb)
    {
        case "": break;
        case "show": Console.Write(string.Concat(Show(tree.Root).Select(l => l + "\n"))); break;
        case "click": Click(arg); break;
        case "fill": Fill(arg); break;
        case "enter": Enter(arg); break;
        case "pick": Pick(arg); break;
        case "wait":
            for (var t = double.TryParse(arg, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0; t > 0; t -= WaitFrameSeconds)
                Frame(WaitFrameSeconds);
            break;
        default: Console.WriteLine($"? unknown command: {line}"); break;
    }
    Frame(FrameSeconds);
}
if (!any) Console.Write(string.Concat(Show(tree.Root).Select(l => l + "\n")));
return tree.ExitCode;

void Frame(double delta)
{
    tree.WaitForRequests(10);
    tree.ProcessFrame(delta);
}

void Click(string text)
{
    var button = Visible<Button>().FirstOrDefault(b => Has(b.Text, text));
    if (button is null) Console.WriteLine($"? no visible button contains \"{text}\"");
    else if (!button.Click()) Console.WriteLine($"? button \"{button.Text}\" is disabled");
}

void Fill(string arg)
{
    var (placeholder, text) = arg.Split('=', 2) is [var p, var t] ? (p, t) : (arg, "");
    if (Visible<LineEdit>().FirstOrDefault(e => Has(e.PlaceholderText, placeholder)) is { } line) { line.Text = text; line.EmitSignal("text_changed", line.Text); }
    else if (Visible<TextEdit>().FirstOrDefault(e => Has(e.PlaceholderText, placeholder)) is { } edit) { edit.Text = text; edit.EmitSignal("text_changed"); }
    else Console.WriteLine($"? no visible field with placeholder \"{placeholder}\"");
}

void Enter(string placeholder)
{
    if (Visible<LineEdit>().FirstOrDefault(e => Has(e.PlaceholderText, placeholder)) is { } line) line.EmitSignal("text_submitted", line.Text);
    else Console.WriteLine($"? no visible line edit with placeholder \"{placeholder}\"");
}

void Pick(string text)
{
    foreach (var option in Visible<OptionButton>())
        for (var i = 0; i < option.ItemCount; i++)
            if (Has(option.GetItemText(i), text)) { option.Select(i); option.EmitSignal("item_selected", i); return; }
    Console.WriteLine($"? no visible option contains \"{text}\"");
}

static bool Has(string text, string part) => part.Length > 0 && text.Contains(part.Trim(), StringComparison.OrdinalIgnoreCase);

IEnumerable<T> Visible<T>() => Walk(tree.Root).OfType<T>();

// The nodes the player can see, in tree order: a hidden CanvasItem hides its subtree.
static IEnumerable<Node> Walk(Node node)
{
    if (node is CanvasItem { Visible: false }) yield break;
    yield return node;
    foreach (var child in node.GetChildren())
        foreach (var shown in Walk(child)) yield return shown;
}

// One line per label, button, field, option button and tree item; a container with two or more visible children nests,
// and a row (HBox, HFlow, Grid) of single lines is printed on one line (a grid: one line per row of cells).
static List<string> Show(Node node)
{
    var lines = new List<string>();
    if (node is CanvasItem { Visible: false }) return lines;
    var own = node switch
    {
        OptionButton o => $"<{o.Text} ▾> " + string.Join(" | ", Enumerable.Range(0, o.ItemCount).Select(o.GetItemText)) + (o.Disabled ? " [disabled]" : ""),
        CheckBox c => $"[{(c.ButtonPressed ? "x" : " ")}] {c.Text}" + (c.Disabled ? " [disabled]" : ""),
        Button b => b.Text.Length == 0 ? "" : $"[{b.Text}]" + (b.Disabled ? " [disabled]" : ""),
        Label l => l.Text,
        RichTextLabel r => r.Text,
        LineEdit e => $"{{{e.PlaceholderText}}} " + (e.Secret ? new string('*', e.Text.Length) : e.Text),
        TextEdit e => $"{{{e.PlaceholderText}}} {e.Text}",
        _ => null,
    };
    if (own is not null) lines.AddRange(own.Split('\n').Select((l, i) => i == 0 ? l : "  " + l));
    if (node is Tree view && view.GetRoot() is { } root) Items(root, view.HideRoot ? -1 : 0, view.Columns, lines);
    var parts = node.GetChildren().Select(Show).Where(p => p.Count > 0).ToList();
    var width = node switch { GridContainer g => g.Columns, HBoxContainer or HFlowContainer => parts.Count, _ => 0 };
    if (width > 0 && parts.All(p => p.Count == 1))
        lines.AddRange(parts.Select(p => p[0].Trim()).Chunk(width).Select(row => string.Join("  ", row).Trim()));
    else
        lines.AddRange(parts.SelectMany(p => p).Select(l => (node is Container && parts.Count > 1 ? "  " : "") + l));
    return parts.Count == 0 ? lines : lines.Where(l => l.Trim().Length > 0).ToList(); // an empty cell keeps its column
}

static void Items(TreeItem item, int depth, int columns, List<string> lines)
{
    if (depth >= 0)
        lines.Add(new string(' ', depth * 2) + "• " + string.Join(" | ", Enumerable.Range(0, columns).Select(item.GetText).Where(t => t.Length > 0)));
    foreach (var child in item.GetChildren()) Items(child, depth + 1, columns, lines);
}
