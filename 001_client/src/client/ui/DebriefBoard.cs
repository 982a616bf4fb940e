/*
 * Builds a mission debrief in its constructor. From top to bottom it shows the headline, notices
 * about claim and history state, a next-step panel, a row with payout and loot beside the event
 * sequence, and the bottleneck panel. The payout panel collects its loot cards in order. They are
 * either shown at once or revealed one at a time by _Process. The static Seen set remembers loot
 * keys across boards, so the staggered reveal plays only the first time a key is met.
 */
using System;
using System.Collections.Generic;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

public partial class DebriefBoard : VBoxContainer
{
    /// <summary>
    /// Static, so it is shared by every board; nothing here removes entries, so a key animates at
    /// most once while the process runs.
    /// </summary>
    private static readonly HashSet<string> Seen = new(StringComparer.Ordinal);
    /// <summary>
    /// These fields track the reveal: the next card to show, the seconds gathered since the last
    /// card, and whether _Process still has work.
    /// </summary>
    private int _revealIndex;
    private double _revealAcc;
    private bool _revealing;
    private readonly List<Control> _reveal = new();

    public DebriefBoard(AlphaResultDto result, PlayerViewDto me,
        Action<string> open, Action<string> submit, AccessibilitySettings? settings = null)
    {
        // With no settings given, a default instance is used, so ReducedMotion can be read below
        // without a null check.
        settings ??= new AccessibilitySettings();
        AddThemeConstantOverride("separation", 8);
        var outcome = DebriefFx.OutcomeColor(result.Outcome);
        AddChild(OperationsApp.Text(Headline(result), outcome, 16));
        // "already_paid" gets the stronger notice. Any other claimed result gets the milder note
        // that account and storage are updated.
        if (result.AlreadyClaimed && result.Outcome == "already_paid")
            AddChild(OperationsApp.Text("BEREITS AUSGEZAHLT  /  Dieser Anteil liegt bereits auf dem Konto. Erneutes Öffnen zahlt nicht aus.", "8aa0b3", 13));
        else if (result.AlreadyClaimed)
            AddChild(OperationsApp.Text("Konto und Lager sind aktualisiert. Erneutes Öffnen zahlt nicht aus.", "8aa0b3", 12));
        if (result.HistoryIncomplete)
            AddChild(OperationsApp.Text("HISTORIE UNVOLLSTÄNDIG  /  Die Ereignisfolge dieses älteren Stands wurde nicht mitgeführt.", "e6a23c", 12));
        AddChild(Next(result, me, open, submit));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild(row);
        row.AddChild(Facts(result, settings, out var cards));
        row.AddChild(Sequence(result));
        AddChild(Bottleneck(result));
        var key = DebriefFx.LootKey(result);
        // Add returns false for a key already present. It runs even when the reveal is skipped, so
        // a claimed result also marks its key as seen.
        bool firstTime = Seen.Add(key);
        if (result.AlreadyClaimed || settings.ReducedMotion || !firstTime)
        {
            foreach (var card in cards) card.Visible = true;
        }
        else
        {
            foreach (var card in cards) card.Visible = false;
            _reveal.AddRange(cards);
            _revealing = _reveal.Count > 0;
            // The first card appears at once, the timer starts from zero, and _Process takes over
            // from index 1.
            if (_revealing) { _reveal[0].Visible = true; _revealIndex = 1; _revealAcc = 0; }
        }
    }

