// Stand-in for Godot 4 (see Godot.cs): Control and the widgets the client uses. Properties are stored; no layout, no drawing.

namespace Godot;

public partial class Control : CanvasItem
{
    public const long NotificationResized = 40;

    public enum LayoutPreset : long
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6,
        CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13,
        HcenterWide = 14, FullRect = 15,
    }

    public enum LayoutPresetMode : long { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }

    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }

    public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }

    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public enum CursorShape : long
    {
        Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7, Forbidden = 8,
        Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13, Vsplit = 14, Hsplit = 15, Help = 16,
    }

    public delegate void GuiInputEventHandler(InputEvent @event);

    private Vector2 _size;
    private Vector2 _minimumSize;
    private readonly Dictionary<string, object> _themeOverrides = new();

    public Control() { }

    public Vector2 CustomMinimumSize
    {
        get => _minimumSize;
        set
        {
            _minimumSize = value;
            Size = _size; // a Control is never smaller than its minimum size
        }
    }

    public Vector2 Size
    {
        get => _size;
        set
        {
            var size = new Vector2(Math.Max(value.X, _minimumSize.X), Math.Max(value.Y, _minimumSize.Y));
            if (size == _size) return;
            _size = size;
            RedrawQueued = true;
            _Notification((int)NotificationResized);
            Emit("resized");
        }
    }

    public Vector2 Position { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public bool ClipContents { get; set; }
    public string TooltipText { get; set; } = "";
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public CursorShape MouseDefaultCursorShape { get; set; } = CursorShape.Arrow;
    public Theme Theme { get; set; } = null!;
    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetBottom { get; set; }

    public event Action? Resized;
    public event GuiInputEventHandler? GuiInput;

    public virtual void _GuiInput(InputEvent @event) { }

    public virtual Variant _GetDragData(Vector2 atPosition) => default;

    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;

    public virtual void _DropData(Vector2 atPosition, Variant data) { }

    /// <summary>
    /// resizeMode is ignored and every preset gets offsets of margin on the left and top and
    /// -margin on the right and bottom. Godot derives the offsets from the preset, the mode and the
    /// control's current size, so only FullRect ends up with the same offsets here as in Godot.
    /// </summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        (AnchorLeft, AnchorTop, AnchorRight, AnchorBottom) = preset switch
        {
            LayoutPreset.TopLeft => (0f, 0f, 0f, 0f),
            LayoutPreset.TopRight => (1f, 0f, 1f, 0f),
            LayoutPreset.BottomLeft => (0f, 1f, 0f, 1f),
            LayoutPreset.BottomRight => (1f, 1f, 1f, 1f),
            LayoutPreset.CenterLeft => (0f, 0.5f, 0f, 0.5f),
            LayoutPreset.CenterTop => (0.5f, 0f, 0.5f, 0f),
            LayoutPreset.CenterRight => (1f, 0.5f, 1f, 0.5f),
            LayoutPreset.CenterBottom => (0.5f, 1f, 0.5f, 1f),
            LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
            LayoutPreset.LeftWide => (0f, 0f, 0f, 1f),
            LayoutPreset.TopWide => (0f, 0f, 1f, 0f),
            LayoutPreset.RightWide => (1f, 0f, 1f, 1f),
            LayoutPreset.BottomWide => (0f, 1f, 1f, 1f),
            LayoutPreset.VcenterWide => (0f, 0.5f, 1f, 0.5f),
            LayoutPreset.HcenterWide => (0.5f, 0f, 0.5f, 1f),
            _ => (0f, 0f, 1f, 1f),
        };
        OffsetLeft = OffsetTop = margin;
        OffsetRight = OffsetBottom = -margin;
    }

    public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;

    public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;

    public void AddThemeFontOverride(StringName name, Font font) => _themeOverrides["font/" + name] = font;

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides["stylebox/" + name] = stylebox;

    /// <summary>
    /// This only records the control in Focused. It does not check FocusMode or whether the control
    /// is inside the tree, and it emits no focus signal. Godot refuses focus to a control whose
    /// focus mode is None and emits focus_entered when focus moves to it.
    /// </summary>
    public void GrabFocus() => Focused = this;

    /// <summary>
    /// The body is empty here. In Godot, AcceptEvent marks the current input event as handled so
    /// that it stops propagating, but this stub dispatches no input.
    /// </summary>
    public void AcceptEvent() { }

    internal static Control? Focused;

    internal override bool RaiseSignal(string name, Variant[] args)
    {
        switch (name)
        {
            case "resized": Resized?.Invoke(); return true;
            case "gui_input": GuiInput?.Invoke((InputEvent)Arg(args, 0).AsGodotObject()); return true;
            default: return base.RaiseSignal(name, args);
        }
    }

    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName Resized = "resized";
        public static readonly StringName GuiInput = "gui_input";
    }
}

