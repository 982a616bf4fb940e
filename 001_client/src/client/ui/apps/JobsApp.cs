/*
 * Builds a scrollable Godot view once in the constructor, then rewrites it on every Refresh call
 * from a game-state snapshot. Refresh finds the local player, updates the header and offer texts,
 * then rebuilds the active-job, bounty and trace sections. Each rebuild frees the old children
 * before adding new labels and cards, so no per-card state carries over between refreshes. The
 * only outgoing action is the abandon button, which passes a text command to the delegate given at
 * construction. Static helpers make the styled labels and panels.
 */
using System;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Jobs app (deck phone): your active jobs (track and scope as solo/team),
/// the public bounty board in co-op mode once enough jobs are done, the
/// incoming trace hunt with as much detail as it reveals, and your reputation.
///
/// Abandoning a job goes to the server as a command.
/// </summary>
public partial class JobsApp : Control
{
    /// <summary>
    /// Receives command strings such as "abandon &lt;id&gt;"; this class never reads a result back.
    /// </summary>
    private readonly Action<string> _submit;
    private readonly Label          _header;
    private readonly VBoxContainer  _active;
    private readonly VBoxContainer  _bounties;
    private readonly VBoxContainer  _trace;
    private readonly Label          _offers;

    /// <summary>
    /// The order of the AddChild calls fixes the vertical order: header, offers line, active jobs,
    /// bounties, then the trace block.
    /// </summary>
    public JobsApp(Action<string> submit)
    {
        _submit = submit;

        var scroll = new ScrollContainer();
        scroll.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // With horizontal scrolling off and the column set to ExpandFill, the column follows the
        // view's width, so the WordSmart labels wrap instead of widening the view.
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        AddChild(scroll);

        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(col);

        _header = new Label { Text = "AUFTRÄGE" };
        _header.AddThemeColorOverride("font_color", new Color("57e0a8"));
        _header.AddThemeFontSizeOverride("font_size", 15);
        col.AddChild(_header);

        _offers = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _offers.AddThemeColorOverride("font_color", new Color("8fd0ff"));
        _offers.AddThemeFontSizeOverride("font_size", 12);
        col.AddChild(_offers);

        col.AddChild(Section("▸ MEINE JOBS"));
        _active = new VBoxContainer();
        _active.AddThemeConstantOverride("separation", 6);
        col.AddChild(_active);

        col.AddChild(Section("▸ ÖFFENTLICHE AUSSCHREIBUNGEN"));
        _bounties = new VBoxContainer();
        _bounties.AddThemeConstantOverride("separation", 6);
        col.AddChild(_bounties);

        // Has no heading of its own; when RenderTrace adds nothing, the whole trace block simply
        // takes no space.
        _trace = new VBoxContainer();
        col.AddChild(_trace);
    }

    /// <summary>
    /// If the local player is missing, it returns before touching any control, so the previous
    /// contents stay on screen.
    /// </summary>
    public void Refresh(GameStateDto state)
    {
        var me = PlayerLocator.Me(state);
        if (me == null) return;

        // For example, TraceDetector 3 gives "Stufe 3/5", while 0 or any negative value gives
        // "keiner".
        _header.Text = $"AUFTRÄGE   ·   Ansehen {me.Reputation}   ·   erledigt {me.JobsDone}   ·   " +
                       $"Trace-Detector {(me.TraceDetector > 0 ? $"Stufe {me.TraceDetector}/5" : "keiner")}";

        int offerCount = me.Offers.Count;
        _offers.Text = offerCount > 0
            ? $"✉ {offerCount} Angebot(e) im Postfach — im Mail-Client annehmen."
            : "Neue Aufträge kommen per Mail.";

        RenderActive(me);
        RenderBounties(state, me);
        RenderTrace(me);
    }

