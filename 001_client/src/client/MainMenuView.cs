/*
 * Builds the whole main menu in code as a full-screen Godot control: a dark background, the rain
 * effect, a centred column of menu buttons, a hidden update banner and two hidden overlays for
 * settings and online login. The owner supplies callbacks for solo, continue and online, and the
 * menu only reports choices through them. The login overlay posts JSON to the auth service and,
 * once the reply says ok, passes the token and account id to the online callback. The banner
 * appears only after ShowUpdate is called, and its button then drives a SelfUpdater child.
 */
using System;
using Godot;

namespace BlackHatCity.Client;

/// <summary>Hauptmenü: Fortsetzen / Solo / Online / Einstellungen / Beenden.</summary>
public partial class MainMenuView : Control
{
    /// <summary>
    /// Callbacks are stored once and never replaced; only _onContinue is allowed to be null, which
    /// hides the continue button.
    /// </summary>
    private readonly Action _onSolo;
    private readonly Action<string, string> _onOnline; // token, accountId
    private readonly Action _onContinue; // Letztes Save wiederaufnehmen
    /// <summary>
    /// The same MenuPrefs instance is handed to MatrixRain, so the settings checkboxes change the
    /// object the rain reads.
    /// </summary>
    private readonly MenuPrefs _prefs;
    private readonly PanelContainer _updateBanner;
    private readonly Label _updateLabel;
    /// <summary>
    /// The button starts with no handler, so pressing it does nothing until ShowUpdate attaches
    /// one.
    /// </summary>
    private Button _updateButton;
    private Control _settings, _login;
    private LineEdit _email, _password;
    private Label _loginError;
    private const string LastEmailPath = "user://last_email.txt";
    /// <summary>
    /// Set while a self-update runs so a second press cannot start a second updater.
    /// </summary>
    private bool _updating;

    // Base-URL des Auth-Services.
    public static string AuthBase => OS.GetEnvironment("HACKERCITY_AUTH_URL") is { Length: > 0 } url ? url : "https://hackercity.example/auth";

