/*
 * Builds a Godot panel that lists network nodes, shows the player's proxy route and bookmarks, and
 * embeds a topology view passed in by the caller. The constructor builds the widget tree once and
 * keeps handles only to the containers whose contents change. Refresh stores the latest game state
 * and rebuilds the directory, route and bookmark lists from it. Every button only sends a text
 * command through the submit callback and changes nothing locally, so the lists show a change only
 * after the next Refresh.
 */
using System;
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

/// <summary>
/// Vernetzungsapp: Multi-Proxy-Kette bauen, Verzeichnis durchsuchen, Lesezeichen verwalten.
/// Reines UI – jede Änderung geht als Terminal-Befehl (route/bookmark/connect) an den Server.
/// </summary>
public partial class NetworkApp : Control
{
    private readonly Action<string> _submit;
    private readonly LineEdit _search;
    private readonly VBoxContainer _directory;
    private readonly RichTextLabel _routeLabel;
    private readonly VBoxContainer _routeHops;
    private readonly VBoxContainer _bookmarks;
    /// <summary>
    /// Current search filter; an empty string means every eligible node is listed.
    /// </summary>
    private string _term = "";
    /// <summary>
    /// Stays null until the first Refresh; the render methods read it and treat null as having no
    /// nodes and no player.
    /// </summary>
    private GameStateDto? _state;

    public NetworkApp(Action<string> submit, TopologyView topology)
    {
        _submit = submit;

        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        // Suchleiste.
        var searchRow = new HBoxContainer();
        var icon = new Label { Text = "🔎 Verzeichnis:" };
        icon.AddThemeColorOverride("font_color", new Color("9fc7ba"));
        searchRow.AddChild(icon);
        _search = new LineEdit { PlaceholderText = "Name, IP oder Typ …", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Typing re-renders only the directory, from the cached state, so filtering works without
        // waiting for a new state.
        _search.TextChanged += (term) => { _term = term; RenderDirectory(); };
        searchRow.AddChild(_search);
        root.AddChild(searchRow);

        // Geteilt: Verzeichnis | Proxy-Kette + Lesezeichen + Topologie.
        var split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddChild(split);

        var scroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _directory = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _directory.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_directory);
        split.AddChild(scroll);

        var right = new VBoxContainer { CustomMinimumSize = new Vector2(280, 0) };
        right.AddThemeConstantOverride("separation", 6);

        // Proxy-Kette.
        var chain = new PanelContainer();
        chain.AddThemeStyleboxOverride("panel", Card());
        var chainBox = new VBoxContainer();
        var chainTitle = new Label { Text = "PROXY-KETTE" };
        chainTitle.AddThemeColorOverride("font_color", new Color("57e0a8"));
        chainBox.AddChild(chainTitle);
        _routeLabel = new RichTextLabel { BbcodeEnabled = true, FitContent = true, CustomMinimumSize = new Vector2(0, 34) };
        _routeLabel.AddThemeColorOverride("default_color", new Color("bfe8dc"));
        chainBox.AddChild(_routeLabel);
        _routeHops = new VBoxContainer();
        _routeHops.AddThemeConstantOverride("separation", 2);
        chainBox.AddChild(_routeHops);
        var clearRoute = new Button { Text = "Kette leeren" };
        clearRoute.Pressed += () => submit("route clear");
        chainBox.AddChild(clearRoute);
        chain.AddChild(chainBox);
        right.AddChild(chain);

        // Lesezeichen.
        var bmTitle = new Label { Text = "★ LESEZEICHEN" };
        bmTitle.AddThemeColorOverride("font_color", new Color("57e0a8"));
        right.AddChild(bmTitle);
        _bookmarks = new VBoxContainer();
        right.AddChild(_bookmarks);

        // Topologie unter den Lesezeichen.
        var topTitle = new Label { Text = "TOPOLOGIE" };
        topTitle.AddThemeColorOverride("font_color", new Color("57e0a8"));
        right.AddChild(topTitle);
        // The topology view comes from the caller and is added into this panel's right column; it
        // gets at least 200 pixels of height, takes spare vertical space and is clipped to its
        // bounds.
        topology.CustomMinimumSize = new Vector2(0, 200);
        topology.SizeFlagsVertical = SizeFlags.ExpandFill;
        topology.ClipContents = true;
        right.AddChild(topology);

        split.AddChild(right);
    }

