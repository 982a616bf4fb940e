using Godot;

namespace BlackHatCity.Client
{
    /// <summary>A tool from the palette: dragged onto a <see cref="FileDropRow"/>, it drops its verb.</summary>
    public partial class ToolChip : Label
    {
        public string Verb { get; set; } = "";

        public bool NeedsFile { get; set; } = true;

        public ToolChip()
        {
            MouseFilter = MouseFilterEnum.Stop;
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            return new Godot.Collections.Dictionary { { "verb", Verb }, { "needsFile", NeedsFile } };
        }
    }
}
