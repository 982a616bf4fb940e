/*
 * Shows a two-pane city view. The left pane lists what the player can do at their current
 * location, and the right pane holds the map passed in by the caller. The constructor builds the
 * fixed layout once. Each call to Refresh rebuilds the left list from the given game state.
 * Buttons never change state themselves: they pass a command string, an app name or a site name to
 * one of the three callbacks supplied at construction.
 */
using System;
using System.Linq;
using Godot;
using BlackHatCity.Core;

namespace BlackHatCity.Client;

public partial class CityApp : Control
{
    private readonly Action<string> _submit;
    private readonly Action<string> _openApp;
    private readonly Action<string> _openBrowserSite;

    private readonly Label _hereLabel;
    private readonly VBoxContainer _venues;
    private GameStateDto? _state;

    /// <summary>
    /// The map is added as a child of the right pane, so it becomes part of this control's tree.
    /// The callbacks are stored and invoked later from button handlers.
    /// </summary>
    public CityApp(Action<string> submit, Action<string> openApp, Action<string> openBrowserSite, CityMapView map)
    {
        _submit = submit;
        _openApp = openApp;
        _openBrowserSite = openBrowserSite;

        var layout = new HSplitContainer();
        layout.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(layout);

        // left: venue actions for the current location
        var left = new VBoxContainer { CustomMinimumSize = new Vector2(260, 0) };
        left.AddThemeConstantOverride("separation", 5);
        _hereLabel = new Label { Text = "Hier:" };
        _hereLabel.AddThemeColorOverride("font_color", new Color("57e0a8"));
        _hereLabel.AddThemeFontSizeOverride("font_size", 14);
        left.AddChild(_hereLabel);
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        _venues = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _venues.AddThemeConstantOverride("separation", 5);
        scroll.AddChild(_venues);
        left.AddChild(scroll);
        layout.AddChild(left);

        // right: the city map
        var right = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        map.SizeFlagsVertical = SizeFlags.ExpandFill;
        right.AddChild(map);
        var hint = new Label { Text = "Klicke einen Ort auf der Karte, um dorthin zu reisen." };
        hint.AddThemeColorOverride("font_color", new Color("5f7d74"));
        hint.AddThemeFontSizeOverride("font_size", 11);
        right.AddChild(hint);
        layout.AddChild(right);
    }

    public void Refresh(GameStateDto state)
    {
        _state = state;
        var me = PlayerLocator.Me(state);
        // When the player can't be found, Refresh returns early, so the label and the buttons from
        // the previous refresh stay as they were.
        if (me == null) return;
        var location = state.Locations.FirstOrDefault(l => l.Id == me.LocationId);
        var secure = state.SecureLocations.Contains(me.LocationId);
        // If no location entry matches, the raw location id is shown instead of a name.
        _hereLabel.Text = "Hier: " + (location?.Name ?? me.LocationId) + (secure ? "  · sicherer Uplink" : "");

        // QueueFree defers deletion to the end of the frame, so the old cards leave only after the
        // new ones are added. The list is rebuilt from scratch on every refresh.
        foreach (var child in _venues.GetChildren()) child.QueueFree();

        // The uplink button always comes first and always submits "uplink". Only its label
        // reflects whether the location is secure.
        var uplink = new Button { Text = secure ? "Sicheren Uplink herstellen" : "Uplink herstellen (Zugangspunkt)" };
        uplink.Pressed += () => _submit("uplink");
        _venues.AddChild(uplink);

        // Only venues and buildings whose LocationId equals the player's location get a card.
        foreach (var venue in state.Venues.Where(v => v.LocationId == me.LocationId))
            _venues.AddChild(VenueCard(venue));

        foreach (var building in state.Buildings.Where(b => b.LocationId == me.LocationId))
        {
            var panel = Card();
            var box = new VBoxContainer();
            var name = new Label { Text = "🏢 " + building.Name + (building.FullyBreached ? " ✓" : "") };
            name.AddThemeColorOverride("font_color", new Color("e8f6ef"));
            box.AddChild(name);
            var layers = new Label
            {
                Text = building.FullyBreached ? "Zugang offen" : $"{building.Layers.Count(l => l.Defeated)}/{building.Layers.Count} Schichten überwunden",
            };
            layers.AddThemeColorOverride("font_color", new Color("7f9a92"));
            layers.AddThemeFontSizeOverride("font_size", 11);
            box.AddChild(layers);
            var breach = new Button { Text = "Einbrechen (Gebäude-App)" };
            // Every building's button opens the same app by name and passes no building identity.
            breach.Pressed += () => _openApp("Gebäude");
            box.AddChild(breach);
            panel.AddChild(box);
            _venues.AddChild(panel);
        }
    }

    private PanelContainer VenueCard(VenueDto venue)
    {
        var panel = Card();
        var box = new VBoxContainer();
        var name = new Label { Text = venue.Name };
        name.AddThemeColorOverride("font_color", new Color("8fd0ff"));
        box.AddChild(name);
        var detail = new Label { Text = venue.Detail };
        detail.AddThemeColorOverride("font_color", new Color("7f9a92"));
        detail.AddThemeFontSizeOverride("font_size", 11);
        detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(detail);

        var action = new Button();
        // Kind is matched exactly and is case-sensitive. Any other kind gets a generic button with
        // no Pressed handler, so pressing it does nothing.
        switch (venue.Kind)
        {
            case "HardwareShop": action.Text = "Laden öffnen"; action.Pressed += () => _openBrowserSite("hardware.onion"); break;
            case "SoftwareShop": action.Text = "Laden öffnen"; action.Pressed += () => _openBrowserSite("software.onion"); break;
            case "Fence": action.Text = "Ausrüstung kaufen"; action.Pressed += () => _openBrowserSite("gear.onion"); break;
            case "Contact": action.Text = "Kontakte öffnen"; action.Pressed += () => _openApp("Kontakte"); break;
            default: action.Text = "Öffnen"; break;
        }
        box.AddChild(action);
        panel.AddChild(box);
        return panel;
    }

    private static PanelContainer Card()
    {
        var panel = new PanelContainer();
        // Each card gets its own StyleBoxFlat, so no style object is shared between cards.
        var style = new StyleBoxFlat
        {
            BgColor = new Color("0c141c"),
            BorderColor = new Color("183a30"),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 5, ContentMarginBottom = 5,
        };
        panel.AddThemeStyleboxOverride("panel", style);
        return panel;
    }
}
