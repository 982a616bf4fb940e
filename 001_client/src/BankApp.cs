/*
 * Builds the player's bank window in Godot and turns its loan and transfer inputs into text
 * commands. The constructor lays out the controls once and keeps references to the labels, inputs,
 * grid and dropdown. The button handlers check the input and hand a command string such as "loan
 * 500" to the submit callback. Refresh rewrites the header, the recipient dropdown, the money
 * labels and the transaction rows from a game state snapshot. The dropdown and _recipientAccounts
 * are filled together, so dropdown item i+1 maps to list entry i.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Die Konto-App des Hackers in eigenem Fenster: Transaktionstabelle, Saldo,
/// Kredit und Geld senden.
/// </summary>
public partial class BankApp : Control
{
    /// <summary>
    /// Receives every command string; this control neither sends nor interprets the commands
    /// itself.
    /// </summary>
    private readonly Action<string> _submit;
    private readonly Label _header;
    private readonly GridContainer _grid;
    private readonly Label _balance, _cash, _loan, _networth;
    private readonly LineEdit _loanAmount;
    private readonly LineEdit _sendAccount;
    private readonly LineEdit _sendAmount;
    private readonly LineEdit _sendNote;
    private readonly OptionButton _recipientPick;
    /// <summary>
    /// Runs parallel to the _recipientPick items, shifted by one because item 0 is the placeholder.
    /// </summary>
    private readonly List<int> _recipientAccounts = new();

    public BankApp(Action<string> submit)
    {
        _submit = submit;
        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(root);

        _header = new Label { Text = "Konto" };
        _header.AddThemeColorOverride("font_color", new Color("ffd478"));
        _header.AddThemeFontSizeOverride("font_size", 16);
        root.AddChild(_header);

        // Tabellenkopf, darunter die Transaktionen.
        var thead = new GridContainer { Columns = 5 };
        thead.AddThemeConstantOverride("h_separation", 22);
        foreach (string h in new[] { "To / From", "Contact", "Account #", "Amount", "Time & Date" })
            HeaderCell(thead, h);
        root.AddChild(thead);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        // Has five columns like the header grid, so each group of five children forms one row. The
        // header sits outside the scroll container and stays visible while scrolling.
        _grid = new GridContainer { Columns = 5, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _grid.AddThemeConstantOverride("h_separation", 22);
        _grid.AddThemeConstantOverride("v_separation", 3);
        scroll.AddChild(_grid);
        root.AddChild(scroll);

        var info = new GridContainer { Columns = 2 };
        info.AddThemeConstantOverride("h_separation", 16);
        _balance = Money();
        _cash = Money();
        _loan = Money();
        _networth = Money();
        Field(info, "Account Balance", _balance);
        Field(info, "Cash on Hand", _cash);
        Field(info, "Loan Amount", _loan);
        Field(info, "Net Worth", _networth);
        root.AddChild(new HSeparator());
        root.AddChild(info);

        var loanRow = new HBoxContainer();
        _loanAmount = new LineEdit { PlaceholderText = "Betrag", CustomMinimumSize = new Vector2(90, 0) };
        loanRow.AddChild(_loanAmount);
        var loanBtn = new Button { Text = "Kredit aufnehmen" };
        loanBtn.Pressed += () =>
        {
            // Only positive integers are submitted; text, zero or a negative number sends nothing
            // and leaves the field as typed.
            if (int.TryParse(_loanAmount.Text, out int v) && v > 0)
            {
                _submit($"loan {v}");
                _loanAmount.Clear();
            }
        };
        loanRow.AddChild(loanBtn);
        root.AddChild(loanRow);

        // Geld senden: Empfaengerkonto + Betrag + optionaler Zweck → transfer.
        // Der Empfaenger steht frei bereit (Dropdown).
        root.AddChild(new HSeparator());
        var sendHead = new Label { Text = "GELD SENDEN" };
        sendHead.AddThemeColorOverride("font_color", new Color("57e0a8"));
        sendHead.AddThemeFontSizeOverride("font_size", 13);
        root.AddChild(sendHead);
        var sendRow = new HBoxContainer();
        sendRow.AddThemeConstantOverride("separation", 4);
        _recipientPick = new OptionButton();
        // Picking an entry only fills _sendAccount, so the account number can still be typed or
        // edited by hand.
        _recipientPick.ItemSelected += OnRecipientPicked;
        sendRow.AddChild(_recipientPick);
        _sendAccount = new LineEdit { PlaceholderText = "Kontonummer", CustomMinimumSize = new Vector2(110, 0) };
        sendRow.AddChild(_sendAccount);
        _sendAmount = new LineEdit { PlaceholderText = "Betrag", CustomMinimumSize = new Vector2(80, 0) };
        sendRow.AddChild(_sendAmount);
        _sendNote = new LineEdit { PlaceholderText = "Zweck (optional)", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        sendRow.AddChild(_sendNote);
        var sendBtn = new Button { Text = "➤ Überweisen" };
        sendBtn.Pressed += SendMoney;
        sendRow.AddChild(sendBtn);
        root.AddChild(sendRow);
    }

    private void OnRecipientPicked(long index)
    {
        // Index 0 is the placeholder and is ignored; index 2, for example, fills in
        // _recipientAccounts[1]. The bounds check skips an index with no matching entry.
        if (index > 0 && index - 1 < _recipientAccounts.Count)
            _sendAccount.Text = _recipientAccounts[(int)index - 1].ToString();
    }

    private void SendMoney()
    {
        // Both fields must parse as integers and the amount must be positive; the account number
        // itself is not range-checked here.
        if (!int.TryParse(_sendAccount.Text, out int to) ||
            !int.TryParse(_sendAmount.Text, out int amount) || amount <= 0)
            return;
        // A blank note adds nothing; otherwise the trimmed note follows a space, so account 1234,
        // amount 50 and note " rent " give "transfer 1234 50 rent". The note can contain spaces,
        // so it comes last.
        string note = string.IsNullOrWhiteSpace(_sendNote.Text) ? "" : " " + _sendNote.Text.Trim();
        _submit($"transfer {to} {amount}{note}");
        // The account field is kept, so another transfer to the same recipient only needs a new
        // amount.
        _sendAmount.Clear();
        _sendNote.Clear();
    }

    public void Refresh(GameStateDto state)
    {
        var me = PlayerLocator.Me(state);
        // Without a local player the window keeps whatever it showed last.
        if (me == null) return;
        _header.Text = $"{me.Alias}  ·  deine Kontonummer: {me.AccountNumber}";

        // Dropdown mit den anderen Hackern + deren Kontonummern (frei bereit).
        var others = (state?.Players ?? Array.Empty<PlayerViewDto>())
            .Where(p => p.Id != me.Id).ToArray();
        // Both are cleared and refilled together to keep the index mapping between them.
        _recipientAccounts.Clear();
        _recipientPick.Clear();
        _recipientPick.AddItem("Empfänger …");
        foreach (var p in others)
        {
            _recipientPick.AddItem($"{p.Alias} · Konto {p.AccountNumber}");
            _recipientAccounts.Add(p.AccountNumber);
        }
        // With no other players only the placeholder remains, so the dropdown is disabled.
        _recipientPick.Disabled = others.Length == 0;
        _balance.Text = $"{me.Bank.Balance:n0} CR";
        _cash.Text = $"{me.Bank.CashOnHand:n0} CR";
        _loan.Text = $"{me.Bank.Loan:n0} CR";
        _networth.Text = $"{me.Bank.NetWorth:n0} CR";

        // QueueFree removes the old rows at the end of the frame, while the new rows are added
        // right away.
        foreach (Node child in _grid.GetChildren())
            child.QueueFree();
        if (me.Bank.Transactions.Count == 0)
        {
            // Five cells fill exactly one grid row, so the columns stay aligned.
            Cell("—");
            Cell("keine Transaktionen");
            Cell("");
            Cell("");
            Cell("");
            return;
        }
        foreach (var tx in me.Bank.Transactions)
        {
            Cell(tx.Direction);
            Cell(tx.Contact);
            Cell(tx.AccountNo);
            // Built inline instead of with Cell so it can be coloured: green for zero or more, red
            // for negative. It is still added fourth to stay in the amount column.
            var amount = new Label { Text = $"{tx.Amount:n0} €" };
            amount.AddThemeColorOverride("font_color", new Color(tx.Amount >= 0 ? "9fe0c0" : "ff9a8a"));
            amount.AddThemeFontSizeOverride("font_size", 12);
            _grid.AddChild(amount);
            // The time column shows the game tick, not a clock time.
            Cell($"Tick {tx.Tick}");
        }
    }

    private static void HeaderCell(GridContainer grid, string text)
    {
        var l = new Label { Text = text };
        l.AddThemeColorOverride("font_color", new Color("57e0a8"));
        l.AddThemeFontSizeOverride("font_size", 12);
        grid.AddChild(l);
    }

    private void Cell(string text)
    {
        var l = new Label { Text = text };
        l.AddThemeColorOverride("font_color", new Color("cfe8df"));
        l.AddThemeFontSizeOverride("font_size", 12);
        _grid.AddChild(l);
    }

    private static Label Money()
    {
        // Shows "0 CR" until the first Refresh sets the real value.
        var l = new Label { Text = "0 CR", HorizontalAlignment = HorizontalAlignment.Right, CustomMinimumSize = new Vector2(140, 0) };
        l.AddThemeColorOverride("font_color", new Color("ffd478"));
        return l;
    }

    /// <summary>
    /// Adds two children, a name and a value, which fill one row of the two-column info grid.
    /// </summary>
    private static void Field(GridContainer grid, string name, Label value)
    {
        var n = new Label { Text = name };
        n.AddThemeColorOverride("font_color", new Color("9fc7ba"));
        grid.AddChild(n);
        grid.AddChild(value);
    }
}
