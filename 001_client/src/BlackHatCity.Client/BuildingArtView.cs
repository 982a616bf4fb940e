using System;
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client
{
    // Draws a building as a small street-front picture: a body with windows above the street level,
    // per-layer security actors on the doorstep (camera eye, door panel, guard, keypad) that change
    // colour once the layer is down. Kept dark and cheap (draws only a handful of rects/polygons)
    // and uses the fallback font.
    public partial class BuildingArtView : Control
    {
        public BuildingArtView(BuildingDto building)
        {
            _building = building;
            CustomMinimumSize = new Vector2(0, 158);
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Ready()
        {
            // Controls do not repaint on resize by themselves.
            Resized += QueueRedraw;
        }

        private readonly BuildingDto _building;

        public override void _Draw()
        {
            var w = Size.X;
            var h = Size.Y;
            if (w < 40 || h < 40)
            {
                return;
            }
            var bg = new Color("070c12");
            DrawRect(new Rect2(0, 0, w, h), bg);
            // Sky band above the street and a street band strip at the bottom.
            DrawRect(new Rect2(0, 0, w, h * 0.5f), new Color("0a1622"));
            var ground = h - 18f;
            DrawRect(new Rect2(0, ground, w, h - ground), new Color("05090e"));
            DrawLine(new Vector2(0, ground), new Vector2(w, ground), new Color("14342b"), 2f);
            // A few specks along the street band.
            var sr = new System.Random(_building.Id.GetHashCode());
            for (var s = 0; s < 10; s++)
            {
                var sx = (float)sr.NextDouble() * w;
                DrawRect(new Rect2(sx, ground + 4, 2, 6 + sr.Next(6)), new Color("123d33", 0.5f));
            }

            var style = Style(_building.Id);
            var bodyX = 26f;
            var bodyW = Mathf.Max(80, w - bodyX - 40f);
            var radioW = Mathf.Min(Mathf.Max(120, w * style.WidthFactor), bodyW);
            var bodyH = Mathf.Max(60, (ground - 8) * style.HeightFactor);
            var bodyTop = ground - bodyH;
            DrawBody(bodyX, bodyTop, radioW, bodyH, ground, style);

            // Front door slide on the street level, centered on the body.
            var doorW = 26f;
            var doorH = 34f;
            var doorX = bodyX + radioW / 2f - doorW / 2f;
            var doorY = ground - doorH;
            DrawRect(new Rect2(doorX, doorY, doorW, doorH), new Color(_building.FullyBreached ? "123d2f" : "0c1116"));
            DrawRect(new Rect2(doorX, doorY, doorW, doorH), new Color("1f5a4c"), false, 1f);

            // Security layers stacked at the doorstep.
            var slot = 0;
            foreach (var layer in _building.Layers)
            {
                DrawSecurity(layer, bodyX, bodyTop, radioW, doorX, doorY, doorW, doorH, slot);
                slot++;
            }

            // Security summary in the top-left corner.
            var font = ThemeDB.FallbackFont;
            var cleared = $"{_building.Layers.Count(l => l.Defeated)}/{_building.Layers.Count} SCHICHTEN GESICHERT";
            var open = "ZUGANG OFFEN";
            DrawString(font, new Vector2(8, 18), _building.FullyBreached ? open : cleared, HorizontalAlignment.Left, -1, 10, new Color(_building.FullyBreached ? "9fe0c0" : "ffb27a"));
        }

        private void DrawBody(float x, float y, float w, float h, float ground, ArtStyle style)
        {
            // Body.
            DrawRect(new Rect2(x, y, w, h), new Color(style.Wall));
            DrawRect(new Rect2(x, y, w, h), new Color(style.Edge), false, 1f);
            // Roof slab.
            DrawRect(new Rect2(x, y - 3, w, 3), new Color(style.Edge));
            if (style.Antenna)
            {
                DrawLine(new Vector2(x + w * 0.5f, y - 3), new Vector2(x + w * 0.5f, y - 18), new Color(style.Edge), 2f);
                DrawCircle(new Vector2(x + w * 0.5f, y - 18), 2.5f, new Color("ff6a7a"));
            }
            // Windowgrid.
            var colOn = new Color(style.Window);
            var colDark = new Color(style.WindowDark);
            var rnd = new System.Random(_building.Id.GetHashCode() ^ 0x51ED);
            for (float wy = y + 8; wy < ground - 40; wy += style.WinStepY)
            {
                for (float wx = x + 7; wx < x + w - 8; wx += style.WinStepX)
                {
                    var col = rnd.Next(100) < style.LitChance ? colOn : colDark;
                    DrawRect(new Rect2(wx, wy, style.WinW, style.WinH), col);
                }
            }

        }

        private void DrawSecurity(LayerDto layer, float bx, float by, float bw, float doorX, float doorY, float doorW, float doorH, int slot)
        {
            var cleared = layer.Defeated;
            var wash = new Color(cleared ? "3f8f7f" : "ff5a6a");       // signal wash color
            var lineCol = new Color(cleared ? "12332a" : "241016");    // outline color
            var font = ThemeDB.FallbackFont;
            switch (layer.Class)
            {
                case "Camera":
                {
                    var cx = bx + bw - 16 - (slot * 4);
                    var cy = by + 12;
                    // Eye on a small mount, sweeping wedge while still up.
                    DrawRect(new Rect2(cx - 3, cy - 3, 6, 6), new Color("32424a"));
                    DrawRect(new Rect2(cx, cy - 2, 14, 8), lineCol);
                    DrawRect(new Rect2(cx, cy - 2, 14, 8), wash, false, 1f);
                    DrawCircle(new Vector2(cx + 13, cy + 2), 2f, wash);
                    if (!cleared)
                    {
                        var edge = new Color("ff5a6a", 0.10f);
                        DrawColoredPolygon(new[]
                        {
                            new Vector2(cx + 13, cy + 2), new Vector2(cx + 40, cy + 26), new Vector2(cx + 22, cy + 34),
                        }, edge);
                    }
                    break;
                }
                case "Keypad":
                {
                    // Wall panel to the right of the door.
                    var px = doorX + doorW + 4;
                    var py = doorY + 6;
                    DrawRect(new Rect2(px, py, 12, 18), lineCol);
                    DrawRect(new Rect2(px, py, 12, 18), wash, false, 1f);
                    for (var r = 0; r < 3; r++)
                    {
                        for (var c = 0; c < 2; c++)
                        {
                            DrawRect(new Rect2(px + 2 + c * 5, py + 2 + r * 5, 3, 3), wash);
                        }
                    }
                    break;
                }
                case "Guard":
                {
                    // Simple billboard figure to one side of the door.
                    var gx = doorX - 16;
                    var gy = doorY + 4;
                    DrawCircle(new Vector2(gx + 4, gy), 4, new Color(cleared ? "3f8f7f" : "d8b48a"));
                    DrawRect(new Rect2(gx, gy + 4, 8, 16), new Color(cleared ? "12332a" : "1c2a3a"));
                    DrawRect(new Rect2(gx, gy + 4, 8, 4), wash);
                    if (!cleared)
                    {
                        DrawString(font, new Vector2(gx - 2, gy - 6), "!", HorizontalAlignment.Left, -1, 12, wash);
                    }
                    break;
                }
                case "Biometric":
                {
                    // Wall scanner pad above the door.
                    var pcx = doorX + doorW / 2;
                    var pcy = doorY - 8;
                    DrawRect(new Rect2(pcx - 9, pcy - 4, 18, 8), lineCol);
                    DrawRect(new Rect2(pcx - 9, pcy - 4, 18, 8), wash, false, 1f);
                    DrawCircle(new Vector2(pcx, pcy), 2.5f, wash);
                    break;
                }
                default:
                {
                    // Any other security class: a generic lock box centered on the door.
                    var cx = doorX + doorW / 2;
                    var cy = doorY + doorH / 2;
                    DrawArc(new Vector2(cx, cy - 2), 4, Mathf.Pi, Mathf.Tau, 8, wash, 1.5f);
                    DrawRect(new Rect2(cx - 5, cy - 2, 10, 9), lineCol);
                    DrawRect(new Rect2(cx - 5, cy - 2, 10, 9), wash, false, 1f);
                    break;
                }
            }
        }

        /// <summary>One layer mark on the region art: a badge with the class initial, in the layer's state colour.</summary>
        public static void DrawMark(CanvasItem item, Rect2 rect, string cls, bool defeated, AccessibilitySettings? settings)
        {
            var wash = new Color(defeated ? "3f8f7f" : "ff5a6a");
            item.DrawRect(rect, new Color(defeated ? "12332a" : "241016"));
            item.DrawRect(rect, wash, false, settings?.HighContrast == true ? 2f : 1f);
            item.DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(0, rect.Size.Y * 0.7f), cls.Length > 0 ? cls[..1] : "?",
                HorizontalAlignment.Center, rect.Size.X, (int)(rect.Size.Y * 0.55f), wash);
        }

        // Per-building art style. The placeholder shapes read differently at a glance but stay dark
        // and cheap: width factor stretches the body, height factor stretches how tall it looks,
        // window colors set the light, antenna only on buildings that have one.
        private readonly record struct ArtStyle(
            string Wall, string Edge, string Window, string WindowDark,
            float WidthFactor, float HeightFactor,
            int WinStepX, int WinStepY, int WinW, int WinH, int LitChance,
            bool Antenna);

        private static ArtStyle Style(string id) => id switch
        {
            "helix-tower" => new(Wall: "0e1c2b", Edge: "2b5f8a", Window: "6fd3ff", WindowDark: "12283a", WidthFactor: 0.30f, HeightFactor: 0.98f, WinStepX: 14, WinStepY: 12, WinW: 6, WinH: 8, LitChance: 55, Antenna: true),
            "zollkontor" => new(Wall: "1a1408", Edge: "6a5220", Window: "ffcf6a", WindowDark: "2a2010", WidthFactor: 0.52f, HeightFactor: 0.62f, WinStepX: 18, WinStepY: 16, WinW: 8, WinH: 9, LitChance: 45, Antenna: false),
            "old-exchange" => new(Wall: "241a16", Edge: "5a3c2c", Window: "c98a5a", WindowDark: "2a1c14", WidthFactor: 0.42f, HeightFactor: 0.70f, WinStepX: 16, WinStepY: 14, WinW: 7, WinH: 8, LitChance: 28, Antenna: true),
            "harbor-depot" => new(Wall: "101a20", Edge: "39525c", Window: "7fd0c0", WindowDark: "1a2830", WidthFactor: 0.46f, HeightFactor: 0.44f, WinStepX: 18, WinStepY: 20, WinW: 9, WinH: 8, LitChance: 35, Antenna: false),
            _ => new(Wall: "14202a", Edge: "3a5f52", Window: "7fe0c0", WindowDark: "1c2c26", WidthFactor: 0.44f, HeightFactor: 0.72f, WinStepX: 16, WinStepY: 14, WinW: 7, WinH: 8, LitChance: 45, Antenna: false),
        };
    }
}