public partial class Container : Control { }

public partial class BoxContainer : Container { }

public partial class VBoxContainer : BoxContainer { }

public partial class HBoxContainer : BoxContainer { }

public partial class FlowContainer : Container { }

public partial class HFlowContainer : FlowContainer { }

public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3 }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
}

public partial class SplitContainer : Container { }

public partial class HSplitContainer : SplitContainer { }

public partial class CenterContainer : Container { }

public partial class PanelContainer : Container { }

public partial class Panel : Control { }

public partial class Separator : Control
{
    internal Separator() { }
}

public partial class HSeparator : Separator { }

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1f, 1f, 1f);
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1, FitWidth = 2 }

    public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

    public Texture2D Texture { get; set; } = null!;
    public ExpandModeEnum ExpandMode { get; set; } = ExpandModeEnum.KeepSize;
    public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Scale;
}

public partial class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.Off;
    public bool ClipText { get; set; }
    public int MaxLinesVisible { get; set; } = -1;
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; } = TextServer.OverrunBehavior.NoTrimming;
}

public partial class RichTextLabel : Control
{
    public string Text { get; set; } = "";
    public bool BbcodeEnabled { get; set; }
    public bool FitContent { get; set; }
    public bool SelectionEnabled { get; set; }
}

public partial class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    private bool _pressed;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    /// <summary>In toggle mode, a change emits "toggled" (as Godot's set_pressed does); outside toggle mode it is ignored.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            RedrawQueued = true;
            Emit("toggled", value);
        }
    }

    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;

    /// <summary>Stand-in extra: what a left click does. Nothing when disabled; in toggle mode the state flips
    /// ("toggled"), then "pressed" is emitted. Returns false when the button is disabled.</summary>
    public bool Click()
    {
        if (Disabled) return false;
        if (ToggleMode)
        {
            _pressed = !_pressed;
            Emit("toggled", _pressed);
        }
        Emit("pressed");
        return true;
    }

    internal override bool RaiseSignal(string name, Variant[] args)
    {
        switch (name)
        {
            case "pressed": Pressed?.Invoke(); return true;
            case "toggled": Toggled?.Invoke(Arg(args, 0).AsBool()); return true;
            default: return base.RaiseSignal(name, args);
        }
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool Flat { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public bool ClipText { get; set; }

    public new class SignalName : BaseButton.SignalName
    {
    }
}

public partial class CheckBox : Button
{
    public CheckBox()
    {
        ToggleMode = true;
        Alignment = HorizontalAlignment.Left;
    }
}

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    private readonly List<(string Text, int Id)> _items = new();
    private int _selected = -1;

    public OptionButton() => ToggleMode = true;

    public bool FitToLongestItem { get; set; } = true;

    public int Selected
    {
        get => _selected;
        set => Select(value);
    }

    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) _items.RemoveAt(_items.Count - 1);
            while (_items.Count < value) _items.Add(("", _items.Count));
            if (_selected >= _items.Count) Select(_items.Count - 1);
        }
    }

    public event ItemSelectedEventHandler? ItemSelected;

    /// <summary>As in Godot 4, the first item added becomes the selected one (no signal).</summary>
    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id == -1 ? _items.Count : id));
        if (_selected == -1) Select(_items.Count - 1);
    }

    public void Clear()
    {
        _items.Clear();
        _selected = -1;
        Text = "";
    }

    /// <summary>Selects without emitting "item_selected" (as in Godot).</summary>
    public void Select(int idx)
    {
        if (idx < -1 || idx >= _items.Count) { GD.PushError("Index p_idx = " + idx + " is out of bounds (" + _items.Count + ")."); return; }
        _selected = idx;
        Text = idx == -1 ? "" : _items[idx].Text;
    }

    /// <summary>
    /// An out-of-range index gives an empty text here with no message. Godot also returns an empty
    /// text but reports an error as well.
    /// </summary>
    public string GetItemText(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Text : "";

    public int GetItemId(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Id : -1;

    public int GetSelectedId() => _selected == -1 ? -1 : _items[_selected].Id;

    internal override bool RaiseSignal(string name, Variant[] args)
    {
        if (name != "item_selected") return base.RaiseSignal(name, args);
        ItemSelected?.Invoke(Arg(args, 0).AsInt64());
        return true;
    }

    public new class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }
}

public partial class MenuButton : Button
{
    private readonly PopupMenu _popup = new();

    public MenuButton()
    {
        ToggleMode = true;
        Flat = true;
    }

