using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>Lädt die freigegebenen SVG-Grafiken zur Laufzeit als Rastertexturen und hält sie im Cache.</summary>
public static class ArtStore
{
    /// <summary>
    /// Ordinal keys. A null value records a failed load.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// The last colour-blind flag applied. It starts false, matching Get's default when Settings is
    /// null.
    /// </summary>
    private static bool _blind;

    public static AccessibilitySettings Settings { get; private set; }

    /// <summary>Interface-Skalierung 0,75–1,75; hält das Management-Chrome bedienbar.</summary>
    public static float UiScale() => Math.Clamp(Settings?.UiScalePercent ?? 100, 75, 175) / 100f;

    /// <summary>Rasterfaktor für SVG: doppelte Auflösung hält Anzeigen auch bei hoher Skalierung scharf.</summary>
    public const float RasterScale = 2f;

    /// <summary>Farbfehlsichtigkeit entscheidet über die Wahl der Grafikvariante; ein Wechsel leert den Cache.</summary>
    public static void Bind(AccessibilitySettings settings)
    {
        Settings = settings;
        // Only a change of the colour-blind flag clears the cache. Other setting changes keep the
        // loaded textures.
        if (_blind == settings.ColorBlindSafe) return;
        _blind = settings.ColorBlindSafe;
        Cache.Clear();
    }

    public static Texture2D Get(string file)
    {
        var wanted = ArtCatalog.Variant(file, Settings?.ColorBlindSafe ?? false);
        if (Cache.TryGetValue(wanted, out var texture)) return texture;
        var loaded = TryLoad(wanted);
        // Falls back to the base file only when the variant failed and is a different name.
        if (loaded is null && !string.Equals(wanted, file, StringComparison.Ordinal))
            loaded = TryLoad(file);
        if (loaded is null) GD.PushWarning("[BHC] Grafik fehlt, Ersatzzeichnung aktiv: res://art/" + file);
        // The result is stored under the variant key even when null or loaded from the base file.
        // Later calls then skip the disk until Bind flips the flag.
        Cache[wanted] = loaded;
        return loaded;
    }

    /// <summary>Zeichnet die Grafik in rect; trägt sie Zustand, bekommt sie bei hohem Kontrast einen Rahmen.</summary>
    public static bool Draw(CanvasItem item, string file, Rect2 rect, Color? modulate = null, bool carriesState = false, bool pixelArt = false)
    {
        var texture = Get(file);
        if (texture is null) return false;
        // The nearest filter is set on the item itself and stays set for its later draws.
        if (pixelArt) item.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
        item.DrawTextureRect(texture, rect, false, modulate ?? Colors.White);
        if (carriesState && (Settings?.HighContrast ?? false))
            item.DrawRect(rect, new Color(VisualStyle.LinkOf(Settings)), false, 2f);
        return true;
    }

    public static (int Loaded, int Missing) Stats() =>
        (Cache.Values.Count(t => t is not null), Cache.Values.Count(t => t is null));

    private static Texture2D TryLoad(string file)
    {
        var path = "res://art/" + file;
        try
        {
            // A missing file, empty text or an SVG parse error returns null quietly here. Get then
            // logs the missing graphic once.
            if (!FileAccess.FileExists(path)) return null;
            using var handle = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            var source = handle?.GetAsText() ?? "";
            if (source.Length == 0) return null;
            var image = new Image();
            // With RasterScale 2, a 64-pixel SVG becomes a 128-pixel texture, which
            // DrawTextureRect scales into the rect.
            if (image.LoadSvgFromString(source, RasterScale) != Error.Ok) return null;
            return ImageTexture.CreateFromImage(image);
        }
        catch (Exception error)
        {
            GD.PushWarning("[BHC] Grafik " + path + " nicht ladbar: " + error.Message);
            return null;
        }
    }
}
