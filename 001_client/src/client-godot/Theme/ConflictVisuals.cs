/*
 * Builds stand-alone Godot panels for conflict banners, participation cards, NPC host faces,
 * conflict results and one-line conflict marks from the core records they are given. Each public
 * builder wraps a vertical stack of labels in a PanelContainer that stretches horizontally and is
 * framed by a fresh stylebox from Box. Where a record carries a state flag, the flag picks the
 * border colour and usually some of the text. Every call returns a new, unparented control that
 * the caller must add to the tree. The class keeps no state between calls.
 */
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>
/// Shared boards for conflict, host and fallback actions. They show evidence and
/// timing; they do not imply that a lighter result is cause-free or safe.
/// </summary>
public static class ConflictBoards
{
    /// <summary>
    /// The banner's own colour is used twice, for the frame border and for the 16-point title line,
    /// so one value keeps both in step.
    /// </summary>
    public static Control Banner(ArenaBanner banner)
    {
        var panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", Box("0c121c", banner.Color));
        var box = new VBoxContainer();
        box.AddChild(Line(banner.Label, banner.Color, 16));
        box.AddChild(Line(banner.Detail, "8aa0b3", 12));
        panel.AddChild(box);
        return panel;
    }

    /// <summary>
    /// BeforeConfirm decides both the border colour and the heading, so the same card reads as a
    /// pre-confirmation warning or as a live-deployment notice. The closing fixed line says that
    /// disconnecting or closing the window does not end exposure; only the server ends it.
    /// </summary>
    public static Control Participation(ParticipationCard card)
    {
        var panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", Box("101820", card.BeforeConfirm ? "e6a23c" : "e4455f"));
        var box = new VBoxContainer();
        box.AddChild(Line(card.BeforeConfirm ? "VOR DER BESTÄTIGUNG" : "WÄHREND DES EINSATZES", "e8eef4", 13));
        box.AddChild(Line(card.Window, "3ddc7a", 13));
        box.AddChild(Line(card.Exposed, "e8eef4"));
        box.AddChild(Line(card.Budget, "e6a23c"));
        box.AddChild(Line(card.LossCap, "e4455f"));
        box.AddChild(Line(card.Next, "8aa0b3"));
        box.AddChild(Line("Getrennt oder Fenster zu ändert die Exposition nicht. Sie endet nur, wenn der Server sie beendet.", "8aa0b3"));
        panel.AddChild(box);
        return panel;
    }

    /// <summary>
    /// The three chips sit in an HFlowContainer with 6 pixels between them, so they wrap onto a new
    /// row when the panel is narrow instead of widening it.
    /// </summary>
    public static Control Host(NpcHostFace face)
    {
        var panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", Box("101820", "24344c"));
        var box = new VBoxContainer();
        box.AddChild(Line($"{face.Role}  ·  {face.Place}", "e8eef4", 14));
        box.AddChild(Line(face.BaseLoad, "8aa0b3"));
        box.AddChild(Line(face.Reserved, "e6a23c"));
        box.AddChild(Line(face.OwnAccess, "3ddc7a"));
        box.AddChild(Line($"{face.Traces}  ·  {face.Window}", "e8eef4"));
        var flags = new HFlowContainer();
        flags.AddThemeConstantOverride("h_separation", 6);
        flags.AddChild(Chip("TARNUNG", face.Veil));
        flags.AddChild(Chip("SENSOR", face.Sensor));
        flags.AddChild(Chip("ABWEHR", face.Defense));
        box.AddChild(flags);
        box.AddChild(Line(face.Visible, "e8eef4"));
        box.AddChild(Line(face.HiddenNote, "8aa0b3"));
        panel.AddChild(box);
        return panel;
    }

    /// <summary>
    /// ExposureStillLive drives the border, the status text and that text's colour together. A
    /// change to one should be matched in the other two so the panel never contradicts itself.
    /// </summary>
    public static Control Result(ConflictOutcome outcome)
    {
        var panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel",
            Box("0c121c", outcome.ExposureStillLive ? "e4455f" : "e6a23c"));
        var box = new VBoxContainer();
        box.AddChild(Line($"ERGEBNIS  ·  {outcome.Cause}", "e8eef4", 15));
        box.AddChild(Line(outcome.Loss, "e4455f"));
        box.AddChild(Line(outcome.Kept, "a3e9c4"));
        box.AddChild(Line(outcome.ExposureStillLive ? "EXPOSITION LÄUFT" : "Der Server hat diesen Abschnitt beendet.",
            outcome.ExposureStillLive ? "e4455f" : "8aa0b3"));
        box.AddChild(Line("Getrennt oder Fenster zu ändert die Exposition nicht. Sie endet nur, wenn der Server sie beendet.", "8aa0b3"));
        panel.AddChild(box);
        return panel;
    }

    /// <summary>
    /// Joins caption, node address, cause and next step into a single label at the default size and
    /// with wrapping on.
    /// </summary>
    public static Control MarkLine(ConflictMark mark) =>
        Line($"{mark.Caption} @ {mark.NodeIp}  ·  {mark.Cause}  ·  {mark.Next}", "e6a23c");

    /// <summary>
    /// Chips do not wrap, so a label such as "SENSOR AN" stays on one line inside the flow
    /// container. The on flag changes both the suffix and the colour.
    /// </summary>
    private static Control Chip(string name, bool on) =>
        Line(on ? $"{name} AN" : $"{name} AUS", on ? "e6a23c" : "8aa0b3", 12, wrap: false);

    /// <summary>
    /// Forwards to OperationsApp.Text. By default text is 12 point and wraps.
    /// </summary>
    private static Label Line(string text, string color, int size = 12, bool wrap = true) =>
        OperationsApp.Text(text, color, size, wrap);

    /// <summary>
    /// A new StyleBoxFlat is made on each call, so no two panels share or alter one stylebox. The
    /// left border is 3 pixels against 1 on the other sides, which gives an accent stripe. Content
    /// margins are 8 pixels left and right and 6 top and bottom, and every corner has a radius of
    /// 3.
    /// </summary>
    private static StyleBoxFlat Box(string bg, string border)
    {
        var box = new StyleBoxFlat { BgColor = new Color(bg), BorderColor = new Color(border) };
        box.BorderWidthTop = box.BorderWidthBottom = box.BorderWidthRight = 1;
        box.BorderWidthLeft = 3;
        box.ContentMarginLeft = box.ContentMarginRight = 8;
        box.ContentMarginTop = box.ContentMarginBottom = 6;
        box.CornerRadiusTopLeft = box.CornerRadiusTopRight = 3;
        box.CornerRadiusBottomLeft = box.CornerRadiusBottomRight = 3;
        return box;
    }
}