    /// <summary>
    /// Until this is called the directory, route and bookmark containers stay empty, because the
    /// constructor renders nothing.
    /// </summary>
    public void Refresh(GameStateDto state)
    {
        _state = state;
        RenderDirectory();
        RenderRoute();
        RenderBookmarks();
    }

    private PlayerViewDto? Me() => PlayerLocator.Me(_state);

    private void RenderDirectory()
    {
        // QueueFree deletes the old cards at the end of the frame, so each render replaces the
        // previous one instead of stacking up.
        foreach (Node child in _directory.GetChildren())
        {
            child.QueueFree();
        }
        int shown = 0;
        // A missing state becomes an empty array, so the loop is skipped and the "Keine Treffer."
        // label is shown.
        NodeDto[] nodes = _state?.Nodes ?? Array.Empty<NodeDto>();
        foreach (var node in nodes.Where(n => n.InDirectory || n.Discovered).Where(n =>
                     _term.Length == 0
                     || n.Name.Contains(_term, StringComparison.OrdinalIgnoreCase)
                     || n.Ip.Contains(_term, StringComparison.OrdinalIgnoreCase)
                     || n.Kind.Contains(_term, StringComparison.OrdinalIgnoreCase))
                 .OrderBy(n => n.Ip))
        {
            var card = new PanelContainer();
            card.AddThemeStyleboxOverride("panel", Card());
            var box = new VBoxContainer();
            var title = new Label { Text = node.Name, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            // Compromised takes priority over open relay for the title colour; a node that is both
            // is shown orange.
            title.AddThemeColorOverride("font_color", new Color(node.Compromised ? "ff9a4e" : node.OpenRelay ? "8fd0ff" : "e8f6ef"));
            box.AddChild(title);
            var detail = new Label
            {
                Text = $"{node.Ip} · {node.Kind}{(node.OpenRelay ? " · offener Proxy" : "")}{(node.HasIds ? " · IDS" : "")}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            detail.AddThemeColorOverride("font_color", new Color("7f9a92"));
            detail.AddThemeFontSizeOverride("font_size", 11);
            box.AddChild(detail);
            // The company line appears only if company or role is set. The " · " separator appears
            // only when both are set, so Company "X" with an empty role shows just "X".
            if (node.Company.Length > 0 || node.Role.Length > 0)
            {
                var entity = new Label
                {
                    Text = $"{node.Company}{(node.Company.Length > 0 && node.Role.Length > 0 ? " · " : "")}{node.Role}{(node.IsPublic ? "  🌐 öffentlich" : "")}{(node.LoginProtected ? "  🔒 Login" : "")}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                entity.AddThemeColorOverride("font_color", new Color("5f7d74"));
                entity.AddThemeFontSizeOverride("font_size", 10);
                box.AddChild(entity);
            }
            var actions = new HBoxContainer();
            actions.AddChild(Mini("Scan", () => _submit("scan " + node.Ip)));
            actions.AddChild(Mini("Verbinden", () => _submit("connect " + node.Ip)));
            // The button to add a node to the chain is offered only for open relays and
            // compromised nodes.
            if (node.OpenRelay || node.Compromised)
            {
                actions.AddChild(Mini("+Proxy", () => _submit("route add " + node.Ip)));
            }
            actions.AddChild(Mini("★", () => _submit("bookmark add " + node.Ip)));
            box.AddChild(actions);
            card.AddChild(box);
            _directory.AddChild(card);
            shown++;
        }
        // shown counts the cards added, so the placeholder appears only when the filters leave
        // nothing.
        if (shown == 0)
        {
            var none = new Label { Text = "Keine Treffer." };
            none.AddThemeColorOverride("font_color", new Color("5f7d74"));
            _directory.AddChild(none);
        }
    }

    private void RenderRoute()
    {
        PlayerViewDto? me = Me();
        // With no player in the state, this returns before touching the label or the hop rows, so
        // what was rendered last stays visible.
        if (me is null)
        {
            return;
        }
        // Shows the target, or "ZIEL" when there is no connection, and the hop count against the
        // limit, for example "Hops 2/5".
        _routeLabel.Text = $"LOCAL → … → [color=#ffd478]{me.ConnectedTo ?? "ZIEL"}[/color]\nHops {me.Route.Count}/{me.MaxHops} · Verschleierung {me.Obfuscation}";
        foreach (Node child in _routeHops.GetChildren())
        {
            child.QueueFree();
        }
        // Hops are numbered from 1 in route order.
        int index = 1;
        foreach (string ip in me.Route)
        {
            // The name is looked up by IP; an IP with no matching node shows without a name.
            NodeDto? node = _state?.Nodes.FirstOrDefault(n => n.Ip == ip);
            var row = new HBoxContainer();
            var label = new Label
            {
                Text = $"{index}. {ip} {node?.Name ?? ""}",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                ClipText = true
            };
            label.AddThemeColorOverride("font_color", new Color("bfe8dc"));
            label.AddThemeFontSizeOverride("font_size", 11);
            row.AddChild(label);
            var hop = ip;
            var drop = new Button { Text = "🗑", Flat = true };
            drop.AddThemeColorOverride("font_color", new Color("ff9a8a"));
            drop.TooltipText = "Diesen Proxy aus der Kette entfernen";
            drop.Pressed += () => _submit("route remove " + hop);
            row.AddChild(drop);
            _routeHops.AddChild(row);
            index++;
        }
    }

    private void RenderBookmarks()
    {
        foreach (Node child in _bookmarks.GetChildren())
        {
            child.QueueFree();
        }
        PlayerViewDto? me = Me();
        // One placeholder covers both a missing player and an empty bookmark list.
        if (me is null || me.Bookmarks.Count == 0)
        {
            var empty = new Label { Text = "(keine)" };
            empty.AddThemeColorOverride("font_color", new Color("5f7d74"));
            _bookmarks.AddChild(empty);
            return;
        }
        foreach (string ip in me.Bookmarks)
        {
            NodeDto? node = _state?.Nodes.FirstOrDefault(n => n.Ip == ip);
            var row = new HBoxContainer();
            // A bookmark whose IP matches no node shows the IP with nothing after it.
            var label = new Label { Text = $"{ip} {node?.Name}", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            label.AddThemeColorOverride("font_color", new Color("bfe8dc"));
            label.AddThemeFontSizeOverride("font_size", 11);
            row.AddChild(label);
            row.AddChild(Mini("→", () => _submit("connect " + ip)));
            row.AddChild(Mini("✕", () => _submit("bookmark remove " + ip)));
            _bookmarks.AddChild(row);
        }
    }

    /// <summary>
    /// Creates a small button that runs the given action when pressed; the directory cards and
    /// bookmark rows use it.
    /// </summary>
    private Button Mini(string text, Action action)
    {
        var button = new Button { Text = text };
        button.AddThemeFontSizeOverride("font_size", 11);
        button.Pressed += action;
        return button;
    }

    /// <summary>
    /// Returns a new style on each call, giving the directory cards and the proxy-chain panel the
    /// same dark background, 1-pixel border and 3-pixel rounded corners.
    /// </summary>
    private static StyleBoxFlat Card()
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color("0c141c"),
            BorderColor = new Color("183a30"),
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            ContentMarginLeft = 8,
            ContentMarginRight = 8,
            ContentMarginTop = 5,
            ContentMarginBottom = 5
        };
        style.CornerRadiusTopLeft = style.CornerRadiusTopRight = style.CornerRadiusBottomLeft = style.CornerRadiusBottomRight = 3;
        return style;
    }
}