    /// <summary>
    /// Children are added in drawing order, and Godot draws later children on top: background,
    /// rain, menu column, banner, then the settings and login overlays. The overlays therefore
    /// cover everything else when visible. The button lambdas read _settings and _login only when
    /// pressed, which is why BuildSettings and BuildLogin must still run at the end of this
    /// constructor.
    /// </summary>
    public MainMenuView(Action onSolo, Action<string, string> onOnline, Action onContinue, MenuPrefs prefs)
    {
        _onSolo = onSolo;
        _onOnline = onOnline;
        _onContinue = onContinue;
        _prefs = prefs;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var bg = new ColorRect { Color = new Color("04070c") };
        bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(bg);

        AddChild(new MatrixRain(prefs) { Name = "Rain" });

        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        center.MouseFilter = MouseFilterEnum.Ignore; // Klicks durchlassen
        AddChild(center);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        center.AddChild(box);

        var title = new Label { Text = "HACKER CITY", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeColorOverride("font_color", new Color("57e0a8"));
        title.AddThemeColorOverride("font_outline_color", new Color("0a3a2c"));
        title.AddThemeConstantOverride("outline_size", 6);
        title.AddThemeFontSizeOverride("font_size", 64);
        // Orbitron als „Cyber"-Display-Schrift
        var cyberFont = CyberFont();
        // Without the font file the title keeps the default theme font and normal letter spacing.
        if (cyberFont != null)
        {
            title.AddThemeFontOverride("font", cyberFont);
            title.AddThemeConstantOverride("letter_spacing", 4);
        }
        box.AddChild(title);

        var sub = new Label { Text = "Brich ein. Zieh Daten. Verwisch die Spur. — Ein kooperativer Hacking-Simulator.", HorizontalAlignment = HorizontalAlignment.Center };
        sub.AddThemeColorOverride("font_color", new Color("8fb3a8"));
        sub.AddThemeFontSizeOverride("font_size", 16);
        box.AddChild(sub);

        box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 20) }); // Abstand

        // A null continue callback means there is nothing to resume, so the button is left out
        // instead of shown disabled.
        if (_onContinue != null)
        {
            box.AddChild(MenuButton("⏵  FORTSETZEN", "ffd478", () => _onContinue()));
        }

        box.AddChild(MenuButton("▶  SOLO SPIELEN", "57e0a8", () => _onSolo()));
        // Online and settings only reveal their prebuilt overlays; nothing is created on click.
        box.AddChild(MenuButton("🌐  ONLINE SPIELEN", "8fd0ff", () => _login.Visible = true));
        box.AddChild(MenuButton("⚙  EINSTELLUNGEN", "9fc7ba", () => _settings.Visible = true));
        // Quitting goes through the scene tree, so it only works once this control has been added
        // to a tree.
        box.AddChild(MenuButton("✕  BEENDEN", "ff8a6a", () => GetTree().Quit()));

        var version = new Label { Text = "v" + UpdateChecker.LocalVersion() + "  ·  hackercity.example", HorizontalAlignment = HorizontalAlignment.Center };
        version.AddThemeColorOverride("font_color", new Color("3f5f56"));
        version.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 16) });
        box.AddChild(version);

        // Update-Banner (oben, nur wenn eine neuere Version gemeldet wird)
        _updateBanner = new PanelContainer { Visible = false };
        // TopWide anchors the banner across the top edge, and the 200-pixel side offsets keep it
        // narrower than the window.
        _updateBanner.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
        _updateBanner.OffsetTop = 14; _updateBanner.OffsetLeft = 200; _updateBanner.OffsetRight = -200;
        _updateBanner.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("11291f"), BorderColor = new Color("57e0a8"),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 8, ContentMarginBottom = 8,
            CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5,
        });
        var banner = new HBoxContainer();
        _updateLabel = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        _updateLabel.AddThemeColorOverride("font_color", new Color("9fe0c0"));
        banner.AddChild(_updateLabel);
        _updateButton = new Button { Text = "⬇ Herunterladen" };
        banner.AddChild(_updateButton);
        _updateBanner.AddChild(banner);
        AddChild(_updateBanner);

        BuildSettings();
        BuildLogin();
    }

    /// <summary>
    /// Builds the login overlay hidden, with a dimmed full-screen backdrop that also sits over the
    /// menu buttons. Both action buttons read the two text fields at press time.
    /// </summary>
    private void BuildLogin()
    {
        _login = new Control { Visible = false };
        _login.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var dim = new ColorRect { Color = new Color("02050a", 0.85f) };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _login.AddChild(dim);

        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        panel.CustomMinimumSize = new Vector2(440, 0);
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("0a1119"), BorderColor = new Color("2f7a64"),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            ContentMarginLeft = 22, ContentMarginRight = 22, ContentMarginTop = 18, ContentMarginBottom = 18,
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
        });
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);

        var heading = new Label { Text = "ONLINE — ANMELDEN" };
        heading.AddThemeColorOverride("font_color", new Color("8fd0ff"));
        heading.AddThemeFontSizeOverride("font_size", 20);
        box.AddChild(heading);

        var hint = new Label { Text = "Name + Passwort — dein Fortschritt wird am Account gespeichert. Deine In-Game-Mail wird name@meridian.onion.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        hint.AddThemeColorOverride("font_color", new Color("7f9a92"));
        hint.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(hint);

        // The name field is pre-filled from the last saved entry, or left empty when nothing was
        // saved.
        _email = new LineEdit { PlaceholderText = "Name", Text = LoadLastEmail() };
        box.AddChild(_email);
        _password = new LineEdit { PlaceholderText = "Passwort", Secret = true };
        box.AddChild(_password);

        _loginError = new Label { Text = "" };
        _loginError.AddThemeColorOverride("font_color", new Color("ff6a7a"));
        _loginError.AddThemeFontSizeOverride("font_size", 12);
        _loginError.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(_loginError);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var login = new Button { Text = "Einloggen", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Login passes false, so a successful reply goes straight to the online callback.
        login.Pressed += () => Auth("/login", false);
        row.AddChild(login);
        var register = new Button { Text = "Registrieren", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Register passes true, which makes a successful registration run a login with the same
        // name and password.
        register.Pressed += () => Auth("/register", true);
        row.AddChild(register);
        box.AddChild(row);

        var back = new Button { Text = "Zurück" };
        back.Pressed += () => _login.Visible = false;
        box.AddChild(back);

        panel.AddChild(box);
        _login.AddChild(panel);
        AddChild(_login);
    }

    // --- Letzte E-Mail lokal merken (damit man keinen Tippfehler tippen muss) ---

    private static string LoadLastEmail()
    {
        try
        {
            using var f = FileAccess.Open(LastEmailPath, FileAccess.ModeFlags.Read);
            // Open returns null when the file is missing, so the null-conditional and the
            // empty-string fallback cover a first start. Trim drops stray whitespace or a trailing
            // newline.
            return f?.GetAsText().Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Write mode replaces the previous content. Any failure is swallowed, because remembering the
    /// name is only a convenience.
    /// </summary>
    private static void SaveLastEmail(string email)
    {
        try
        {
            using var f = FileAccess.Open(LastEmailPath, FileAccess.ModeFlags.Write);
            f?.StoreString(email);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sends one auth request per call, each through its own HttpRequest child that is freed in the
    /// callback or at once if the request cannot start. The "…" text shows that a request is
    /// pending until the reply replaces it.
    /// </summary>
    private void Auth(string path, bool autoLoginAfter)
    {
        _loginError.Text = "…";
        var email = _email.Text.Trim();
        var password = _password.Text;
        // The name is saved before the server answers, so a rejected login still remembers it.
        if (email.Length > 0)
        {
            SaveLastEmail(email);
        }

        var req = new HttpRequest();
        AddChild(req);
        req.RequestCompleted += (_, code, _, body) =>
        {
            // The node is freed first so that every return path below releases it.
            req.QueueFree();
            Godot.Collections.Dictionary data;
            try
            {
                // A body that is not valid JSON, such as an HTML error page, is reported as a
                // server error when the conversion throws.
                data = Json.ParseString(System.Text.Encoding.UTF8.GetString(body)).AsGodotDictionary();
            }
            catch
            {
                _loginError.Text = "Serverfehler.";
                return;
            }

            // Success needs an "ok" key that is true. Otherwise the server's "error" text is
            // shown, or the status code, for example "Fehler (500).".
            if (!data.TryGetValue("ok", out var ok) || !ok.AsBool())
            {
                _loginError.Text = data.TryGetValue("error", out var e) ? e.AsString() : $"Fehler ({code}).";
                return;
            }

            // The nested call passes false, so the second pass, a login, cannot start another
            // login and falls through to the token handling.
            if (path == "/register" && autoLoginAfter)
            {
                // nach Registrierung direkt einloggen
                Auth("/login", false);
                return;
            }

            // Missing token or accountId keys become empty strings rather than failing, so the
            // callback can receive "".
            var token = data.TryGetValue("token", out var t) ? t.AsString() : "";
            var accountId = data.TryGetValue("accountId", out var a) ? a.AsString() : "";
            _loginError.Text = "";
            _onOnline(token, accountId);
        };
        // The name from the first field is sent under the key "email".
        var payload = Json.Stringify(new Godot.Collections.Dictionary { { "email", email }, { "password", password } });
        var err = req.Request(AuthBase + path, new[] { "Content-Type: application/json" }, HttpClient.Method.Post, payload);
        // When Request fails to start, RequestCompleted never fires, so the node is freed here and
        // the error is shown directly.
        if (err != Error.Ok)
        {
            req.QueueFree();
            _loginError.Text = "Verbindung fehlgeschlagen.";
        }
    }

    /// <summary>Neue Version gemeldet — Banner einblenden.</summary>
    public void ShowUpdate(string version, string url)
    {
        // Shows both versions in the banner text, for example "Update verfügbar: v1.3 — dein
        // Client ist v1.2.".
        _updateLabel.Text = $"Update verfügbar: v{version} — dein Client ist v{UpdateChecker.LocalVersion()}.";
        _updateButton.Text = "⬇ Aktualisieren";
        _updateButton.Pressed += () => StartSelfUpdate(url);
        _updateBanner.Visible = true;
    }

    /// <summary>Startet das Selbst-Update; bei Fehler führt der Button zur Download-Seite.</summary>
    private void StartSelfUpdate(string fallbackUrl)
    {
        // The _updating guard together with the disabled button keeps a single SelfUpdater alive
        // at a time.
        if (_updating)
        {
            return;
        }

        _updating = true;
        _updateButton.Disabled = true;
        var updater = new SelfUpdater();
        AddChild(updater);
        // Status messages from the updater overwrite the banner text live.
        updater.Status += text => _updateLabel.Text = text;
        // On failure the button is enabled again and relabelled, and pressing it opens the given
        // download URL, or the project site when that URL is blank.
        updater.Failed += text =>
        {
            _updateLabel.Text = "Update: " + text;
            _updateButton.Disabled = false;
            _updating = false;
            _updateButton.Text = "⬇ Zur Download-Seite";
            _updateButton.Pressed += () => OS.ShellOpen(string.IsNullOrWhiteSpace(fallbackUrl) ? "https://hackercity.example" : fallbackUrl);
        };
        updater.Start();
    }

    /// <summary>
    /// Builds the settings overlay hidden. Volume and window mode go straight to the engine
    /// servers, while the CRT and reduced-motion toggles write into the shared MenuPrefs.
    /// </summary>
    private void BuildSettings()
    {
        _settings = new Control { Visible = false };
        _settings.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var dim = new ColorRect { Color = new Color("02050a", 0.85f) };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _settings.AddChild(dim);

        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        panel.CustomMinimumSize = new Vector2(460, 0);
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("0a1119"), BorderColor = new Color("1f5a4c"),
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            ContentMarginLeft = 20, ContentMarginRight = 20, ContentMarginTop = 16, ContentMarginBottom = 16,
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
        });
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 12);

        var title = new Label { Text = "EINSTELLUNGEN" };
        title.AddThemeColorOverride("font_color", new Color("57e0a8"));
        title.AddThemeFontSizeOverride("font_size", 20);
        box.AddChild(title);

        box.AddChild(Label2("Master-Lautstärke"));
        // The slider is linear from 0 to 1 in steps of 0.01.
        var slider = new HSlider { MinValue = 0, MaxValue = 1, Step = 0.01, Value = 0.8 };
        // Bus 0 is Godot's master bus. Values at or below 0.001 become -60 dB because the
        // linear-to-dB conversion of 0 is negative infinity. For example, 0.5 gives about -6 dB.
        slider.ValueChanged += v => AudioServer.SetBusVolumeDb(0, v <= 0.001 ? -60f : Mathf.LinearToDb((float)v));
        box.AddChild(slider);

        // The checkbox starts from the real current window mode, not from a stored preference.
        var full = new CheckBox { Text = "Vollbild", ButtonPressed = DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Fullscreen };
        // Turning fullscreen off switches to a maximized window, not a smaller windowed size.
        full.Toggled += on => DisplayServer.WindowSetMode(on ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Maximized);
        box.AddChild(full);
        var crt = new CheckBox { Text = "CRT-Effekt (Scanlines)", ButtonPressed = _prefs.Crt };
        crt.Toggled += on => _prefs.Crt = on;
        box.AddChild(crt);
        var reduced = new CheckBox { Text = "Reduzierte Bewegung", ButtonPressed = _prefs.ReducedMotion };
        reduced.Toggled += on => _prefs.ReducedMotion = on;
        box.AddChild(reduced);

        box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });
        var back = new Button { Text = "Zurück" };
        back.Pressed += () => _settings.Visible = false;
        box.AddChild(back);

        panel.AddChild(box);
        _settings.AddChild(panel);
        AddChild(_settings);
    }

    /// <summary>
    /// Plain caption label in the muted settings colour.
    /// </summary>
    private static Label Label2(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeColorOverride("font_color", new Color("9fc7ba"));
        return label;
    }

    /// <summary>
    /// Static cache shared by all instances. It stays null when the font could not be loaded.
    /// </summary>
    private static Font _cyberFont;
    /// <summary>
    /// Set before the load attempt so that a missing or broken file is tried only once per process.
    /// </summary>
    private static bool _cyberTried;

    /// <summary>Orbitron aus res://fonts als Font; es wird nur einmal versucht zu laden.</summary>
    private static Font CyberFont()
    {
        if (_cyberTried)
        {
            return _cyberFont;
        }

        _cyberTried = true;
        try
        {
            var bytes = FileAccess.GetFileAsBytes("res://fonts/Orbitron.ttf");
            // An empty or missing file leaves the cache null, and callers then keep the default
            // font.
            if (bytes != null && bytes.Length > 0)
            {
                _cyberFont = new FontFile { Data = bytes };
            }
        }
        catch
        {
            _cyberFont = null;
        }

        return _cyberFont;
    }

    /// <summary>
    /// Builds a wide, left-aligned menu button whose text and left border share the given hex
    /// colour. The hover style also serves as the pressed style and only widens the border from 3
    /// to 5 pixels and brightens the background.
    /// </summary>
    private static Button MenuButton(string text, string color, Action pressed)
    {
        var b = new Button { Text = text, CustomMinimumSize = new Vector2(360, 46) };
        b.AddThemeColorOverride("font_color", new Color(color));
        // Display-Schrift für die Menüpunkte
        var cyber = CyberFont();
        if (cyber != null)
        {
            b.AddThemeFontOverride("font", cyber);
        }
        b.AddThemeColorOverride("font_hover_color", new Color("ffffff"));
        b.AddThemeFontSizeOverride("font_size", 20);
        var normal = new StyleBoxFlat
        {
            BgColor = new Color("0a1620", 0.85f), BorderColor = new Color(color), BorderWidthLeft = 3,
            ContentMarginLeft = 16, ContentMarginTop = 8, ContentMarginBottom = 8,
            CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4,
        };
        var hover = new StyleBoxFlat
        {
            BgColor = new Color("12303f", 0.95f), BorderColor = new Color(color), BorderWidthLeft = 5,
            ContentMarginLeft = 16, ContentMarginTop = 8, ContentMarginBottom = 8,
            CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4,
        };
        b.AddThemeStyleboxOverride("normal", normal);
        b.AddThemeStyleboxOverride("hover", hover);
        b.AddThemeStyleboxOverride("pressed", hover);
        b.Alignment = HorizontalAlignment.Left;
        // The caller's action is wired directly to Pressed, so it runs on every click with no
        // guard against repeats.
        b.Pressed += pressed;
        return b;
    }
}
