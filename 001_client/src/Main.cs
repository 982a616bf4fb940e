/*
 * Runs the client's main scene. It first shows the main menu, and choosing new game, co-op or
 * continue builds a game, wraps it in an authoritative co-op session with a local client, frees
 * the menu and builds the desktop. Windows never change the game directly: they pass text commands
 * to Submit, and each snapshot or delta from the client arrives in OnMessage, which stores the
 * state and refreshes every opened app before Present updates the launcher, guide, LiveOp strip
 * and task manager. Apps are built lazily by Open through Factory, and _Process writes the game to
 * the save file whenever the engine has reported a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Die Hauptszene: erst das Hauptmenü, dann der Desktop. Der Starter zeigt die Apps von PlaySpace, die Fenster
/// schicken ihre Befehle an den lokalen Koop-Client und bekommen jeden Stand zurück; dazu die Overlays.
/// </summary>
public partial class Main : Control
{
    /// <summary>
    /// The game is written here from _Process after every engine change, and it is read back only
    /// when the menu's continue action is chosen.
    /// </summary>
    private const string SavePath = "user://savegame.json";
    /// <summary>
    /// Passed as the alias to GameFactory.CreateNewGame for both the single-player and the co-op
    /// start.
    /// </summary>
    private const string Alias = "Neo";

    private readonly AccessibilitySettings _access = new();
    private readonly ContactBook _contacts = new();
    private readonly EntrySession _entry = new();
    /// <summary>
    /// Each opened app, by launcher name, with a closure that refreshes it from the current _state,
    /// _board and _presence; Open fills it on first use.
    /// </summary>
    private readonly Dictionary<string, (Control View, Action Refresh)> _apps = new();
    /// <summary>
    /// Launcher buttons by app name, kept so Present can switch each button between flat and normal
    /// as apps are revealed.
    /// </summary>
    private readonly Dictionary<string, Button> _launcher = new();
    /// <summary>
    /// Holds the view of every opened app; Open keeps only the front one visible.
    /// </summary>
    private readonly VBoxContainer _window = new() { SizeFlagsVertical = SizeFlags.ExpandFill };
    private readonly GuideStrip _guide = new();
    private readonly TaskManagerOverlay _tasks = new();
    private LiveOpStrip _liveOp = null!;
    private MainMenuView _menu = null!;
    /// <summary>
    /// Stays null until Start runs, which is why _Process checks it before polling or saving.
    /// </summary>
    private LocalCoopClient? _client;
    /// <summary>
    /// Null until the first snapshot or delta that carries a state; the refresh closures use
    /// _state! because Open and OnMessage only refresh once it is set.
    /// </summary>
    private GameStateDto? _state;
    private CollaborationDto? _board;
    private IReadOnlyList<PlayerPresence> _presence = Array.Empty<PlayerPresence>();
    private GuideCard? _card;
    /// <summary>
    /// Name of the app shown in front, used by Present to decide where the guide card goes and
    /// which notice the LiveOp strip gets.
    /// </summary>
    private string _front = "";
    /// <summary>
    /// Set by the engine's Changed event and cleared in _Process, so any number of changes within
    /// one frame lead to a single write.
    /// </summary>
    private bool _unsaved;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        ArtStore.Bind(_access);
        // An empty account string becomes null for the co-op game; when no save file exists, null
        // is passed in place of the continue action.
        _menu = new MainMenuView(() => Start(GameFactory.CreateNewGame(Alias)),
            (_, account) => Start(GameFactory.CreateNewGame(Alias, account.Length > 0 ? account : null), coop: true),
            FileAccess.FileExists(SavePath) ? () => Start(SaveGames.Restore(ReadSave())) : null, new MenuPrefs());
        AddChild(_menu);
        var updates = new UpdateChecker(); // hängt am Menü: das Banner gibt es nur, solange es zu sehen ist
        updates.UpdateAvailable += _menu.ShowUpdate;
        _menu.AddChild(updates);
        updates.Check();
    }

    public override void _Process(double delta)
    {
        // Once a game runs, the client is polled every frame with the frame time.
        _client?.Poll(delta);
        if (!_unsaved || _client is null) return;
        // The flag is cleared before the write, so if the file cannot be opened nothing is stored
        // until the engine changes again.
        _unsaved = false;
        using var file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Write);
        file?.StoreString(SaveGames.Serialize(_client.AuthoritativeState));
    }

    private static string ReadSave()
    {
        using var file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Read);
        // Gives an empty string when the file cannot be opened.
        return file?.GetAsText() ?? "";
    }

    private void Start(GameState game, bool coop = false)
    {
        // The OR keeps co-op on for a restored game that already had it, even when this start
        // passes false.
        game.CoopEnabled |= coop;
        var engine = new GameEngine(game);
        engine.Changed += () => _unsaved = true;
        var session = new AuthoritativeCoopSession(engine, game.PrimaryPlayerId, game.Primary.Alias);
        // Aktiv ist das erste Mod-Profil (nach Namen); ohne Profil läuft das Spiel ohne Mods.
        var mods = new GodotModLoader();
        var profiles = mods.LoadProfilesFile();
        if (profiles.Names.FirstOrDefault() is { } profile)
            session.SetActiveMods(mods.LoadProfile(profiles, profile).Where(result => result.Loaded).Select(result => result.Id));
        _client = new LocalCoopClient(session, game.PrimaryPlayerId);
        // Set before any app is built, so PlayerLocator.Me in Present and in the map views
        // resolves this client's player.
        PlayerLocator.LocalPlayerId = _client.LocalPlayerId;
        _client.MessageReceived += OnMessage;
        // Freeing the menu also frees the update checker that was added as its child.
        _menu.QueueFree();

        var desktop = new VBoxContainer();
        desktop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var launcher = new HFlowContainer();
        foreach (var (group, names) in PlaySpace.LauncherGroups.Concat(PlaySpace.MenuGroups))
        {
            launcher.AddChild(new Label { Text = group });
            // A name gets a launcher button only when Factory can build an app for it, so unknown
            // names are left out.
            foreach (var name in names.Where(name => Factory(name) is not null))
            {
                var button = _launcher[name] = new Button { Text = name };
                if (PlaySpace.IsLegacyOnlinePath(name)) button.TooltipText = PlaySpace.LegacyOnlineHint(name);
                button.Pressed += () => Open(name);
                launcher.AddChild(button);
            }
        }
        desktop.AddChild(launcher);
        _guide.Continue += GuideNext;
        _guide.Skip += GuideSkip;
        _guide.Repeat += GuideRepeat;
        desktop.AddChild(_guide);
        desktop.AddChild(_window);
        desktop.AddChild(_liveOp = new LiveOpStrip(() => Open("Einsatz")));
        AddChild(desktop);
        AddChild(_tasks);
        if (!TutorialOverlay.AlreadySeen) AddChild(new TutorialOverlay());
        // Polling once before opening Einsatz means that any state delivered by this poll is
        // already in _state when the first app is built and refreshed.
        _client.Poll(0);
        Open("Einsatz");
    }

    /// <summary>Die App-Klasse hinter einem Namen des Starters (null: keine), mit ihren Rückrufen.</summary>
    private Func<(Control View, Action Refresh)>? Factory(string name) => name switch
    {
        "Einsatz" => () =>
        {
            // Einsatz and Rig also bind the three guide actions, so buttons on their in-app guide
            // card run the same handlers as the guide strip.
            var app = new OperationsApp(Submit, Open, _access);
            app.BindGuide(GuideNext, GuideSkip, GuideRepeat);
            return Keep(app, a => a.Refresh(_state!, _board));
        },
        "Netzkarte" => () => Keep(new DiscoveryMapApp(Submit, Open, _access), a => a.Refresh(_state!, _board)),
        "Rig" => () =>
        {
            var app = new RigApp(Submit, Open);
            app.BindGuide(GuideNext, GuideSkip, GuideRepeat);
            return Keep(app, a => a.Refresh(_state!));
        },
        "Mail" => () => Keep(new MailThreadView(Submit, Open), a => a.Refresh(_state)),
        nameof(MailApp) => () => Keep(new MailApp(AddContact, AcceptJob), a => a.Refresh(_state!)),
        "Dateien" => () => Keep(new FileBrowserApp(Submit), a => a.Refresh(_state!)),
        "Browser" => () => Keep(new BrowserApp(Submit, AddContact), a => a.Refresh(_state!)),
        "Crew" => () => Keep(new CrewApp(Submit), a => a.Refresh(_state!, _board, _presence)),
        "Bank" => () => Keep(new BankApp(Submit), a => a.Refresh(_state!)),
        "Rack" => () => Keep(new RackApp(Submit), a => a.Refresh(_state!)),
        "Markt" => () => Keep(new MarketApp(Submit), a => a.Refresh(_state!)),
        "Lizenzen" => () => Keep(new LicenseApp(Submit), a => a.Refresh(_state!)),
        "Sammlung" => () => Keep(new SammlungApp(Submit), a => a.Refresh(_state!)),
        "PvP" => () => Keep(new PvpApp(Submit, Open), a => a.Refresh(_state!)),
        "Revier" => () => Keep(new RevierApp(Submit, Open), a => a.Refresh(_state!)),
        "Risiko" => () => Keep(new RisikoApp(Submit), a => a.Refresh(_state!)),
        "Kontakte" => () => Keep(new ContactsApp(_contacts, (n, address) => OpenAs<MailApp>(nameof(MailApp)).ComposeTo(n, address)), a => a.Refresh(_state)),
        "Notepad" => () => Keep(new NotepadApp(), _ => { }),
        "Jobs" => () => Keep(new JobsApp(Submit), a => a.Refresh(_state!)),
        "Stadt" => () => Keep(new CityApp(Submit, Open, site => OpenAs<BrowserApp>("Browser").Show(site),
            new CityMapView(() => _state, () => _board, _access, id => Submit($"travel {id}"))), a => a.Refresh(_state!)),
        "Gebäude" => () => Keep(new BuildingApp(Submit), a => a.Refresh(_state!)),
        "Netzwerk" => () => Keep(new NetworkApp(Submit, new TopologyView(() => _state, () => _board,
            () => PlayerLocator.Me(_state)?.Trace ?? 0, _access)), a => a.Refresh(_state!)),
        _ => null,
    };

    /// <summary>
    /// Captures the typed view, so the refresh closure can call the app's own Refresh overload
    /// without a cast.
    /// </summary>
    private static (Control View, Action Refresh) Keep<T>(T view, Action<T> refresh) where T : Control => (view, () => refresh(view));

    private void AddContact(string name, string address) => _contacts.Add(name, address);

    private void AcceptJob(string jobId) => Submit($"accept {jobId}");

    /// <summary>Holt das Fenster nach vorn; beim ersten Öffnen wird die App gebaut und mit dem letzten Stand gefüllt.</summary>
    private void Open(string name)
    {
        if (!_apps.TryGetValue(name, out var app))
        {
            // A name without a factory leaves the windows and _front unchanged.
            if (Factory(name) is not { } create) return;
            _apps[name] = app = create();
            app.View.SizeFlagsVertical = SizeFlags.ExpandFill;
            _window.AddChild(app.View);
            // Without a state yet, the new app stays empty until the next message refreshes all
            // apps.
            if (_state is not null) app.Refresh();
        }
        // Only the app just opened stays visible; all other opened apps are hidden.
        foreach (var (other, open) in _apps) open.View.Visible = other == name;
        _front = name;
        Present();
    }

    private T OpenAs<T>(string name) where T : Control
    {
        Open(name);
        // The name must belong to an app whose view is a T; for example OpenAs<MailApp>("Browser")
        // throws an InvalidCastException, and a name without a factory throws because Open never
        // added it.
        return (T)_apps[name].View;
    }

    private void Submit(string command)
    {
        // Opened apps show the command as pending first; OnMessage later reports it as confirmed
        // or rejected when the response arrives.
        Feedback(CommandFeedbackKind.Pending, command);
        _client!.Submit(command);
    }

    private void OnMessage(AuthorityMessage message)
    {
        // A snapshot wins over a delta. When a message has neither, the default tuple has a null
        // State, so nothing is refreshed and only the response is handled.
        var view = message.Snapshot is { } snapshot ? (snapshot.State, snapshot.Board, snapshot.Players)
            : message.Delta is { } delta ? (delta.State, delta.Board, delta.Players) : default;
        if (view.State is not null)
        {
            (_state, _board, _presence) = view;
            foreach (var app in _apps.Values) app.Refresh();
            Present();
        }
        if (message.Response is { } response)
            Feedback(response.Accepted ? CommandFeedbackKind.Confirmed : CommandFeedbackKind.Rejected,
                response.Accepted ? string.Join(" ", response.Lines ?? Array.Empty<string>()) : response.Error ?? "");
    }

    private void Feedback(CommandFeedbackKind kind, string text)
    {
        // Only opened Operations, Rig, Rack and Sammlung apps show command feedback; other app
        // types ignore it.
        foreach (var (view, _) in _apps.Values)
        {
            switch (view)
            {
                case OperationsApp app: app.NoteFeedback(kind, text); break;
                case RigApp app: app.NoteFeedback(kind, text); break;
                case RackApp app: app.NoteFeedback(kind, text); break;
                case SammlungApp app: app.NoteFeedback(kind, text); break;
            }
        }
    }

    /// <summary>
    /// Holds the current card's key, or an empty key when no card is shown.
    /// </summary>
    private void GuideNext() => Guide(() => _entry.Hold(_card?.Key ?? ""));

    private void GuideSkip() => Guide(_entry.Close);

    private void GuideRepeat() => Guide(_entry.Repeat);

    private void Guide(Action step)
    {
        // Present runs after each guide step, so the next card is computed from the session's new
        // position.
        step();
        Present();
    }

    /// <summary>Starter, Anleitung, LiveOp-Leiste und Task-Manager nach dem letzten Stand.</summary>
    private void Present()
    {
        var me = PlayerLocator.Me(_state);
        // Without a local player in the state, launcher, guide, LiveOp strip and task manager keep
        // their previous look.
        if (me is null) return;
        var revealed = PlaySpace.RevealedApps(me, _state).Concat(PlaySpace.MenuRevealed(me) ? PlaySpace.MenuApps : []).ToHashSet();
        // Noch nicht freigelegte Apps bleiben erreichbar, nur zurückgenommen (flach).
        foreach (var (name, button) in _launcher) button.Flat = !revealed.Contains(name);
        _card = _entry.Present(_state!, me);
        // && binds tighter than ||: the app shows the card itself when Einsatz is in front, or
        // when Rig is in front and the card is anchored at the Rig. For example, a Rig-anchored
        // card with Mail in front goes to the strip.
        var inApp = _front == "Einsatz" || _front == "Rig" && _card?.Anchor == GuideAnchor.Rig;
        // The strip gets null while the front app shows the card itself, so the card does not
        // appear twice.
        _guide.Present(inApp ? null : _card, _access.ReducedMotion, false);
        foreach (var (view, _) in _apps.Values)
        {
            // Each opened Operations and Rig app receives the card, even when it is hidden behind
            // another window.
            if (view is OperationsApp operations) operations.ShowGuide(_card!, _access.ReducedMotion, false);
            if (view is RigApp rig) rig.ShowGuide(_card, _access.ReducedMotion, false);
        }
        _liveOp.Present(LiveOpNotice.Of(_state!, me, LiveOpNotice.IsAdminApp(_front)), _access);
        // Each process becomes a row of kind Proc with RAM multiplied by 1024 and its remaining
        // ticks shown in seconds, and its kill button submits stop with the process id; the totals
        // are the summed process RAM and the rig's RAM, both scaled by 1024.
        _tasks.Refresh(me.Processes.Select(p => new ProcRow(p.Label, "Proc", p.CpuLoad, p.RamLoad * 1024, $"{p.EtaTicks}s",
            () => Submit($"stop {p.Id}"))).ToList(), me.Processes.Sum(p => p.RamLoad) * 1024, me.Ram * 1024);
    }
}
