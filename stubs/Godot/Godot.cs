// Stand-in for the Godot 4 engine API (GodotSharp 4.4.1), namespace Godot.
//
// The client (001_client) is a set of Godot 4 C# scripts. Its real host is the Godot engine, which cannot run here: the
// GodotSharp package alone cannot even create a node without the native engine. This project is a plain stand-in for
// exactly the Godot types and members that the client calls, with Godot's own names, signatures, enum values and
// signal delegate types, so that the client compiles against this stand-in and, unchanged, against the real GodotSharp
// 4.4.1 package.
//
// What it does:
// - Nodes keep their children, parent and name. AddChild under a node that is inside a SceneTree makes the new subtree
//   enter the tree and calls _Ready once per node, children first (as Godot does). QueueFree detaches at once.
// - C# events stand for signals. EmitSignal("pressed" / "toggled" / "text_changed" / "text_submitted" /
//   "item_selected" / "id_pressed" / "value_changed" / "resized" / "gui_input" / "request_completed" ...) raises the
//   matching event; SetBlockSignals blocks them. Setters behave as in Godot: BaseButton.ButtonPressed in toggle mode
//   emits "toggled" when the state changes, Range.Value emits "value_changed", TreeItem.Select emits "item_selected",
//   LineEdit.Clear emits "text_changed", a Control whose Size changes gets _Notification(NotificationResized) and
//   emits "resized"; LineEdit.Text, OptionButton.Select/AddItem and PopupMenu changes emit nothing.
// - Label/Button/LineEdit/TextEdit/RichTextLabel keep their text, OptionButton/PopupMenu/Tree keep their items, every
//   other property is stored. Color parses HTML hex codes ("#rgb", "#rgba", "#rrggbb", "#rrggbbaa", '#' optional;
//   named colors such as "red" are not supported), Vector2/Rect2 do real math, Json parses and stringifies.
// - FileAccess/ProjectSettings.GlobalizePath map "res://" to the client folder (the env var GODOT_RES_DIR, else the
//   `001_client` folder found by walking up from AppContext.BaseDirectory, else the current directory) and "user://"
//   to a user data folder (the env var GODOT_USER_DIR, else $XDG_DATA_HOME or ~/.local/share, + godot/app_userdata/
//   BlackHatCity). LoadResourcePack only reports whether the pack file exists (nothing is mounted).
// - HttpRequest does the real request with System.Net.Http on a worker task (with DownloadFile set, the body goes to
//   that file). As in Godot, RequestCompleted is raised on the main thread: the next SceneTree.ProcessFrame delivers
//   every finished request of a node that is inside the tree (a request is cancelled when its node leaves the tree).
//   SceneTree.WaitForRequests blocks until the pending requests have finished, so a host can make that delivery
//   deterministic. OS.GetEnvironment reads the process environment.
// - OS.ShellOpen prints the URI to stdout; DisplayServer/AudioServer store their settings; GD prints to stdout/stderr.
//
// What it does not do: no rendering (every Draw* call draws nothing, fonts and images are plain holders), no layout
// (containers do not place their children; a Control only grows to its CustomMinimumSize), no input dispatch, no
// focus handling, no scenes or resource loading, no audio, no real window.
//
// Stand-in extras (not Godot API, for the host that plays the engine's part; client code must not use them):
//   SceneTree.ProcessFrame(double delta)   one frame: deliver finished HTTP requests, _Process on every node of the
//                                          tree (tree order), then _Draw on every visible CanvasItem whose redraw is queued
//   SceneTree.WaitForRequests(double timeoutSeconds)   wait until no HttpRequest in the tree is still running
//   SceneTree.QuitRequested / SceneTree.ExitCode       set by SceneTree.Quit(exitCode)
//   CanvasItem.RedrawQueued                set by QueueRedraw (and on entering the tree, showing, resizing); ProcessFrame clears it
//   BaseButton.Click()                     what a left click does: nothing if disabled, else toggle (in toggle mode) and "pressed"
//   OS.ShellOpenLog                        the URIs given to OS.ShellOpen
//
// Files: Godot.cs (object model, node tree, SceneTree, CanvasItem), Controls.cs (Control and the widgets),
// Values.cs (Color, Vector2, Rect2, Mathf, GD, enums), Variant.cs (Variant, Json, Godot.Collections),
// Services.cs (FileAccess, ProjectSettings, OS, DisplayServer, AudioServer, HttpRequest, resources, input events).

