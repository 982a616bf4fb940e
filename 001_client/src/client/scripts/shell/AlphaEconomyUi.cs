/*
 * Builds the Godot controls for four economy windows from one PlayerViewDto snapshot: the
 * workbench with recipes and modules, the unlock progress cards, the rig parts shop with the
 * personal rack, and the housing row that the rig window embeds. None of these methods changes
 * game state itself. Each craft, equip, install, purchase or theme change is sent as a text
 * command through the submit callback, and the UI only reflects the result once a new snapshot is
 * drawn. The pending string marks a command in flight. OwnershipFx turns it into a Pending kind,
 * which hides the action buttons for that entry. Other windows are opened by name through the open
 * callback, while the cosmetic preview is local session state that is redrawn through redraw.
 */
using System;
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>Werkbank, Lizenzen und Fortschritt: eigene Loot-Zeile in Spielsprache.</summary>
public static class AlphaEconomyUi
{
    /// <summary>Fenster Werkbank: Besitzstatus je Rezept, Herstellen, Einsetzen und Lizenzen.</summary>
    public static Control Bench(PlayerViewDto me, Action<string> submit, Action<string> open,
        string pending = null)
    {
        // Loadout is dereferenced with the null-forgiving operator, so the bench must only be
        // built when the snapshot carries a loadout. Progress and Workshop instead handle their
        // missing sections.
        var loadout = me.Loadout!;
        // The header shows used over total slots, for example PLÄTZE 3/5.
        var box = OperationsApp.Box($"WERKBANK / SCANNER-BUILDS · PLÄTZE {loadout.Used}/{loadout.Slots}",
            out var column);
        var board = new WorkshopBoard();
        // The board gets the same pending value as the rows below, so both mark the same in-flight
        // order.
        board.Update(loadout, pending);
        column.AddChild(board);
        column.AddChild(OperationsApp.Text(
            "Scanner derselben Familie schließen einander aus — leise oder Reichweite 2, nicht beides.",
            "8aa0b3", 11));

        foreach (var recipe in loadout.Recipes)
        {
            // The kind decides the row's label and colour, and whether any buttons follow.
            var kind = OwnershipFx.OfRecipe(recipe, loadout, pending: pending);
            var cost = OwnershipFx.CostLine(recipe);
            column.AddChild(OperationsApp.Text(
                $"{OwnershipFx.KindLabel(kind)}  {recipe.Name} ({(recipe.Blueprint ? "Bauplan" : "Rezept")})  ·  {recipe.Benefit}  ·  {cost}",
                OwnershipFx.KindColor(kind), 12));
            // A recipe with an order in flight gets only a status chip and no buttons, so nothing
            // new can be clicked for it until the next snapshot.
            if (kind == PossessionKind.Pending)
            {
                column.AddChild(UiChrome.StatusChip("AUSSTEHEND", new AccessibilitySettings(),
                    "Auftrag unterwegs, Besitz ändert sich erst nach Bestätigung."));
                continue;
            }
            var row = new HFlowContainer();
            row.AddThemeConstantOverride("h_separation", 8);
            column.AddChild(row);
            // Unowned recipes only offer crafting. Equipping and removing are reached only for
            // owned recipes.
            if (!recipe.Owned)
            {
                var grant = OperationsApp.Button("Herstellen · " + cost,
                    () => submit("build craft " + recipe.Id));
                // CraftBlock returns an empty string when crafting is allowed. Otherwise the text
                // becomes both the disabled button's tooltip and a line below the row.
                var reason = OwnershipFx.CraftBlock(me, recipe);
                grant.Disabled = reason.Length > 0;
                grant.TooltipText = reason.Length > 0
                    ? reason
                    : "Persönliche Lizenz: nutzen oder übertragen, nicht endlos verkaufen.";
                row.AddChild(grant);
                if (reason.Length > 0)
                {
                    // The colour is picked from the reason's text. A reason containing "CR" or
                    // "×", such as a price in CR, shows red with the MATERIAL FEHLT prefix. Any
                    // other reason shows amber with no prefix.
                    var missing = reason.Contains("CR") || reason.Contains("×")
                        ? "e4455f" : "e6a23c";
                    column.AddChild(OperationsApp.Text(
                        (missing == "e4455f" ? "MATERIAL FEHLT  /  " : "") + reason,
                        missing, 11));
                }
                else
                {
                    column.AddChild(OperationsApp.Text(
                        "HERSTELLUNG  /  Herstellung startet nach Bestätigung.",
                        "3ddc7a", 11));
                }
                // Skips the equip branch, which only applies to owned recipes.
                continue;
            }
            // The recipe counts as fitted when any module with the same id is marked equipped.
            var fitted = loadout.Modules.Any(m => m.Id == recipe.Id && m.Equipped);
            if (fitted)
            {
                row.AddChild(OperationsApp.Button("Herausnehmen",
                    () => submit("build unequip " + recipe.Id)));
            }
            else
            {
                // An empty result from EquipBlock means the module can be equipped. Otherwise it
                // disables the button and becomes its tooltip.
                var fit = OwnershipFx.EquipBlock(loadout, recipe);
                var give = OperationsApp.Button("Einsetzen",
                    () => submit("build equip " + recipe.Id));
                give.Disabled = fit.Length > 0;
                give.TooltipText = fit.Length > 0 ? fit : recipe.Benefit;
                row.AddChild(give);
                // Extra warnings are classified by words in the block text: "schließt" is a family
                // exclusion and "belegt" means storage is full. Any other reason appears only in
                // the tooltip.
                if (fit.Contains("schließt"))
                    column.AddChild(OperationsApp.Text("AUSSCHLUSS  /  " + fit,
                        "e6a23c", 11));
                else if (fit.Contains("belegt"))
                    column.AddChild(OperationsApp.Text("LAGER VOLL  /  " + fit,
                        "e6a23c", 11));
            }
        }

        column.AddChild(OperationsApp.Text("MATERIAL   " + OwnershipFx.MaterialStock(loadout), "8aa0b3", 12));
        // Joins each module's name and rights. With no modules the string is empty and the licence
        // line is left out.
        var installed = string.Join("  ·  ", loadout.Modules.Select(m => m.Name + ": " + m.Rights));
        if (installed.Length > 0)
            column.AddChild(OperationsApp.Text("LIZENZ   " + installed + "   ·   Übertragung und Tausch im Fenster Lizenzen", "a3e9c4", 12));
        var actions = new HFlowContainer();
        actions.AddThemeConstantOverride("h_separation", 8);
        column.AddChild(actions);
        // Licence transfer lives in a separate window, reached by its name.
        actions.AddChild(OperationsApp.Button("Lizenzen öffnen", () => open("Lizenzen")));
        return box;
    }