    private void RenderActive(PlayerViewDto me)
    {
        // QueueFree deletes the old nodes at the end of the frame, and the new cards are added
        // right away beside them.
        foreach (Node n in _active.GetChildren()) n.QueueFree();

        if (me.ActiveJobs.Count == 0)
        {
            _active.AddChild(Muted("Kein laufender Auftrag."));
            return;
        }

        foreach (JobDto job in me.ActiveJobs)
        {
            // Only the exact string "Red" gets the red card; any other track, null included, gets
            // the blue colours.
            bool red = job.Track == "Red";
            var card = Card(red ? "2a1414" : "10222e", red ? "ff8a6a" : "6fd3ff");
            var box  = new VBoxContainer();
            card.AddChild(box);

            box.AddChild(Title($"[{job.Track}/{ScopeLabel(job.Scope)}] {job.Title}"));
            // The time part is left out when RemainingTicks is zero or below; 125 ticks becomes "
            // · noch 2:05 min".
            string ticksLeft = job.RemainingTicks > 0 ? $" · noch {FormatTime(job.RemainingTicks)}" : "";
            box.AddChild(Sub($"Ziel {job.TargetName} ({job.TargetIp}) · {job.Reward} CR · " +
                             $"Schwierigkeit {job.Difficulty}/5{ticksLeft}"));
            box.AddChild(Brief(job.Brief));

            var abandon = new Button { Text = "Auftrag abbrechen" };
            // A C# foreach gives each iteration its own variable, so each button sends its own
            // job's id.
            abandon.Pressed += () => _submit($"abandon {job.Id}");
            box.AddChild(abandon);

            _active.AddChild(card);
        }
    }

    private void RenderBounties(GameStateDto state, PlayerViewDto me)
    {
        foreach (Node n in _bounties.GetChildren()) n.QueueFree();

        // The checks run in order: co-op off, then bounties still locked, then the list itself.
        if (!state.CoopEnabled)
        {
            _bounties.AddChild(Muted("Nur im Online-/Koop-Modus: öffentliche Ausschreibungen und Crews."));
            return;
        }

        if (!me.BountiesUnlocked)
        {
            // Only the BountiesUnlocked flag decides whether the list shows; the 15 feeds just
            // this text. JobsDone 9 gives "noch 6", and 20 is clamped to 0.
            int left = Math.Max(0, 15 - me.JobsDone);
            _bounties.AddChild(Muted($"Freigeschaltet ab 15 erledigten Missionen (noch {left}). " +
                                     "Höhere Schwierigkeit, teils nur als Crew — Sieger bekommt alles."));
            return;
        }

        bool hasCrew = !string.IsNullOrEmpty(me.CrewId);
        _bounties.AddChild(Muted($"Wettlauf: wer zuerst abliefert, bekommt alles. " +
                                 $"{(hasCrew ? $"Crew: {me.CrewId}" : "Keine Crew — crew create [Name] für Team-Ausschreibungen.")}"));

        // Bounties come from the shared job list, filtered on the exact status "bounty", and their
        // cards have no buttons.
        var bounties = state.Jobs.Where(j => j.Status == "bounty").ToArray();
        if (bounties.Length == 0)
        {
            _bounties.AddChild(Muted("Zurzeit keine offenen Ausschreibungen."));
            return;
        }

        foreach (JobDto job in bounties)
        {
            var card = Card("241a08", "ffd478");
            var box  = new VBoxContainer();
            card.AddChild(box);
            box.AddChild(Title($"🏁 [{ScopeLabel(job.Scope)}] {job.Title}"));
            box.AddChild(Sub($"Ziel {job.TargetName} ({job.TargetIp}) · {job.Reward} CR · " +
                             $"Schwierigkeit {job.Difficulty}/5"));
            box.AddChild(Brief(job.Brief));
            _bounties.AddChild(card);
        }
    }