namespace Godot;

public partial class GodotObject : IDisposable
{
    private bool _blockSignals;

    public GodotObject() { }

    public virtual void _Notification(int what) { }

    public void SetBlockSignals(bool enable) => _blockSignals = enable;

    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        if (_blockSignals) return Error.CantAcquireResource;
        return RaiseSignal(signal.ToString(), args ?? System.Array.Empty<Variant>()) ? Error.Ok : Error.Unavailable;
    }

    /// <summary>Raises the event that stands for the signal; false when this class has no such signal.</summary>
    internal virtual bool RaiseSignal(string name, Variant[] args) => false;

    /// <summary>Emission from inside the stand-in (a setter or action that emits in Godot); respects SetBlockSignals.</summary>
    internal void Emit(string name, params Variant[] args)
    {
        if (!_blockSignals) RaiseSignal(name, args);
    }

    internal static Variant Arg(Variant[] args, int i) => i < args.Length ? args[i] : default;

    public void Free() => OnFree();

    internal virtual void OnFree() { }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }

    public class SignalName
    {
    }
}

public sealed partial class StringName : IDisposable, IEquatable<StringName>
{
    private readonly string _value;

    public StringName() => _value = "";

    public StringName(string name) => _value = name ?? "";

    public static implicit operator StringName(string from) => new(from);

    public static implicit operator string(StringName from) => from?._value!;

    public static bool operator ==(StringName? left, StringName? right) =>
        left is null ? right is null : right is not null && left._value == right._value;

    public static bool operator !=(StringName? left, StringName? right) => !(left == right);

    public bool Equals(StringName? other) => other is not null && other._value == _value;

    public override bool Equals(object? obj) => obj is StringName other && Equals(other);

    public override int GetHashCode() => _value.GetHashCode();

    public override string ToString() => _value;

    public void Dispose() { }
}

public partial class RefCounted : GodotObject
{
}

public partial class Resource : RefCounted
{
}

public partial class Node : GodotObject
{
    public enum InternalMode : long
    {
        Disabled = 0,
        Front = 1,
        Back = 2,
    }

    private static long _nameCounter;
    private readonly List<Node> _children = new();
    private Node? _parent;
    private StringName _name = new();
    private SceneTree? _tree;
    private bool _readied;

    public Node() { }

    public StringName Name
    {
        get => _name;
        set => _name = value ?? new StringName();
    }

    public virtual void _Ready() { }

    public virtual void _Process(double delta) { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node is null) { GD.PushError("Parameter \"node\" is null."); return; }
        if (node == this) { GD.PushError("Can't add child '" + node.Name + "' to itself."); return; }
        if (node._parent is not null)
        {
            GD.PushError("Can't add child '" + node.Name + "' to '" + Name + "', already has a parent '" + node._parent.Name + "'.");
            return;
        }
        node._name = UniqueName(node);
        node._parent = this;
        _children.Add(node);
        if (_tree is not null)
        {
            node.EnterTree(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node is null || node._parent != this)
        {
            GD.PushError("Cannot remove child '" + node?.Name?.ToString() + "' as it is not a child of this node.");
            return;
        }
        _children.Remove(node);
        node._parent = null;
        if (node._tree is not null) node.ExitTree();
    }

    public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public int GetChildCount(bool includeInternal = false) => _children.Count;

    public Node GetChild(int idx, bool includeInternal = false)
    {
        if (idx < 0) idx += _children.Count;
        if (idx < 0 || idx >= _children.Count)
        {
            GD.PushError("Index p_index = " + idx + " is out of bounds (" + _children.Count + ").");
            return null!;
        }
        return _children[idx];
    }

    public Node GetParent() => _parent!;

    public bool IsInsideTree() => _tree is not null;

    public SceneTree GetTree()
    {
        if (_tree is null) GD.PushError("Parameter \"data.tree\" is null.");
        return _tree!;
    }

    /// <summary>Godot frees the node at the end of the frame; the stand-in detaches it from its parent at once.</summary>
    public void QueueFree()
    {
        _parent?.RemoveChild(this);
        OnFree();
    }

    internal IReadOnlyList<Node> ChildList => _children;

    internal virtual void OnEnterTree() { }

    internal virtual void OnExitTree() { }