    /// <summary>Eigene Loot-Zeile: Abschlüsse, Ansehen und Freigaben.</summary>
    public static Control Progress(PlayerViewDto me, Action<string> open)
    {
        var box = OperationsApp.Box("FREIGABEN / EIGENER FORTSCHRITT", out var column);
        // Null Unlocks means progress has not arrived yet. Only a placeholder is shown, without
        // the back button.
        if (me.Unlocks is null)
        {
            column.AddChild(OperationsApp.Text(
                "Fortschritt wird geladen …", "8aa0b3", 12));
            return box;
        }
        // An empty contract list reads "noch keine" instead of leaving the field blank.
        column.AddChild(OperationsApp.Text(
            $"{me.Unlocks.QualifiedOps} eigene Abschlüsse  ·  {me.Unlocks.Reputation} Ansehen  ·  Typen {(me.Unlocks.Contracts.Count == 0 ? "noch keine" : string.Join(", ", me.Unlocks.Contracts))}",
            "8aa0b3", 12));

        var cards = new HFlowContainer();
        cards.AddThemeConstantOverride("h_separation", 8);
        cards.AddThemeConstantOverride("v_separation", 8);
        column.AddChild(cards);
        // A single default AccessibilitySettings instance is shared by all cards.
        var accessibility = new AccessibilitySettings();
        foreach (var feature in me.Unlocks.Features)
        {
            if (feature.Unlocked)
            {
                cards.AddChild(new LootCard("lizenz", feature.Title, feature.Benefit,
                    "FREI", accessibility));
                continue;
            }
            // Locked cards list each condition as current/required, for example "Abschlüsse 3/5".
            // With no conditions the detail is empty, and NextAction is shown instead.
            var detail = string.Join("  ·  ", feature.Conditions.Select(c => $"{c.Label} {c.Current}/{c.Required}"));
            cards.AddChild(new LootCard("lizenz", feature.Title,
                detail.Length > 0 ? detail : feature.NextAction,
                "GESPERRT", accessibility));
        }
        var more = new HFlowContainer();
        more.AddThemeConstantOverride("h_separation", 8);
        column.AddChild(more);
        more.AddChild(OperationsApp.Button("Zurück zum Einsatz", () => open("Einsatz")));
        return box;
    }

