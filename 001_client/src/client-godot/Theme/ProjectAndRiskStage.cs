/*
 * Two display-only boards draw a project's construction stages and a risk check's six stages
 * directly with _Draw. Show stores the given face record and queues a redraw, and _Draw reads only
 * that stored record. Before the first Show, each board draws the face built from a null input by
 * CommerceFx.Project or ConflictFx.Risk. Both boards ignore the mouse and size their cells from
 * the current control width.
 */
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>Project stage board: started, under construction, completion.</summary>
public partial class ProjectStageBoard : Control
{
    private ProjectFace _face = CommerceFx.Project(null);

    public ProjectStageBoard()
    {
        CustomMinimumSize = new Vector2(360, 78);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Show(ProjectFace face)
    {
        _face = face;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var labels = new[] { "GESTARTET", "IM BAU", "ABSCHLUSS" };
        // Maps the stage to the index of the last reached cell. Any other stage gives -1, which
        // lights no cell.
        int progress = _face.Stage switch
        {
            ProjectStage.Started => 0,
            ProjectStage.Building => 1,
            ProjectStage.Complete => 2,
            _ => -1
        };
        float gap = 8f;
        // Three cells share the width with two 8-pixel gaps. At 360 pixels each cell is (360 - 16)
        // / 3 ≈ 114.7 pixels wide.
        float width = (Size.X - gap * 2f) / 3f;
        for (int i = 0; i < 3; i++)
        {
            var rect = new Rect2(i * (width + gap), 4, width, Size.Y - 8);
            // A cell lights when its index is at most the reached index. Building gives 1, so the
            // first two cells light and the completion cell stays dim.
            bool complete = progress >= i && _face.Stage != ProjectStage.Absent;
            DrawRect(rect, new Color(complete ? "0c121c" : "101820"), true);
            DrawRect(rect, new Color(complete ? "3ddc7a" : "2a3a55"), false, 1.5f);
            DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(8, 18), labels[i],
                HorizontalAlignment.Left, -1, 11, new Color(complete ? "e8eef4" : "8aa0b3"));
            // The pooled and goal credits appear only in the middle cell, and only once building
            // has begun or finished.
            if (i == 1 && _face.Stage is ProjectStage.Building or ProjectStage.Complete)
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(8, 36),
                    $"{_face.Pooled}/{_face.Goal} CR", HorizontalAlignment.Left, -1, 12,
                    new Color("e6a23c"));
            // The decoration plaque depends only on Decorate and not on the stage, so it can
            // appear before the project is complete.
            if (i == 2 && _face.Decorate)
            {
                var select = new Rect2(rect.Position + new Vector2(8, 28), new Vector2(rect.Size.X - 16, 28));
                DrawRect(select, new Color("2a2118"), true);
                DrawRect(select, new Color("c9a26a"), false, 1.5f);
                DrawString(ThemeDB.FallbackFont, select.Position + new Vector2(6, 18), "LABOR FERTIG",
                    HorizontalAlignment.Left, -1, 12, new Color("f0d8a8"));
            }
            else if (i == 2)
            {
                DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(8, 40),
                    "keine Dekoration", HorizontalAlignment.Left, -1, 11, new Color("8aa0b3"));
            }
        }
    }
}

/// <summary>Risk stage: Origin, Inspection, Finding, Quarantine, Secure, Delivery.</summary>
public partial class RiskStageBoard : Control
{
    private RiskFace _face = ConflictFx.Risk(null);

    public RiskStageBoard()
    {
        CustomMinimumSize = new Vector2(360, 92);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Show(RiskFace face)
    {
        _face = face;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var cells = new[]
        {
            ("HERKUNFT", _face.Origin),
            ("PRÜFUNG", _face.Inspect),
            ("BEFUND", _face.Finding),
            ("QUARANTÄNE", _face.Quarantine),
            ("SICHERUNG", _face.Secure),
            ("ZUSTELLUNG", _face.Delivery)
        };
        float gap = 6f;
        // Six cells share the width with five 6-pixel gaps. At 360 pixels each cell is (360 - 30)
        // / 6 = 55 pixels wide.
        float width = (Size.X - gap * (cells.Length - 1)) / cells.Length;
        for (int i = 0; i < cells.Length; i++)
        {
            // Math.Max keeps each rectangle at least 8 pixels wide, while the x position still
            // uses the raw width.
            var rect = new Rect2(i * (width + gap), 4, System.Math.Max(8, width), Size.Y - 8);
            bool finding = i == 2;
            // Only the finding cell ever changes colour, and only when the face does not look
            // clean. The other five cells always use the same colour.
            var color = finding && !_face.LooksClean ? new Color("e4455f") : new Color("3ddc7a");
            DrawRect(rect, new Color("101820"), true);
            DrawRect(rect, color, false, 1.5f);
            // The width - 8 argument clips each label to the cell's inner width, so long stage
            // names or values do not spill into the next cell.
            DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(4, 16), cells[i].Item1,
                HorizontalAlignment.Left, width - 8, 10, new Color(color.ToHtml()));
            DrawString(ThemeDB.FallbackFont, rect.Position + new Vector2(4, 34), cells[i].Item2,
                HorizontalAlignment.Left, width - 8, 10,
                new Color(finding && !_face.LooksClean ? "e4455f" : "8aa0b3"));
        }
    }
}
