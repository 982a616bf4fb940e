/*
 * Renders an in-game browser inside a Godot control: the address in _url selects one page builder,
 * which fills the scrollable _page container from the last game state passed to Refresh. Every
 * change goes through Render, including navigation, a new state, a new bookmark or a directory
 * search. Render frees the old page children, updates the credits label and the bookmark dropdown,
 * and rebuilds the whole page. Buttons that act on the game send text commands such as "buy
 * <vendor> <item>" or "scan <ip>" through the submit callback. Admin cards pass a name and email
 * to the contact callback, and bookmarks and the search term stay in private fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>
/// Mini browser that renders the darknet marketplaces as web pages. Addresses: "home", "host",
/// "internic", a marketplace site, "node:&lt;ip&gt;" or "vendor:&lt;id&gt;". Buttons become console
/// commands ("buy &lt;vendor&gt; &lt;item&gt;").
/// </summary>
public partial class BrowserApp : Control
{
    /// <summary>
    /// Receives the console command strings built by the buttons; nothing here parses or runs them.
    /// </summary>
    private readonly Action<string> _submit;
    private readonly Action<string, string> _onAddContact;   // (adminName, email)
    private readonly LineEdit _address;
    private readonly VBoxContainer _page;
    private readonly Label _credits;
    private readonly MenuButton _bookmarkMenu;
    /// <summary>
    /// Stays null until the first Refresh. Page builders reach it through ?. and fall back to empty
    /// arrays or a 404 page, so the browser can render before any state arrives.
    /// </summary>
    private GameStateDto? _state;
    /// <summary>
    /// The current address. After Navigate it is trimmed and never blank, because blank input
    /// becomes "home".
    /// </summary>
    private string _url = "home";
    /// <summary>
    /// This is not reset by Navigate, so leaving the directory and coming back restores the
    /// previous filter.
    /// </summary>
    private string _internicTerm = "";                            // last InterNIC search term
    /// <summary>
    /// Kept in insertion order. Each adder checks Contains first, which compares case-sensitively,
    /// so "node:X" and "Node:X" would both be stored.
    /// </summary>
    private readonly List<string> _bookmarks = new();             // saved addresses

    /// <summary>
    /// Builds only the fixed chrome: the address bar and the scroll area. The page stays empty
    /// until Refresh or Show triggers the first Render.
    /// </summary>
    public BrowserApp(Action<string> submit, Action<string, string> onAddContact)
    {
        _submit = submit;
        _onAddContact = onAddContact;
        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 4);
        var back = new Button { Text = "◀" };
        // This is not a history stack; it always jumps to the landing page.
        back.Pressed += () => Navigate("home");
        bar.AddChild(back);
        _address = new LineEdit { Text = "home", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Enter in the address field passes the typed text straight to Navigate, which normalizes
        // it.
        _address.TextSubmitted += Navigate;
        bar.AddChild(_address);
        var go = new Button { Text = "Öffnen" };
        go.Pressed += () => Navigate(_address.Text);
        bar.AddChild(go);
        var bookmark = new Button { Text = "★" };
        bookmark.TooltipText = "Diese Seite als Lesezeichen speichern";
        bookmark.Pressed += AddBookmark;
        bar.AddChild(bookmark);
        _bookmarkMenu = new MenuButton { Text = "Lesezeichen ▾" };
        // Items are added without explicit ids, and Godot then uses each item's index as its id.
        // That lets the pressed id double as the index for reading the address back. The
        // placeholder item is disabled, so its label is never navigated to.
        _bookmarkMenu.GetPopup().IdPressed += id =>
            Navigate(_bookmarkMenu.GetPopup().GetItemText((int)id));
        bar.AddChild(_bookmarkMenu);
        // Rewritten on every Render with the player's money, or left empty when no player is
        // found.
        _credits = new Label { Text = "" };
        _credits.AddThemeColorOverride("font_color", new Color("ffd478"));
        bar.AddChild(_credits);
        root.AddChild(bar);

        // _page is the only part that Render clears and refills; the bar above it persists.
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        _page = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _page.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_page);
        root.AddChild(scroll);
    }

    /// <summary>
    /// Stores the new snapshot and redraws the current address, so prices, stock and credits update
    /// without leaving the page.
    /// </summary>
    public void Refresh(GameStateDto state)
    {
        _state = state;
        Render();
    }

    /// <summary>
    /// Entry point for opening an address from outside, with the same normalization as typing it.
    /// </summary>
    public void Show(string url)
    {
        Navigate(url);
    }

    private void Navigate(string url)
    {
        // Trimming lets " home " match the switch in Render. That switch is case-sensitive, so
        // "HOME" falls through to the 404 page.
        _url = string.IsNullOrWhiteSpace(url) ? "home" : url.Trim();
        // Writes the normalized form back, so the bar shows exactly what was rendered.
        _address.Text = _url;
        Render();
    }

    private void AddBookmark()
    {
        // Don't bookmark the landing page or duplicates.
        if (_url is "home" or "" || _bookmarks.Contains(_url))
        {
            return;
        }
        // Re-render so the dropdown and the home page's bookmark tiles include the new entry at
        // once.
        _bookmarks.Add(_url);
        Render();
    }

    /// <summary>Repopulates the bookmarks dropdown from the current _bookmarks list.</summary>
    private void SyncBookmarkMenu()
    {
        var popup = _bookmarkMenu.GetPopup();
        // Cleared and refilled on every Render, so the menu order always matches _bookmarks.
        popup.Clear();
        if (_bookmarks.Count == 0)
        {
            popup.AddItem("(keine Lesezeichen)");
            // The placeholder sits at index 0 and is disabled, so choosing it cannot send "(keine
            // Lesezeichen)" to Navigate.
            popup.SetItemDisabled(0, true);
            return;
        }
        foreach (var mark in _bookmarks)
        {
            popup.AddItem(mark);
        }
    }

    /// <summary>
    /// Single redraw path for every page. It empties _page, refreshes the shared header pieces,
    /// then dispatches on _url to one builder that appends fresh controls.
    /// </summary>
    private void Render()
    {
        foreach (var child in _page.GetChildren())
        {
            // QueueFree defers deletion until the frame ends. Render can therefore run inside the
            // pressed handler of a button that is being removed here.
            child.QueueFree();
        }
        _credits.Text = PlayerLocator.Me(_state) is { } me ? $"{me.Money} CR" : "";
        SyncBookmarkMenu();

        // The fixed addresses are matched exactly and case-sensitively. After them come, in order,
        // the "node:" prefix, the site names and the "vendor:" prefix, all compared
        // case-insensitively.
        switch (_url)
        {
            case "home" or "":
                RenderHome();
                return;
            case "host":
                RenderHost();
                return;
            case "internic":
            // Two addresses open the same directory page.
            case "internic.meridian":
                RenderInterNic();
                return;
        }
        if (_url.StartsWith("node:", StringComparison.OrdinalIgnoreCase))
        {
            RenderNode(_url["node:".Length..]);
            return;
        }
        // The site is matched case-insensitively, and RenderSite filters vendors the same way.
        if (MarketCatalog.Sites.Contains(_url, StringComparer.OrdinalIgnoreCase))
        {
            RenderSite(_url);
            return;
        }
        if (_url.StartsWith("vendor:", StringComparison.OrdinalIgnoreCase))
        {
            // The id after "vendor:" is compared case-insensitively, and the first matching vendor
            // wins. A null state gives null and the offline page.
            var vendor = _state?.Market.FirstOrDefault(v => v.Id.Equals(_url["vendor:".Length..], StringComparison.OrdinalIgnoreCase));
            if (vendor == null)
            {
                Banner("404", "Händler offline", "globe", "ff9a8a");
                Link("← home", () => Navigate("home"));
                return;
            }
            // A vendor page reuses the same section as the site page, under that vendor's own
            // banner.
            Banner(vendor.Name, vendor.Flavor, SiteGlyph(vendor.Site), "8fd0ff");
            _page.AddChild(VendorSection(vendor));
            return;
        }
        // Any address that none of the branches above claimed ends here.
        Banner("404", "Seite nicht gefunden", "globe", "ff9a8a");
        Link("← home", () => Navigate("home"));
    }

    /// <summary>
    /// Landing page. It shows one tile per catalog site in catalog order, then fixed service tiles,
    /// and a bookmark section only when bookmarks exist.
    /// </summary>
    private void RenderHome()
    {
        Banner("MERIDIAN · DARKNET", "Preise und Bestände wechseln täglich. Verbinde dich vorsichtig.", "globe", "57e0a8");
        Section("MARKTPLÄTZE");
        var grid = TileGrid();
        foreach (var site in MarketCatalog.Sites)
        {
            // foreach gives each iteration its own site variable, so every tile's lambda navigates
            // to its own site.
            grid.AddChild(Tile(SiteGlyph(site), SiteAccent(site), site, SiteBlurb(site), () => Navigate(site)));
        }
        _page.AddChild(grid);
        Section("DIENSTE");
        var services = TileGrid();
        services.AddChild(Tile("globe", "8fd0ff", "InterNIC · IP-Verzeichnis", "Firmen und Server suchen, IPs finden (DNS).", () => Navigate("internic")));
        _page.AddChild(services);
        Section("DEINE SEITEN");
        var mine = TileGrid();
        mine.AddChild(Tile("host", "ffd478", "Eigene Seite hosten", "Bald: Shop oder Dropzone auf eigenem Server betreiben.", () => Navigate("host")));
        _page.AddChild(mine);
        if (_bookmarks.Count > 0)
        {
            Section("★ LESEZEICHEN");
            var bookmarks = TileGrid();
            foreach (var mark in _bookmarks)
            {
                bookmarks.AddChild(Tile("globe", "8fd0ff", mark, "gespeicherte Seite", () => Navigate(mark)));
            }
            _page.AddChild(bookmarks);
        }
    }

    private void RenderSite(string site)
    {
        Banner(site, SiteBlurb(site), SiteGlyph(site), SiteAccent(site));
        // A missing state or a site without vendors both end in the "Keine Händler online." text.
        var vendors = (_state?.Market ?? Array.Empty<MarketVendorDto>())
            .Where(v => v.Site.Equals(site, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (vendors.Length == 0)
        {
            Text("Keine Händler online.");
            return;
        }
        foreach (var vendor in vendors)
        {
            _page.AddChild(VendorSection(vendor));
        }
    }

    /// <summary>InterNIC: the directory of public servers, in company order, with a case-insensitive search over name, company and IP.</summary>
    private void RenderInterNic()
    {
        Banner("InterNIC", "DNS-Verzeichnis öffentlicher Server. Suche nach Firma, Name oder IP.", "globe", "8fd0ff");
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        // The box is recreated on every Render and seeded from the stored term, so the query stays
        // visible after a search.
        var search = new LineEdit { Text = _internicTerm, PlaceholderText = "Firma, Name oder IP …", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Enter and the button both store the term and re-render, so either path gives the same
        // result.
        search.TextSubmitted += term =>
        {
            _internicTerm = term;
            Render();
        };
        row.AddChild(search);
        var go = new Button { Text = "Suchen" };
        go.Pressed += () =>
        {
            _internicTerm = search.Text;
            Render();
        };
        row.AddChild(go);
        // The clear button appears only while a filter is active, and it resets the term to show
        // every server.
        if (_internicTerm.Length > 0)
        {
            var clear = new Button { Text = "✕" };
            clear.Pressed += () =>
            {
                _internicTerm = "";
                Render();
            };
            row.AddChild(clear);
        }
        _page.AddChild(row);

        // Only public nodes are listed. RenderNode looks up any node, so a typed "node:<ip>" can
        // open one that is not listed here.
        var all = (_state?.Nodes ?? Array.Empty<NodeDto>()).Where(n => n.IsPublic);
        // An empty term keeps every node. Otherwise a case-insensitive substring of name, company
        // or IP must match, e.g. "10.0" keeps any IP containing it. The result is sorted by
        // company.
        var filtered = all
            .Where(n => _internicTerm.Length == 0
                        || n.Name.Contains(_internicTerm, StringComparison.OrdinalIgnoreCase)
                        || n.Company.Contains(_internicTerm, StringComparison.OrdinalIgnoreCase)
                        || n.Ip.Contains(_internicTerm, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n.Company)
            .ToArray();

        // The heading counts the servers left after filtering, not all public ones.
        Section($"{filtered.Length} Server");
        var grid = TileGrid();
        foreach (var node in filtered)
        {
            // The tile title falls back to the node name when the company is empty, and clicking
            // it goes through the "node:" address.
            grid.AddChild(Tile("host", "9fe0c0", node.Company.Length > 0 ? node.Company : node.Name, $"{node.Ip} · {node.Role}", () => Navigate($"node:{node.Ip}")));
        }
        _page.AddChild(grid);
    }

    /// <summary>A single directory entry's own page: full info plus the actions that apply (scan, connect, add as proxy), sent as console commands.</summary>
    private void RenderNode(string ip)
    {
        // IP lookup is case-insensitive and takes the first match. A null state or an unknown IP
        // shows the 404 page with a way back to the directory.
        var node = _state?.Nodes.FirstOrDefault(n => n.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase));
        if (node == null)
        {
            Banner("404", "Server nicht gefunden", "globe", "ff9a8a");
            Link("← InterNIC", () => Navigate("internic"));
            return;
        }
        Banner(node.Company.Length > 0 ? node.Company : node.Name, node.Role, "host", "8fd0ff");
        // Rendered by Text as BBCode, so the [b] tags bold the name and a lock note is added only
        // for login-protected nodes.
        Text($"[b]{node.Name}[/b]\n{node.Ip} · {node.Kind}{(node.LoginProtected ? " · 🔒 Login" : "")}\n{node.Description}");
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 4);
        var scan = new Button { Text = "Scannen" };
        // These buttons only send command strings. Any resulting change appears only when a later
        // Refresh supplies a new state.
        scan.Pressed += () => _submit($"scan {node.Ip}");
        actions.AddChild(scan);
        var connect = new Button { Text = "Verbinden" };
        connect.Pressed += () => _submit($"connect {node.Ip}");
        actions.AddChild(connect);
        // The proxy action is offered only for nodes flagged as open relays.
        if (node.OpenRelay)
        {
            var relay = new Button { Text = "＋ Proxy" };
            relay.Pressed += () => _submit($"route add {node.Ip}");
            actions.AddChild(relay);
        }
        var mark = new Button { Text = "★ Merken" };
        // Stores the canonical "node:<ip>" built from the node data rather than _url as typed. The
        // exact-string check prevents duplicates.
        mark.Pressed += () =>
        {
            var address = $"node:{node.Ip}";
            if (!_bookmarks.Contains(address))
            {
                _bookmarks.Add(address);
            }
            Render();
        };
        actions.AddChild(mark);
        _page.AddChild(actions);
        // The contact section and its heading appear only when the node lists admins.
        if (node.Admins.Count > 0)
        {
            Section("Contact details");
            foreach (var admin in node.Admins)
            {
                _page.AddChild(AdminCard(admin));
            }
        }
        Link("← InterNIC", () => Navigate("internic"));
    }

    /// <summary>An admin contact card: role, name and email, with a button that adds the admin to the address book.</summary>
    private PanelContainer AdminCard(AdminContactDto admin)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", Card("0c141c", "183a30"));
        var row = new HBoxContainer();
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var firm = new Label { Text = admin.Role };
        firm.AddThemeColorOverride("font_color", new Color("7f9a92"));
        firm.AddThemeFontSizeOverride("font_size", 11);
        text.AddChild(firm);
        var name = new Label { Text = admin.Name };
        name.AddThemeColorOverride("font_color", new Color("e8f6ef"));
        name.AddThemeFontSizeOverride("font_size", 14);
        text.AddChild(name);
        var mail = new Label { Text = admin.Email };
        mail.AddThemeColorOverride("font_color", new Color("8fd0ff"));
        mail.AddThemeFontSizeOverride("font_size", 12);
        text.AddChild(mail);
        row.AddChild(text);
        var add = new Button { Text = "＋ Kontakt", SizeFlagsVertical = SizeFlags.ShrinkCenter };
        add.TooltipText = "Admin ins Adressbuch übernehmen";
        // Passes the admin's name and email as shown. Any duplicate handling is left to the
        // callback.
        add.Pressed += () => _onAddContact(admin.Name, admin.Email);
        row.AddChild(add);
        panel.AddChild(row);
        return panel;
    }

    /// <summary>
    /// Static page that only explains a planned feature and links back home.
    /// </summary>
    private void RenderHost()
    {
        Banner("Eigene Seite hosten", "In Planung", "host", "ffd478");
        Text("Bald kannst du auf einem gekaperten oder gemieteten Server eine eigene Seite betreiben — einen Shop, um Ware zu kaufen und zu verkaufen, eine Dropzone, um Malware zu verteilen, oder ein schwarzes Brett für Aufträge. Andere Spieler erreichen sie über ihre .onion-Adresse.\n\nVorbereitung: einen Server im Netzwerk kompromittieren (scan → exploit → connect) und dort Dateien ablegen.");
        Link("← zurück", () => Navigate("home"));
    }

    /// <summary>
    /// One card per vendor: a header with site glyph, name, flavor text and a favourite star, then
    /// a product card for each listing in the vendor's order.
    /// </summary>
    private PanelContainer VendorSection(MarketVendorDto vendor)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", Card("0b1520", "1f4a3c"));
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        var head = new HBoxContainer();
        head.AddChild(new GlyphIcon(SiteGlyph(vendor.Site), SiteAccent(vendor.Site)) { CustomMinimumSize = new Vector2(34, 34) });
        var headText = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var title = new Label { Text = "🏬 " + vendor.Name };
        title.AddThemeColorOverride("font_color", new Color("e8f6ef"));
        title.AddThemeFontSizeOverride("font_size", 15);
        headText.AddChild(title);
        var flavor = new Label { Text = vendor.Flavor + "  ·  " + vendor.Site };
        flavor.AddThemeColorOverride("font_color", new Color("7f9a92"));
        flavor.AddThemeFontSizeOverride("font_size", 11);
        flavor.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        headText.AddChild(flavor);
        head.AddChild(headText);
        var fav = new Button { Text = "★", Flat = true };
        fav.TooltipText = "Händler als Lesezeichen speichern";
        // Same bookmark pattern as on the node page, using the canonical "vendor:<id>" address.
        fav.Pressed += () =>
        {
            var address = $"vendor:{vendor.Id}";
            if (!_bookmarks.Contains(address))
            {
                _bookmarks.Add(address);
            }
            Render();
        };
        head.AddChild(fav);
        box.AddChild(head);
        box.AddChild(new HSeparator());

        foreach (var listing in vendor.Listings)
        {
            box.AddChild(ProductCard(vendor, listing));
        }
        panel.AddChild(box);
        return panel;
    }

    private PanelContainer ProductCard(MarketVendorDto vendor, MarketListingDto listing)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", Card("0c141c", "183a30"));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        // The listing kind picks both the glyph and its accent colour.
        var thumb = new GlyphIcon(listing.Kind, KindAccent(listing.Kind))
        {
            CustomMinimumSize = new Vector2(42, 42),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        row.AddChild(thumb);
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var name = new Label { Text = listing.Name };
        name.AddThemeColorOverride("font_color", new Color("e8f6ef"));
        name.AddThemeFontSizeOverride("font_size", 14);
        text.AddChild(name);
        var desc = new Label { Text = listing.Description };
        desc.AddThemeColorOverride("font_color", new Color("7f9a92"));
        desc.AddThemeFontSizeOverride("font_size", 11);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.AddChild(desc);
        row.AddChild(text);
        var side = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var price = new Label { Text = $"{listing.Price} CR", HorizontalAlignment = HorizontalAlignment.Right };
        price.AddThemeColorOverride("font_color", new Color("ffd478"));
        price.AddThemeFontSizeOverride("font_size", 14);
        side.AddChild(price);
        // Out-of-stock listings get a disabled button, so the buy command cannot be sent for them.
        var buy = new Button { Text = listing.InStock ? "Kaufen" : "Ausverkauft", Disabled = !listing.InStock };
        // The ids are copied into locals that the pressed lambda captures.
        var vendorId = vendor.Id;
        var itemId = listing.ItemId;
        // The command is space-separated, "buy <vendorId> <itemId>", so the ids are placed into it
        // unchanged.
        buy.Pressed += () => _submit($"buy {vendorId} {itemId}");
        side.AddChild(buy);
        row.AddChild(side);
        panel.AddChild(row);
        return panel;
    }

    /// <summary>
    /// Appends straight to _page, so each builder calls it first to put the header at the top of
    /// the freshly cleared page.
    /// </summary>
    private void Banner(string title, string subtitle, string glyph, string accent)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel",
            new StyleBoxFlat
            {
                BgColor = new Color("0a1f1a"),
                BorderColor = new Color(accent),
                BorderWidthLeft = 3,
                ContentMarginLeft = 12,
                ContentMarginRight = 12,
                ContentMarginTop = 10,
                ContentMarginBottom = 10,
                CornerRadiusTopLeft = 4,
                CornerRadiusTopRight = 4,
                CornerRadiusBottomLeft = 4,
                CornerRadiusBottomRight = 4,
            });
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        row.AddChild(new GlyphIcon(glyph, accent) { CustomMinimumSize = new Vector2(48, 48), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var heading = new Label { Text = title };
        heading.AddThemeColorOverride("font_color", new Color(accent));
        heading.AddThemeFontSizeOverride("font_size", 20);
        text.AddChild(heading);
        var sub = new Label { Text = subtitle };
        sub.AddThemeColorOverride("font_color", new Color("bfe8dc"));
        sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.AddChild(sub);
        row.AddChild(text);
        panel.AddChild(row);
        _page.AddChild(panel);
    }

    private void Section(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeColorOverride("font_color", new Color("57e0a8"));
        label.AddThemeFontSizeOverride("font_size", 13);
        _page.AddChild(label);
    }

    /// <summary>
    /// Two-column grid shared by the home and directory pages; tiles fill it row by row.
    /// </summary>
    private GridContainer TileGrid()
    {
        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        return grid;
    }

    /// <summary>
    /// Builds a clickable card. The panel itself handles mouse input, since it is not a Button.
    /// </summary>
    private Control Tile(string glyph, string accent, string title, string subtitle, Action onClick)
    {
        var panel = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Stop,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        panel.AddThemeStyleboxOverride("panel", Card("0c141c", "26564a"));
        panel.GuiInput += e =>
        {
            // Acts only on the left-button release and ignores the press, so one click triggers
            // onClick once.
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && !mb.Pressed)
            {
                onClick();
            }
        };
        panel.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        row.AddChild(new GlyphIcon(glyph, accent) { CustomMinimumSize = new Vector2(38, 38), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var heading = new Label { Text = title };
        heading.AddThemeColorOverride("font_color", new Color("e8f6ef"));
        heading.AddThemeFontSizeOverride("font_size", 14);
        text.AddChild(heading);
        var sub = new Label { Text = subtitle };
        sub.AddThemeColorOverride("font_color", new Color("7f9a92"));
        sub.AddThemeFontSizeOverride("font_size", 11);
        sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.AddChild(sub);
        row.AddChild(text);
        panel.AddChild(row);
        return panel;
    }

    private void Text(string text)
    {
        // BBCode is enabled for markup such as the node page's [b] tags. FitContent lets the label
        // grow to its text inside the scroll area.
        var label = new RichTextLabel { BbcodeEnabled = true, FitContent = true, Text = text };
        label.AddThemeColorOverride("default_color", new Color("bfe8dc"));
        _page.AddChild(label);
    }

    private void Link(string text, Action action)
    {
        // A flat, left-aligned button styled to look like a hyperlink.
        var button = new Button { Text = text, Flat = true, Alignment = HorizontalAlignment.Left };
        button.AddThemeColorOverride("font_color", new Color("8fd0ff"));
        button.Pressed += action;
        _page.AddChild(button);
    }

    /// <summary>
    /// Shared card style used by tiles, vendor sections, product cards and admin cards; only the
    /// two colours differ between them.
    /// </summary>
    private static StyleBoxFlat Card(string bg, string border)
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(bg),
            BorderColor = new Color(border),
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            ContentMarginLeft = 10,
            ContentMarginRight = 10,
            ContentMarginTop = 7,
            ContentMarginBottom = 7,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomLeft = 3,
            CornerRadiusBottomRight = 3,
        };
    }

    /// <summary>
    /// Prefix checks are case-sensitive and tried in order. Any site not starting with "hardware"
    /// or "gear" gets the default glyph.
    /// </summary>
    private static string SiteGlyph(string site) => site switch
    {
        var s when s.StartsWith("hardware") => "Cpu",
        var s when s.StartsWith("gear") => "GearLockpick",
        _ => "ToolTunnel",
    };

    private static string SiteAccent(string site) => site switch
    {
        var s when s.StartsWith("hardware") => "6fd3ff",
        var s when s.StartsWith("gear") => "ffb27a",
        _ => "9fe0c0",
    };

    private static string SiteBlurb(string site) => site switch
    {
        var s when s.StartsWith("hardware") => "CPUs, RAM, Speicher, Akkus — mehr Leistung.",
        var s when s.StartsWith("gear") => "Einbruch-Ausrüstung: Dietriche, Decoder, Kamera-Loops.",
        _ => "Exploits, Tools und Software-Freischaltungen.",
    };

    /// <summary>
    /// Hardware kinds match by exact name and gear kinds by the "Gear" prefix. The colours repeat
    /// SiteAccent's, so a product's accent matches its site's.
    /// </summary>
    private static string KindAccent(string kind) => kind switch
    {
        "Cpu" or "Ram" or "Storage" or "Battery" => "6fd3ff",
        var k when k.StartsWith("Gear") => "ffb27a",
        _ => "9fe0c0",
    };
}