    private void RenderTrace(PlayerViewDto me)
    {
        foreach (Node n in _trace.GetChildren()) n.QueueFree();

        // No detector at all: warning + the way out.
        if (me.HasActiveRedOp && me.TraceDetector == 0 && me.Hunt == null)
        {
            _trace.AddChild(new Label
            {
                Text = "⚠ Kein Trace-Detector — bei Red-Ops fliegst du blind. Kauf einen in software.onion.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            });
            return;
        }

        var hunt = me.Hunt;
        // With no hunt and no warning, the trace block stays empty.
        if (hunt == null) return;

        var card = Card("1a0f14", "ff6a7a");
        var box  = new VBoxContainer();
        card.AddChild(box);

        box.AddChild(Title($"⦿ RÜCKVERFOLGUNG — {hunt.Cleared}/{hunt.HopsTotal} Hops verfolgt", "ff8a6a"));

        // Without ShowNode, only the cleared and total hop counts in the title reveal how far the
        // trace has come.
        if (!hunt.ShowNode)
        {
            box.AddChild(Sub("Grobe Ortung: du wirst verfolgt. Details (Knoten, Timer) ab Trace-Detector Stufe 3+.", "ffb27a"));
        }
        else
        {
            // Index 0 is the target and later entries are proxies. Entries before Cleared are
            // done, and the one at Cleared is in progress. With Cleared 2 and four entries, 0 and
            // 1 show as done, 2 shows NodeProgress 0.378 truncated to "37%", and 3 is open. If
            // Cleared is at least the entry count, no row is in progress.
            for (int i = 0; i < hunt.Chain.Count; i++)
            {
                bool done  = i < hunt.Cleared;
                bool active = i == hunt.Cleared;
                string label = i == 0 ? $"ZIEL {hunt.Chain[i]}" : $"Proxy {hunt.Chain[i]}";
                string status = done ? "✓ verfolgt"
                              : active ? $"◉ {(int)(hunt.NodeProgress * 100)}%"
                              : "· offen";
                var row = new Label
                {
                    Text = $"{label}  —  {status}",
                };
                row.AddThemeColorOverride("font_color",
                    new Color(done ? "ff6a7a" : active ? "ffd478" : "7f9a92"));
                row.AddThemeFontSizeOverride("font_size", 11);
                box.AddChild(row);
            }

            // This is checked only inside the ShowNode branch, so the timers never appear without
            // the node list. The "0" format rounds the tick estimates to whole numbers.
            if (hunt.ShowTimers)
            {
                box.AddChild(Sub($"⏱ Knoten ~{hunt.EtaNodeTicks:0} · gesamt ~{hunt.EtaTotalTicks:0} Ticks bis Bust", "ffd478"));
            }
        }

        // This hint is added in both branches, under the coarse message or under the node list.
        box.AddChild(Sub("wipe auf einem Ketten-Knoten und disconnect, bevor der Tracer zuhause ankommt.", "9fc7ba"));
        _trace.AddChild(card);
    }

    // ------------------------------------------------------------------
    // Small builders
    // ------------------------------------------------------------------
    private static string ScopeLabel(string? scope) => scope switch
    {
        "TeamOnly" => "nur Team",
        "Team"     => "Team",
        _          => "Solo",
    };

    /// <summary>
    /// Under 60 ticks it prints seconds, for example 59 gives "59s"; from 60 up it prints minutes
    /// and padded seconds, for example 61 gives "1:01 min".
    /// </summary>
    private static string FormatTime(int ticks)
    {
        if (ticks < 60) return $"{ticks}s";
        int minutes = ticks / 60;
        int sec     = ticks % 60;
        return $"{minutes}:{sec:00} min";
    }

    private static Label Section(string text)
    {
        var l = new Label { Text = text };
        l.AddThemeColorOverride("font_color", new Color("57e0a8"));
        l.AddThemeFontSizeOverride("font_size", 13);
        return l;
    }

    /// <summary>
    /// Colours are hex strings parsed by Godot's Color; each label only overrides the colour and
    /// size on itself.
    /// </summary>
    private static Label Title(string text, string color = "e8f6ef")
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        l.AddThemeColorOverride("font_color", new Color(color));
        l.AddThemeFontSizeOverride("font_size", 13);
        return l;
    }

    private static Label Sub(string text, string color = "9fc7ba")
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        l.AddThemeColorOverride("font_color", new Color(color));
        l.AddThemeFontSizeOverride("font_size", 11);
        return l;
    }

    private static Label Brief(string text)
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        l.AddThemeColorOverride("font_color", new Color("7f9a92"));
        l.AddThemeFontSizeOverride("font_size", 10);
        return l;
    }

    private static Label Muted(string text)
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        l.AddThemeColorOverride("font_color", new Color("5f7d74"));
        l.AddThemeFontSizeOverride("font_size", 11);
        return l;
    }

    /// <summary>
    /// Builds a panel with a flat box, a 1-pixel border, small rounded corners and inner margins;
    /// the override applies to this panel only.
    /// </summary>
    private static PanelContainer Card(string bg, string border)
    {
        var card = new PanelContainer();
        var style = new StyleBoxFlat
        {
            BgColor = new Color(bg),
            BorderColor = new Color(border),
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            ContentMarginLeft = 8, ContentMarginRight = 8,
            ContentMarginTop = 5, ContentMarginBottom = 5,
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3,
            CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
        };
        card.AddThemeStyleboxOverride("panel", style);
        return card;
    }
}