    /// <summary>Rig-Fenster: Teile je Slot kaufen, einbauen und im Lager behalten; dazu eigenes Rack und Gehäuse.</summary>
    public static Control Workshop(PlayerViewDto me, Action<string> submit, Action<string> open,
        string selected, Action<string> select, string pending, Action redraw)
    {
        var box = OperationsApp.Box("RIG / TEILE KAUFEN, EINBAUEN, BEHALTEN", out var column);
        // Resolves the worn cosmetic against the session preview. Its Visible value feeds the
        // board, and its Previewing flag picks the message below.
        var theme = OwnershipFx.Theme(me.Loadout?.WornCosmetic, CosmeticTheme.SessionPreview);
        var board = new RigBoard(select);
        board.Update(me.Rig, selected, theme.Visible, pending);
        // A fixed minimum height of 228 keeps room for the board inside the column.
        board.CustomMinimumSize = new Vector2(0, 228);
        column.AddChild(board);
        // The preview message wins over the worn-theme message. With neither a preview nor a worn
        // theme, no line is added.
        if (theme.Previewing)
            column.AddChild(OperationsApp.Text($"VORSCHAU  /  {theme.Label} — noch nicht angelegt. Zurück setzt die Vorschau zurück.", ArtStore.Settings.High("e6a23c"), 12));
        else if (theme.Visible.Length > 0)
            column.AddChild(OperationsApp.Text($"{ThemeCatalog.Label(theme.Visible)} sitzt am Rig. Trace, Akku und Credits bleiben in den Pflichtfarben.", AccessPalette.Safe(ArtStore.Settings, "8aa0b3"), 12));
        var rig = me.Rig;
        // Without rig data the whole slot section is skipped, but the rack button and the housing
        // row are still drawn.
        if (rig is not null)
        {
            // The slot is matched by name, ignoring case. A null or unknown selection falls back
            // to the first slot, so Slots must return at least one entry.
            var shown = OwnershipFx.Slots(rig).FirstOrDefault(s => s.Slot.Equals(selected, StringComparison.OrdinalIgnoreCase))
                ?? OwnershipFx.Slots(rig)[0];
            var part = shown.Installed;
            column.AddChild(OperationsApp.Text(part is null
                    ? $"{shown.Label}  ·  kein Teil"
                    : $"{shown.Label}  ·  {part.Name}  {part.Value} {part.Unit}  ·  {part.Model}  ·  {part.Id}",
                AccessPalette.AssistiveMain(ArtStore.Settings), 13));
            // Der Hinweis erklärt nur, was beim Tausch im Hintergrund passiert.
            if (part is not null)
                column.AddChild(OperationsApp.Text(
                    $"Aktuell {part.Value} {part.Unit}. Tausch zeigt Vorher/Nachher, das ausgebaute Exemplar bleibt im Lager.",
                    ArtStore.Settings.High("8aa0b3"), 11));
            foreach (var spare in shown.Stock)
            {
                var kind = OwnershipFx.OfStock(spare, pending);
                var then = OwnershipFx.InstallBlock(me, spare);
                var diff = OwnershipFx.Compare(part, spare);
                // The id is cut to its first eight characters. Math.Min keeps shorter ids from
                // going out of range.
                column.AddChild(OperationsApp.Text($"{OwnershipFx.KindLabel(kind)}  {spare.Name}  {diff}  ·  {spare.Id[..Math.Min(8, spare.Id.Length)]}",
                    OwnershipFx.KindColor(kind), 12));
                if (kind == PossessionKind.Pending)
                {
                    column.AddChild(OperationsApp.Text("AUSSTEHEND  /  Einbau erst nach Bestätigung.", ArtStore.Settings.High("e6a23c"), 11));
                    continue;
                }
                var row = new HFlowContainer();
                row.AddThemeConstantOverride("h_separation", 8);
                column.AddChild(row);
                var install = OperationsApp.Button($"Einbauen · {diff}", () => submit("rig install " + spare.Id));
                install.Disabled = then.Length > 0;
                // The tooltip names the part that moves to storage. When the slot is empty, the
                // slot label is used instead.
                install.TooltipText = then.Length > 0 ? then : $"{part?.Name ?? shown.Label} wandert ins Lager.";
                row.AddChild(install);
            }
            // Offers are bought by model, while spares are installed by their own id.
            foreach (var offer in shown.Offers)
            {
                var kind = OwnershipFx.OfOffer(offer, rig, pending);
                var block = OwnershipFx.BuyBlock(me, offer, rig);
                var diff = OwnershipFx.Compare(part, offer);
                column.AddChild(OperationsApp.Text($"{OwnershipFx.KindLabel(kind)}  {offer.Name}  {diff}  ·  {offer.Price} CR",
                    OwnershipFx.KindColor(kind), 12));
                if (kind == PossessionKind.Pending)
                {
                    column.AddChild(OperationsApp.Text("AUSSTEHEND  /  Kauf noch nicht bestätigt.", ArtStore.Settings.High("e6a23c"), 11));
                    continue;
                }
                var row = new HFlowContainer();
                row.AddThemeConstantOverride("h_separation", 8);
                column.AddChild(row);
                // Locked offers still get a button, labelled Gesperrt. Whether it is disabled
                // depends only on BuyBlock.
                var buy = OperationsApp.Button(kind == PossessionKind.Locked
                        ? "Gesperrt " + offer.Name
                        : $"Kaufen · {offer.Price} CR",
                    () => submit("rig buy " + offer.Model));
                buy.Disabled = block.Length > 0;
                buy.TooltipText = block.Length > 0
                    ? block
                    : "Landet im Lager; danach einbauen. Besitz ändert sich erst nach Bestätigung.";
                row.AddChild(buy);
            }
            // The storage summary shows the count against capacity, e.g. LAGER 2/6, and lists
            // every stored part in the rig.
            column.AddChild(OperationsApp.Text(
                $"LAGER {rig.Stock.Count}/{rig.StockCapacity}   " +
                (rig.Stock.Count == 0
                    ? "leer — ausgebaute Teile bleiben hier erhalten"
                    : string.Join("  ·  ", rig.Stock.Select(s => $"{s.Name} ({s.Value} {s.Unit}) [{s.Id[..Math.Min(8, s.Id.Length)]}]"))),
                AccessPalette.Safe(ArtStore.Settings, "8aa0b3"), 12));
        }
        // Eigenes Rack als zweite Loot-Zeile: Preis vor Kauf, Tier am Gerät.
        var personal = me.Rack?.Servers.FirstOrDefault(h => h.OwnerKind == "Player");
        // The rack counts as sealed only when no player rack exists, the feature is listed, and it
        // is still locked. If the feature or Unlocks is missing, the purchase is offered.
        var rackUnlock = me.Unlocks?.Features.FirstOrDefault(f => f.Id == "infra.personal_rack");
        var rackSealed = personal is null && rackUnlock is not null && !rackUnlock.Unlocked;
        // The button has three states: open the owned rack, sealed, or buy for 1200 CR. Buying
        // sends "op upgrade relay"; with a rack it opens the Rack window instead.
        var rackButton = OperationsApp.Button(
            personal is not null
                ? $"Rack öffnen · {OwnershipFx.ModelLabel(personal.Model)} {OwnershipFx.ProfileLabel(personal.Profile)} Stufe {personal.Tier}"
                : rackSealed ? "Eigenes Rack gesperrt" : $"Eigenes Rack · {1200} CR",
            () => { if (personal is null) submit("op upgrade relay"); else open("Rack"); });
        // An owned rack keeps the button enabled. Without one it is disabled when sealed or when
        // money is below 1200, e.g. 1199 fails.
        rackButton.Disabled = personal is null && (rackSealed || me.Money < 1200);
        rackButton.TooltipText = personal is not null
            ? "Betriebsfenster: Profil, Ausbau und belegte Kapazität am Gerät."
            : rackSealed ? rackUnlock.Missing
            : "Gekauftes Rack: Relay, Rechnen oder Depot. Genau ein Profil, kein Laptop-Bonus.";
        column.AddChild(rackButton);
        // The housing row is appended at the end of the rig window.
        column.AddChild(Themes(me, submit, pending, redraw));
        return box;
    }