    /// <summary>
    /// Shows one card per 0.12 s and catches up after long frames. For example, with the timer at
    /// 0, a 0.3 s frame reveals two cards and leaves 0.06 s.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_revealing) return;
        _revealAcc += delta;
        while (_revealIndex < _reveal.Count && _revealAcc >= 0.12)
        {
            _revealAcc -= 0.12;
            _reveal[_revealIndex].Visible = true;
            _revealIndex++;
        }
        if (_revealIndex >= _reveal.Count) _revealing = false;
    }

    public static string LootKey(AlphaResultDto result) => DebriefFx.LootKey(result);

    /// <summary>
    /// Keeps only the text before the first newline. "Auftrag\nDetails" gives "Auftrag"; text
    /// without a newline is returned whole.
    /// </summary>
    private static string Headline(AlphaResultDto result)
    {
        int cut = result.Headline.IndexOf('\n');
        return cut < 0 ? result.Headline : result.Headline[..cut];
    }

    private static Control Facts(AlphaResultDto result, AccessibilitySettings settings,
        out List<Control> cards)
    {
        cards = new List<Control>();
        var panel = OperationsApp.Box("AUSZAHLUNG / BEUTE", out var box);
        panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        box.AddChild(OperationsApp.Text(result.Reward > 0 ? $"Honorar  {result.Reward} CR  ·  Konto" : "Honorar  —",
            result.Reward > 0 ? "a3e9c4" : "8aa0b3"));
        box.AddChild(OperationsApp.Text(result.Reputation > 0 ? $"Ansehen  +{result.Reputation}" : "Ansehen  unverändert",
            result.Reputation > 0 ? "a3e9c4" : "8aa0b3", 12));
        box.AddChild(OperationsApp.Text(result.Loss > 0 ? $"Kosten / Verlust  −{result.Loss} CR" : "Kosten / Verlust  0 CR",
            result.Loss > 0 ? "e4455f" : "8aa0b3", 12));
        box.AddChild(OperationsApp.Text("Beitrag  /  " + result.Contribution,
            result.Contributed ? "a3e9c4" : "8aa0b3", 12));
        var grid = new HFlowContainer();
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        box.AddChild(grid);
        // Paid credits get their own card first, so they lead the reveal order; the Loot loop
        // below skips credit items in that case.
        if (result.Reward > 0)
        {
            var credit = new LootCard("credits", $"+{result.Reward} CR", "Konto", "BEUTE", settings);
            cards.Add(credit);
            grid.AddChild(credit);
        }
        // The "no loot" note appears only when there is neither a loot item nor a reward.
        if (result.Loot.Count == 0 && result.Reward <= 0)
            box.AddChild(OperationsApp.Text("Keine gesicherte Beute.", "8aa0b3", 12));
        foreach (var item in result.Loot)
        {
            // A paid credit line is not also a CR loot card.
            if (item.Kind.Equals("credits", StringComparison.OrdinalIgnoreCase) && result.Reward > 0) continue;
            // Material is labelled MATERIAL whether kept or not. Other items show whether they
            // were kept, and with no destination they fall back to "Lager" if kept or a dash if
            // not.
            var label = item.Kind.Equals("material", StringComparison.OrdinalIgnoreCase) ? "MATERIAL"
                : item.Kept ? "GESICHERT" : "ABGEGEBEN";
            var card = new LootCard(item.Kind, item.Name,
                item.Destination.Length > 0 ? item.Destination : (item.Kept ? "Lager" : "—"),
                label, settings);
            cards.Add(card);
            grid.AddChild(card);
        }
        // Unlock cards are added last, after all loot cards.
        if (result.Unlocks.Count == 0)
            box.AddChild(OperationsApp.Text("Keine neue Freigabe in diesem Einsatz.", "8aa0b3", 12));
        else foreach (var unlock in result.Unlocks)
        {
            var card = new LootCard("lizenz", unlock.Title, "Freigabe", "FREIGABE", settings);
            cards.Add(card);
            grid.AddChild(card);
        }
        return panel;
    }

    private static Control Sequence(AlphaResultDto result)
    {
        var panel = OperationsApp.Box("EREIGNISFOLGE", out var box);
        panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        foreach (var evt in DebriefFx.Ordered(result.Events))
        {
            var kind = DebriefFx.EventLabel(evt.Kind);
            // Events marked incomplete have their fact drawn in the dimmer grey.
            var tint = evt.Incomplete ? "8aa0b3" : "e8eef4";
            box.AddChild(OperationsApp.Text(kind + "  /  FAKT", "3ddc7a", 11));
            box.AddChild(OperationsApp.Text(evt.Fact, tint));
            // A null note counts as empty, so no explanation line is added.
            if ((evt.Note ?? "").Length > 0)
                box.AddChild(OperationsApp.Text("ERLÄUTERUNG  ·  " + evt.Note, "8aa0b3", 12));
        }
        return panel;
    }

    private static Control Bottleneck(AlphaResultDto result)
    {
        var panel = OperationsApp.Box("ENGPASS", out var box);
        // A fact is shown with its optional note beneath it. Without a fact, the note alone
        // becomes the main line, or a placeholder when that is empty too.
        if ((result.BottleneckFact ?? "").Length > 0)
        {
            box.AddChild(OperationsApp.Text("FAKT  /  " + result.BottleneckFact, "e6a23c"));
            if ((result.BottleneckNote ?? "").Length > 0)
                box.AddChild(OperationsApp.Text("ERLÄUTERUNG  ·  " + result.BottleneckNote, "8aa0b3", 12));
        }
        else box.AddChild(OperationsApp.Text(
            (result.BottleneckNote ?? "").Length > 0 ? result.BottleneckNote : "KEINE BELEGTE ENGPASSLAGE", "8aa0b3"));
        return panel;
    }

    private static Control Next(AlphaResultDto result, PlayerViewDto me, Action<string> open, Action<string> submit)
    {
        var panel = OperationsApp.Box("NÄCHSTER SCHRITT", out var box);
        // The server's next step wins; Fallback is used only when the result carries none.
        var step = result.Next ?? Fallback(me);
        box.AddChild(OperationsApp.Text(step.Title));
        box.AddChild(OperationsApp.Text(step.Detail, "8aa0b3", 12));
        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 8);
        box.AddChild(row);
        // Unknown OpenApp values get the Einsatzboard label, but the click still passes the raw
        // OpenApp string to open.
        var button = OperationsApp.Button(step.OpenApp == "Rig" ? "Zum Rig" : step.OpenApp == "Sammlung" ? "Zur Sammlung"
            : step.OpenApp == "Crew" ? "Zur Crew" : step.OpenApp == "Netzkarte" ? "Zur Netzkarte" : "Zum Einsatzboard",
            () => open(step.OpenApp));
        button.TooltipText = step.Detail;
        row.AddChild(button);
        // The length check above ensures Command is non-null when the callback runs.
        if ((step.Command ?? "").Length > 0)
            row.AddChild(OperationsApp.Button("Ausführen", () => submit(step.Command!)));
        // The mailbox button is added in every case, whatever the step.
        var mail = OperationsApp.Button("Zahlung im Postfach", () => open("Mail"));
        mail.TooltipText = "Die Bestätigung des Auftraggebers und die nächsten Angebote liegen im Postfach.";
        row.AddChild(mail);
        return panel;
    }

    private static AlphaNextStepDto Fallback(PlayerViewDto me)
    {
        // An empty line from NextUnlockLine means nothing is pending, so the player is sent to
        // Sammlung instead of Rig.
        var missing = PlaySpace.NextUnlockLine(me);
        return missing.Length > 0
            ? new AlphaNextStepDto(missing, "Vollständige Freigaben bleiben im Fenster Rig.", "Rig")
            : new AlphaNextStepDto("Sammlung öffnen", "Funde und Materialien liegen in der Sammlung.", "Sammlung");
    }
}