    internal void EnterTree(SceneTree tree)
    {
        _tree = tree;
        OnEnterTree();
        foreach (var child in _children.ToArray()) child.EnterTree(tree);
    }

    private void ExitTree()
    {
        foreach (var child in _children.ToArray()) child.ExitTree();
        OnExitTree();
        _tree = null;
    }

    internal void PropagateReady()
    {
        foreach (var child in _children.ToArray())
            if (child._parent == this) child.PropagateReady();
        if (_readied || _tree is null) return;
        _readied = true;
        _Ready();
    }

    private StringName UniqueName(Node node)
    {
        var name = node._name.ToString();
        if (name.Length == 0) name = "@" + node.GetType().Name + "@" + Interlocked.Increment(ref _nameCounter);
        var taken = new HashSet<string>(_children.Select(c => c._name.ToString()));
        if (!taken.Contains(name)) return name;
        var stem = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        for (var i = 2; ; i++)
            if (!taken.Contains(stem + i)) return stem + i;
    }

    public new class SignalName : GodotObject.SignalName
    {
    }
}

public partial class MainLoop : GodotObject
{
}

public partial class SceneTree : MainLoop
{
    private readonly Window _root;

    public SceneTree()
    {
        _root = new Window { Name = "root" };
        _root.EnterTree(this);
        _root.PropagateReady();
    }

    public Window Root => _root;

    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    /// <summary>Stand-in extra: true once Quit was called.</summary>
    public bool QuitRequested { get; private set; }

    /// <summary>Stand-in extra: the exit code given to Quit.</summary>
    public int ExitCode { get; private set; }

    /// <summary>
    /// Stand-in extra: one engine frame. Delivers finished HTTP requests (RequestCompleted), calls _Process(delta) on
    /// every node of the tree in tree order (parents before children), then _Draw on every CanvasItem that is visible
    /// in the tree and whose redraw is queued (clearing RedrawQueued).
    /// </summary>
    public void ProcessFrame(double delta)
    {
        foreach (var request in Walk().OfType<HttpRequest>().ToList())
            if (request.IsInsideTree()) request.DeliverIfDone();
        foreach (var node in Walk().ToList())
            if (node.IsInsideTree()) node._Process(delta);
        foreach (var item in Walk().OfType<CanvasItem>().ToList())
        {
            if (!item.RedrawQueued || !item.IsVisibleInTree()) continue;
            item.RedrawQueued = false;
            item._Draw();
        }
    }

    /// <summary>Stand-in extra: waits until no HttpRequest in the tree is still running; false on timeout.</summary>
    public bool WaitForRequests(double timeoutSeconds)
    {
        var tasks = Walk().OfType<HttpRequest>().Select(r => r.PendingTask).OfType<Task>().ToArray();
        if (tasks.Length == 0) return true;
        try { return Task.WaitAll(tasks, TimeSpan.FromSeconds(Math.Max(0, timeoutSeconds))); }
        catch (AggregateException) { return true; }
    }

    private IEnumerable<Node> Walk()
    {
        var stack = new Stack<Node>();
        stack.Push(_root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            var children = node.ChildList;
            for (var i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
        }
    }
}

public partial class Viewport : Node
{
    internal Viewport() { }
}

public partial class Window : Viewport
{
    public Window() { }
}

public partial class CanvasItem : Node
{
    private bool _visible = true;

    internal CanvasItem() { }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (value) RedrawQueued = true;
        }
    }

    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? node = this; node is CanvasItem item; node = node.GetParent())
            if (!item.Visible) return false;
        return true;
    }

    public enum TextureFilterEnum : long { ParentNode, Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic, LinearWithMipmapsAnisotropic, Max }

    public TextureFilterEnum TextureFilter { get; set; }

    public virtual void _Draw() { }

    public void QueueRedraw() => RedrawQueued = true;

    /// <summary>Stand-in extra: a redraw is queued (QueueRedraw, entering the tree, showing, resizing).</summary>
    public bool RedrawQueued { get; set; }

    internal override void OnEnterTree() => RedrawQueued = true;

    // Draw calls: there is no renderer, so they draw nothing.
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }

    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1f, float dash = 2f, bool aligned = true, bool antialiased = false) { }

    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }

    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }

    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }

    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }

    public new class SignalName : Node.SignalName
    {
    }
}
