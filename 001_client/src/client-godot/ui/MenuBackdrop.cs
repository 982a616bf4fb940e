using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Die Stadt-Illustration hinter dem Login: dezent, unten verankert,
/// damit das Eingabefeld darüber lesbar bleibt. Das SVG liegt unter
/// szenen/stadt-nacht.svg (Seitenverhältnis 1280x400).
/// </summary>
public partial class MenuCityBackdrop : Control
{
    public MenuCityBackdrop()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public override void _Ready()
    {
        // Fenster und Skalierung ändern nur die Rechteckberechnung unten,
        // das SVG wird nicht neu rasterisiert.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        var city = ArtStore.Get("szenen/stadt-nacht.svg");
        if (city is null) return;
        var h = Size.X * 400f / 1280f;
        var rect = new Rect2(0, Size.Y - h, Size.X, h);
        DrawTextureRect(city, rect, false, new Color(1f, 1f, 1f, 0.7f));
    }
}