    /// <summary>
    /// The popup is only a holder. Clicking the MenuButton toggles it and emits pressed but never
    /// shows this popup, whereas Godot opens the popup on press, so here id_pressed arrives only
    /// through EmitSignal.
    /// </summary>
    public PopupMenu GetPopup() => _popup;
}

public partial class Popup : Window { }

public partial class PopupMenu : Popup
{
    public delegate void IdPressedEventHandler(long id);

    private readonly List<(string Text, int Id, bool Disabled)> _items = new();

    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) _items.RemoveAt(_items.Count - 1);
            while (_items.Count < value) _items.Add(("", _items.Count, false));
        }
    }

    public event IdPressedEventHandler? IdPressed;

    public void AddItem(string label, int id = -1, Key accel = Key.None) => _items.Add((label, id == -1 ? _items.Count : id, false));

    public void Clear(bool freeSubmenus = false) => _items.Clear();

    public void Clear() => _items.Clear();

    public void SetItemDisabled(int index, bool disabled)
    {
        if (index < 0 || index >= _items.Count) return;
        _items[index] = _items[index] with { Disabled = disabled };
    }

    public bool IsItemDisabled(int index) => index >= 0 && index < _items.Count && _items[index].Disabled;

    public string GetItemText(int index) => index >= 0 && index < _items.Count ? _items[index].Text : "";

    public int GetItemId(int index) => index >= 0 && index < _items.Count ? _items[index].Id : -1;

    internal override bool RaiseSignal(string name, Variant[] args)
    {
        if (name != "id_pressed") return base.RaiseSignal(name, args);
        IdPressed?.Invoke(Arg(args, 0).AsInt64());
        return true;
    }
}

public partial class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    private string _text = "";
    private int _maxLength;

    /// <summary>Setting the text emits nothing (as in Godot); it is cut to MaxLength.</summary>
    public string Text
    {
        get => _text;
        set => _text = Cut(value ?? "");
    }

    public string PlaceholderText { get; set; } = "";
    public bool Secret { get; set; }
    public bool Editable { get; set; } = true;

    public int MaxLength
    {
        get => _maxLength;
        set
        {
            _maxLength = Math.Max(0, value);
            _text = Cut(_text);
        }
    }

    public event TextChangedEventHandler? TextChanged;
    public event TextSubmittedEventHandler? TextSubmitted;

    /// <summary>Empties the text and emits "text_changed" (as Godot's LineEdit.clear does).</summary>
    public void Clear()
    {
        _text = "";
        Emit("text_changed", _text);
    }

    private string Cut(string text) => _maxLength > 0 && text.Length > _maxLength ? text[.._maxLength] : text;

    internal override bool RaiseSignal(string name, Variant[] args)
    {
        switch (name)
        {
            case "text_changed": TextChanged?.Invoke(Arg(args, 0).AsString()); return true;
            case "text_submitted": TextSubmitted?.Invoke(Arg(args, 0).AsString()); return true;
            default: return base.RaiseSignal(name, args);
        }
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextSubmitted = "text_submitted";
    }
}

public partial class TextEdit : Control
{
    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public bool Editable { get; set; } = true;

    public event Action? TextChanged;

    public void Clear() => Text = "";

    internal override bool RaiseSignal(string name, Variant[] args)
    {
        if (name != "text_changed") return base.RaiseSignal(name, args);
        TextChanged?.Invoke();
        return true;
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
    }
}

public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    private double _min, _max = 100, _step = 1, _value;

    public double MinValue
    {
        get => _min;
        set { _min = value; if (_max < _min) _max = _min; Value = _value; }
    }

    public double MaxValue
    {
        get => _max;
        set { _max = Math.Max(value, _min); Value = _value; }
    }

    public double Step
    {
        get => _step;
        set { _step = value; Value = _value; }
    }

    /// <summary>Snapped to Step, clamped to MinValue..MaxValue; a change emits "value_changed" (as in Godot).</summary>
    public double Value
    {
        get => _value;
        set
        {
            if (_step > 0) value = Math.Round((value - _min) / _step) * _step + _min;
            value = Math.Clamp(value, _min, _max);
            if (value == _value) return;
            _value = value;
            RedrawQueued = true;
            Emit("value_changed", value);
        }
    }

    public event ValueChangedEventHandler? ValueChanged;

    internal override bool RaiseSignal(string name, Variant[] args)
    {
        if (name != "value_changed") return base.RaiseSignal(name, args);
        ValueChanged?.Invoke(Arg(args, 0).AsDouble());
        return true;
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
    }
}

