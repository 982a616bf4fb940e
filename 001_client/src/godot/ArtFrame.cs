using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>A drawn card/pane whose frame is an art asset.
/// Falls back to a flat rectangle when the asset is absent.</summary>
public partial class ArtFrame : Control
{
    readonly string _file; readonly float _w, _h; readonly bool _state;
    public ArtFrame(string file, float w, float h, bool carriesState = false)
    {
        _file = file; _w = w; _h = h; _state = carriesState;
        CustomMinimumSize = new Vector2(w, h);
        MouseFilter = MouseFilterEnum.Ignore;
    }
    public override void _Ready() => QueueRedraw();
    public override void _Draw()
    {
        var rect = new Rect2(0, 0, _w, _h);
        if (!ArtStore.Draw(this, _file, rect, null, _state))
            DrawRect(rect, new Color("121826"));
    }
}
