using System;
using System.Linq;
using System.Text.Json;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>Funde, Karten, Kosmetik, Projekt, Bilanz & Katalog.</summary>
public partial class SammlungApp : Control
{
    private readonly Label _title, _hint, _bilanz;
    private readonly VBoxContainer _cards, _project, _catalog;
    private readonly Action<string> _submit;
    /// <summary>
    /// Holds the text of the last confirmed command feedback; it is passed to OwnershipFx.OfCard
    /// and OfTheme when cards and themes are classified, and is cleared again by a rejected or
    /// ambiguous feedback.
    /// </summary>
    private string _pending;
    /// <summary>
    /// Fingerprint of the state last drawn; Refresh rebuilds only when a newly built key differs.
    /// Every built key contains "/" separators, so setting this to "" guarantees the next Refresh
    /// redraws.
    /// </summary>
    private string _key = "";

    /// <summary>
    /// Builds the fixed layout once: header labels, a row of command buttons and four boxes.
    /// Refresh clears and refills those boxes. Every action is sent as a text command through the
    /// submit callback.
    /// </summary>
    public SammlungApp(Action<string> submit)
    {
        _submit = submit;
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(scroll);
        var root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 12);
        scroll.AddChild(root);
        root.AddChild(OperationsApp.Text("SAMMLUNG / KOSMETIK UND AUSBAU", "3ddc7a"));
        _title = OperationsApp.Text("Kuratierte erste Sammlung.", "e8eef4", 24);
        root.AddChild(_title);
        _hint = OperationsApp.Text("Jeder Eintrag nennt Problem, Nutzen, Nachteil, Herkunft und Duplikate.", "8aa0b3", 13);
        root.AddChild(_hint);
        var actions = new HFlowContainer();
        actions.AddThemeConstantOverride("h_separation", 8);
        root.AddChild(actions);
        actions.AddChild(OperationsApp.Button("Katalog", () => _submit("sammlung")));
        actions.AddChild(OperationsApp.Button("Bilanz", () => _submit("bilanz")));
        actions.AddChild(OperationsApp.Button("Labor starten", () => _submit("projekt start labor-signatur")));
        actions.AddChild(OperationsApp.Button("Anteil holen", () => _submit("projekt claim")));
        actions.AddChild(OperationsApp.Button("Theme aus", () =>
        {
            // The local preview is undone before the command is sent, so the screen drops the
            // preview even before the server answers.
            CosmeticTheme.RevertPreview();
            _submit("theme off");
        }));
        // Box hands back its inner container through the out parameter, and Refresh fills those
        // containers later.
        root.AddChild(OperationsApp.Box("SPEZIALKARTEN", out _cards));
        root.AddChild(OperationsApp.Box("CREW-PROJEKT", out _project));
        VBoxContainer bilanzBox;
        root.AddChild(OperationsApp.Box("BILANZ / BEOBACHTUNG", out bilanzBox));
        _bilanz = OperationsApp.Text("", "a3e9c4", 12);
        bilanzBox.AddChild(_bilanz);
        root.AddChild(OperationsApp.Box("KATALOG", out _catalog));
    }

    /// <summary>
    /// Confirmed stores the text as pending, while Rejected or Ambiguous clear it; any other kind
    /// leaves the pending value alone. The key is reset in every case, so the next Refresh always
    /// redraws.
    /// </summary>
    public void NoteFeedback(CommandFeedbackKind kind, string text)
    {
        if (kind == CommandFeedbackKind.Confirmed) _pending = text;
        if (kind is CommandFeedbackKind.Rejected or CommandFeedbackKind.Ambiguous) _pending = null;
        _key = "";
    }

    /// <summary>
    /// Draws the whole panel from the state, but returns early when nothing that is drawn has
    /// changed. The key combines the serialized desk with values read outside it: money, worn
    /// cosmetic, pending text, session preview and loot.
    /// </summary>
    public void Refresh(GameStateDto state)
    {
        var desk = state.Sammlung;
        var me = PlayerLocator.Me(state);
        var alpha = state.Alpha?.Result;
        // For loot ("Chip", kept) and ("Disk", not kept) this yields "ChipTrue|DiskFalse", because
        // bools interpolate as True/False.
        var alphaKey = alpha == null
            ? ""
            : string.Join("|", alpha.Loot.Select(l => $"{l.Name}{l.Kept}"));
        var key = JsonSerializer.Serialize(desk)
                  + $"/{me?.Money}/{me?.Loadout?.WornCosmetic}/{_pending}/{CosmeticTheme.SessionPreview}/{alphaKey}";
        if (key == _key) return;
        _key = key;
        // The title is reset first so that the loot section below can override it only when there
        // are kept finds.
        _title.Text = desk == null ? "Sammlung kommt mit dem nächsten Stand." : "Kuratierte erste Sammlung.";
        OperationsApp.Clear(_cards);
        OperationsApp.Clear(_project);
        OperationsApp.Clear(_catalog);
        if (desk == null)
        {
            _hint.Text = "Online-Alpha: Sammlungsdaten folgen.";
            return;
        }
        _hint.Text = desk.Bilanz.Note;

        // Neue Funde: das letzte Einsatz-Ergebnis zuerst — sichtbar,
        // bevor die ganze Katalogliste gescrollt wird.
        if (alpha?.Loot is { Count: > 0 } foundLoot)
        {
            // Only kept loot is shown; if nothing was kept, neither cards nor the already-claimed
            // note appear.
            var fresh = foundLoot.Where(l => l.Kept).ToArray();
            if (fresh.Length > 0)
            {
                _title.Text = "Neue Funde aus dem letzten Einsatz.";
                var row = new HFlowContainer();
                row.AddThemeConstantOverride("h_separation", 8);
                row.AddThemeConstantOverride("v_separation", 8);
                _cards.AddChild(row);
                // One settings instance is shared by all loot cards of this pass.
                var access = new AccessibilitySettings();
                foreach (var l in fresh)
                {
                    // Case-insensitive mapping: "material" gives MATERIAL, "credits" gives BEUTE,
                    // and any other kind falls back to GESICHERT.
                    var kind = l.Kind.Equals("material", StringComparison.OrdinalIgnoreCase) ? "MATERIAL"
                        : l.Kind.Equals("credits", StringComparison.OrdinalIgnoreCase) ? "BEUTE"
                        : "GESICHERT";
                    row.AddChild(new LootCard(l.Kind, l.Name, l.Destination, kind, access));
                }
                if (alpha.AlreadyClaimed)
                    _cards.AddChild(OperationsApp.Text("BEREITS AUSGEZAHLT  /  Bereits abgeholte Belohnung. Kein zweiter Anspruch.", "8aa0b3"));
            }
        }

        foreach (var card in desk.Cards)
        {
            // A pending card shows only a notice and skips its action row, so no second command
            // can be sent for it until feedback arrives.
            var kind = OwnershipFx.OfCard(card, _pending);
            _cards.AddChild(OperationsApp.Text($"{OwnershipFx.KindLabel(kind)}  {card.Name}", OwnershipFx.KindColor(kind), 14));
            _cards.AddChild(OperationsApp.Text("Nutzen: " + card.Benefit, "a3e9c4"));
            _cards.AddChild(OperationsApp.Text("Nachteil: " + card.Downside, "8aa0b3"));
            if (kind == PossessionKind.Pending)
            {
                _cards.AddChild(OperationsApp.Text("AUSSTEHEND  /  Besitz ändert sich erst nach Bestätigung.", "e6a23c"));
                continue;
            }
            var row = new HFlowContainer();
            row.AddThemeConstantOverride("h_separation", 8);
            _cards.AddChild(row);
            // Exactly one of build, equip or unequip is offered, chosen by Owned and then
            // Equipped; salvage is added for every owned card, equipped or not.
            if (!card.Owned)
            {
                var build = OperationsApp.Button($"Bauen {card.Price} CR", () => _submit("karte craft " + card.Id));
                // A missing player counts as 0 money. With price 300 and money 250 the button is
                // disabled even when the card is buildable.
                build.Disabled = !card.Buildable || (me?.Money ?? 0) < card.Price;
                build.TooltipText = card.Buildable ? "Nach Bestätigung im Fach, nicht vorher." : card.Reason;
                row.AddChild(build);
            }
            else if (!card.Equipped)
            {
                var equip = OperationsApp.Button("Einsetzen", () => _submit("karte equip " + card.Id));
                row.AddChild(equip);
            }
            else
            {
                // Unequip sends no card id.
                var unEquip = OperationsApp.Button("Herausnehmen", () => _submit("karte unequip"));
                row.AddChild(unEquip);
            }
            if (card.Owned)
            {
                var salvage = OperationsApp.Button("Zerlegen", () => _submit("karte salvage " + card.Id));
                row.AddChild(salvage);
            }
        }
        // The theme row is created only when the desk lists at least one theme.
        if (desk.Themes.Count > 0)
        {
            var themes = new HFlowContainer();
            themes.AddThemeConstantOverride("h_separation", 8);
            _cards.AddChild(themes);
            foreach (var theme in desk.Themes)
            {
                var kind = OwnershipFx.OfTheme(theme, _pending);
                // The status line is shown only for themes that are neither owned nor pending.
                if (!theme.Owned && kind != PossessionKind.Pending)
                    _cards.AddChild(OperationsApp.Text(
                        $"{OwnershipFx.KindLabel(kind)}  {theme.Name}  ·  VORSCHAU legt nichts an",
                        OwnershipFx.KindColor(kind)));
                var preview = theme.Id.Equals(CosmeticTheme.SessionPreview, StringComparison.OrdinalIgnoreCase);
                // Vorschau: nur diese Sitzung anzeigen — kein Serveraufruf.
                // Besitz/Auswahl bleiben unberührt: gewählt wird ein Theme
                // erst mit „Anlegen".
                var previewButton = OperationsApp.Button(
                    !theme.Owned ? "VORSCHAU " + theme.Name + " · nicht freigeschaltet"
                    : preview ? "● VORSCHAU " + theme.Name : "VORSCHAU " + theme.Name,
                    () =>
                    {
                        // Previewing works even for themes that are not unlocked. It redraws with
                        // the state captured by this Refresh call, not with any newer state.
                        CosmeticTheme.SessionPreview = theme.Id;
                        _key = "";
                        Refresh(state);
                    });
                themes.AddChild(previewButton);

                var wear = OperationsApp.Button(
                    theme.Worn ? "● " + theme.Name
                    : kind == PossessionKind.Pending ? "AUSSTEHEND " + theme.Name
                    : "Anlegen " + theme.Name,
                    () =>
                    {
                        // Wearing also sets the session preview before the command is sent.
                        CosmeticTheme.SessionPreview = theme.Id;
                        _submit("theme " + theme.Id);
                    });
                // Disabled when the theme is not owned, is already worn, or is waiting for
                // confirmation.
                wear.Disabled = !theme.Owned || theme.Worn || kind == PossessionKind.Pending;
                themes.AddChild(wear);
            }
            var revert = OperationsApp.Button("Zurück", () =>
            {
                CosmeticTheme.RevertPreview();
                _key = "";
                Refresh(state);
            });
            // Enabled only when CosmeticTheme.IsPreview reports a preview for this player.
            revert.Disabled = !CosmeticTheme.IsPreview(me);
            themes.AddChild(revert);
        }
        // The stage board and hint are built even when desk.Project is null; CommerceFx.Project
        // receives the null as is.
        var project = CommerceFx.Project(desk.Project);
        var stage = new ProjectStageBoard();
        stage.Show(project);
        _project.AddChild(stage);
        _project.AddChild(OperationsApp.Text(project.Hint, "8aa0b3"));
        var crew = desk.Project;
        if (crew != null)
        {
            var projectActions = new HFlowContainer();
            projectActions.AddThemeConstantOverride("h_separation", 8);
            _project.AddChild(projectActions);
            // An incomplete project offers payments; a complete one offers a claim only when
            // CanClaim is set. Otherwise no button is shown.
            if (!crew.Complete)
            {
                projectActions.AddChild(OperationsApp.Button("200 CR einzahlen", () => _submit("projekt pay 200")));
                // The remainder is read from the captured project when clicked. With goal 1000 and
                // pooled 650 it sends 350; at or above the goal it sends at least 1.
                projectActions.AddChild(OperationsApp.Button("Rest zahlen", () => _submit($"projekt pay {Math.Max(1, crew.Goal - crew.Pooled)}")));
            }
            else if (crew.CanClaim)
                projectActions.AddChild(OperationsApp.Button("Anteil holen", () => _submit("projekt claim")));
        }
        else
            _project.AddChild(OperationsApp.Text(
                "Kein Labor. Owner oder Admin startet das Labor. Persönliche Freigaben bleiben am handelnden Account.", "8aa0b3"));
        _project.AddChild(OperationsApp.Text("Warnungen bleiben in der Gefahrenfarbe.",
            CommerceFx.WarningHex(CosmeticTheme.Visible(me)), 12));

        var bilanz = desk.Bilanz;
        _bilanz.Text = $"Stunde {bilanz.Hour} · eigenes Netto {bilanz.OwnHourNet} CR (ein {bilanz.OwnHourIn} / aus {bilanz.OwnHourOut})\nHandel offen {bilanz.OpenListings} ({bilanz.OpenVolume} CR) · erfüllt {bilanz.Fills} / {bilanz.TradeVolume} CR · Verlust {bilanz.Losses} · Wiederkehr {bilanz.Returns}";

        // Catalog entries come from the desk combined with the player's loadout; a missing player
        // passes a null loadout.
        foreach (var item in CommerceFx.Objects(desk, me?.Loadout))
            _catalog.AddChild(CommerceBoards.Collectible(item));
        _catalog.AddChild(OperationsApp.Text("KOSMETIK-MATRIX · fehlende Kategorien zählen nicht als fertig", "3ddc7a"));
        // One matrix row is added for each slot in CommerceFx.Slots after the heading.
        foreach (var slot in CommerceFx.Slots)
            _catalog.AddChild(CommerceBoards.MatrixRow(slot));
    }
}

/// <summary>
/// Merkt den Abschluss der Einführung lokal (Godot-user://), je Konto;
/// bei Konto- oder Gerätewechsel erscheint sie wieder. Dem Server wird
/// nichts gemeldet.
/// </summary>
public static class GuideMemory
{
    private static string PathFor(string account)
    {
        // Every character that is not a letter or digit becomes '_', so "max.b@x" maps to
        // "max_b_x". Null or empty accounts use "local".
        var safe = new string((account ?? "").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        if (safe.Length == 0) safe = "local";
        return "user://guide-" + safe + ".flag";
    }

    public static bool IsClosed(string account)
        => FileAccess.FileExists(PathFor(account));

    public static void Close(string account)
    {
        // If the file cannot be opened, f is null and nothing is written, so the guide will appear
        // again.
        using var f = FileAccess.Open(PathFor(account), FileAccess.ModeFlags.Write);
        f?.StoreString("1");
    }
}
