/*
 * A Godot panel row that accepts dragged dictionaries carrying a "verb" key and reports each drop
 * as that verb plus this row's file name.
 */
using System;
using Godot;

namespace BlackHatCity.Client
{
    public partial class FileDropRow : PanelContainer
    {
        public string FileName = "";

        public Action<string, string> OnToolDropped;

        public override bool _CanDropData(Vector2 atPosition, Variant data)
        {
            return data.VariantType == Variant.Type.Dictionary &&
                   data.AsGodotDictionary().ContainsKey("verb");
        }

        public override void _DropData(Vector2 atPosition, Variant data)
        {
            // The "verb" lookup relies on _CanDropData having accepted the payload; with no
            // handler set, the drop does nothing.
            OnToolDropped?.Invoke(data.AsGodotDictionary()["verb"].AsString(), FileName);
        }
    }
}