public partial class ProgressBar : Range
{
    /// <summary>
    /// Step keeps Range's default of 1, so Value snaps to whole numbers. Godot's ProgressBar
    /// defaults Step to 0.01.
    /// </summary>
    public bool ShowPercentage { get; set; } = true;
}

public partial class Slider : Range
{
    internal Slider() { }
}

public partial class HSlider : Slider { }

public partial class Tree : Control
{
    private TreeItem? _root;
    private readonly Dictionary<int, string> _titles = new();

    internal TreeItem? SelectedItem;

    public int Columns { get; set; } = 1;
    public bool HideRoot { get; set; }

    public event Action? ItemSelected;

    /// <summary>Without a parent the item becomes the root, or a child of the root when there is one (as in Godot).</summary>
    public TreeItem CreateItem(TreeItem? parent = null, int index = -1)
    {
        if (parent is null && _root is null) return _root = new TreeItem(this, null);
        return (parent ?? _root!).CreateChild(index);
    }

    public TreeItem GetRoot() => _root!;

    public TreeItem GetSelected() => SelectedItem!;

    public void Clear()
    {
        _root = null;
        SelectedItem = null;
    }

    public void SetColumnTitlesVisible(bool visible) { }

    public void SetColumnTitle(int column, string title) => _titles[column] = title;

    public void SetColumnExpand(int column, bool expand) { }

    public void SetColumnExpandRatio(int column, int ratio) { }

    public void SetColumnCustomMinimumWidth(int column, int minWidth) { }

    public void ScrollToItem(TreeItem item, bool centerOnItem = false) { }

    internal override bool RaiseSignal(string name, Variant[] args)
    {
        if (name != "item_selected") return base.RaiseSignal(name, args);
        ItemSelected?.Invoke();
        return true;
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }
}

public partial class TreeItem : GodotObject
{
    private sealed class Cell
    {
        public string Text = "";
        public Variant Meta;
        public bool Selectable = true;
        public bool Selected;
        public Color? Color, BgColor;
        public Texture2D? Icon;
    }

    private readonly Tree _tree;
    private readonly TreeItem? _parent;
    private readonly List<TreeItem> _children = new();
    private readonly Dictionary<int, Cell> _cells = new();

    internal TreeItem(Tree tree, TreeItem? parent)
    {
        _tree = tree;
        _parent = parent;
    }

    private Cell At(int column) => _cells.TryGetValue(column, out var cell) ? cell : _cells[column] = new Cell();

    public TreeItem CreateChild(int index = -1)
    {
        var item = new TreeItem(_tree, this);
        if (index < 0 || index > _children.Count) _children.Add(item); else _children.Insert(index, item);
        return item;
    }

    public TreeItem GetParent() => _parent!;

    public int GetChildCount() => _children.Count;

    /// <summary>
    /// A negative index gives null here. Godot counts a negative index from the end (-1 is the last
    /// child) and reports an error only when the index is still out of range.
    /// </summary>
    public TreeItem GetChild(int index) => index >= 0 && index < _children.Count ? _children[index] : null!;

    public Godot.Collections.Array<TreeItem> GetChildren() => new(_children);

    public void SetText(int column, string text) => At(column).Text = text ?? "";

    /// <summary>
    /// Any column, even one beyond the tree's Columns, reads as an empty text because the lookup
    /// creates the cell. Godot reports an error for a column that is out of range.
    /// </summary>
    public string GetText(int column) => At(column).Text;

    public void SetCustomColor(int column, Color color) => At(column).Color = color;

    public void SetCustomBgColor(int column, Color color, bool justOutline = false) => At(column).BgColor = color;

    public void SetMetadata(int column, Variant meta) => At(column).Meta = meta;

    public Variant GetMetadata(int column) => At(column).Meta;

    public void SetSelectable(int column, bool selectable) => At(column).Selectable = selectable;

    public void SetIcon(int column, Texture2D texture) => At(column).Icon = texture;

    public void SetIconMaxWidth(int column, int width) { }

    public bool IsSelected(int column) => _tree.SelectedItem == this && At(column).Selected;

    /// <summary>Selects the cell; when it was not selected yet, the tree emits "item_selected" (Godot's single select mode).</summary>
    public void Select(int column)
    {
        var cell = At(column);
        if (!cell.Selectable || (cell.Selected && _tree.SelectedItem == this)) return;
        if (_tree.SelectedItem is { } previous)
            foreach (var c in previous._cells.Values) c.Selected = false;
        cell.Selected = true;
        _tree.SelectedItem = this;
        // No class in this stub handles cell_selected, so this Emit reaches no handler. In Godot
        // it reaches whatever is connected to the tree's cell_selected signal.
        _tree.Emit("cell_selected");
        _tree.Emit("item_selected");
    }
}