    /// <summary>Gehäuse als große Visual-Feedback-Zeile: Herstellung, Vorschau, Anlegen.</summary>
    public static Control Themes(PlayerViewDto me, Action<string> submit, string pending, Action redraw)
    {
        var chromePanel = new VBoxContainer();
        chromePanel.AddThemeConstantOverride("separation", 4);
        var loadout = me.Loadout;
        // Without a loadout or any cosmetics, only a hint line is returned.
        if (loadout is null || loadout.Cosmetics.Count == 0)
        {
            chromePanel.AddChild(OperationsApp.Text(
                "GEHÄUSE   noch keins — erstes Herstellen schaltet Carbon frei.",
                "8aa0b3", 12));
            return chromePanel;
        }
        var theme = OwnershipFx.Theme(loadout.WornCosmetic, CosmeticTheme.SessionPreview);
        chromePanel.AddChild(new CarbonPlate(
            (theme.Previewing ? "VORSCHAU / " : "") + theme.Label.ToUpperInvariant(), theme.Visible));
        chromePanel.AddChild(OperationsApp.Text(
            theme.Previewing
                ? "VORSCHAU  " + theme.Label + " am Rig. Anlegen bestätigt erst der Server; Zurück nimmt die Vorschau zurück."
                : theme.Label + " — sichtbares Chrome. Pflichtanzeigen bleiben farbig.",
            theme.Previewing ? "e6a23c" : "a3e9c4", 12));
        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 8);
        chromePanel.AddChild(row);
        // Zurück only reverts the local preview and redraws, and it is enabled only while a
        // preview is active.
        var clear = OperationsApp.Button("Zurück", () => { CosmeticTheme.RevertPreview(); redraw(); });
        clear.Disabled = !theme.Previewing;
        clear.TooltipText = "Nur die Vorschau, kein Serverbefehl.";
        row.AddChild(clear);
        // Clears any preview before sending the removal, so the local chrome follows the server
        // state.
        var take = OperationsApp.Button("Gehäuse ablegen", () => { CosmeticTheme.RevertPreview(); submit("build theme off"); });
        // Disabled when the worn cosmetic is null or empty.
        take.Disabled = loadout.WornCosmetic is not { Length: > 0 };
        row.AddChild(take);
        foreach (var cosmetic in loadout.Cosmetics)
        {
            var worn = cosmetic.Equals(loadout.WornCosmetic, StringComparison.OrdinalIgnoreCase);
            // The preview button sets the session preview and redraws. A leading dot marks the
            // cosmetic currently being previewed.
            var preview = OperationsApp.Button(
                cosmetic.Equals(CosmeticTheme.SessionPreview, StringComparison.OrdinalIgnoreCase)
                    ? "● Vorschau " + ThemeCatalog.Label(cosmetic) : "Vorschau " + ThemeCatalog.Label(cosmetic),
                () => { CosmeticTheme.SessionPreview = cosmetic; redraw(); });
            preview.TooltipText = "Nur Anzeige. Anlegen sendet erst den nächsten Knopf.";
            row.AddChild(preview);
            // Equipping also sets the preview, so the rig shows the cosmetic right away while the
            // server confirms.
            var button = OperationsApp.Button(worn ? "● " + ThemeCatalog.Label(cosmetic) : "Anlegen " + ThemeCatalog.Label(cosmetic),
                () => { CosmeticTheme.SessionPreview = cosmetic; submit("build theme " + cosmetic); });
            // Disabled when the cosmetic is already worn, or when the pending command is a theme
            // change for this same cosmetic.
            button.Disabled = worn || OwnershipFx.IsPendingCommand(pending, "build theme ", cosmetic);
            button.TooltipText = worn ? "Bereits angelegt." : "Chrome wechselt nach Serverbestätigung.";
            row.AddChild(button);
        }
        return chromePanel;
    }
}
