/*
 * Renders a desktop-style file browser inside a Godot Control. It switches between a fixed local
 * directory tree and the file list of the node the local player is connected to. The constructor
 * builds the widget tree once. Refresh stores the latest GameStateDto, updates the remote toggle
 * and the storage badge, then calls Rebuild. Rebuild chooses the local grid or the remote list
 * from _remote and from whether the connected node appears in the state. Local navigation only
 * changes _path and rebuilds, while remote rows turn dropped tool chips into command strings for
 * the submit callback.
 */
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client
{
    /// <summary>
    /// Datei-Explorer im Mockup-Stil: Pfadleiste, Speicher-Badge, Spalten
    /// Name/Size/Type/E/C/Date, dazu eine Remote-Ansicht, sobald eine
    /// Verbindung steht.
    ///
    /// In der Remote-Ansicht zieht man ein Werkzeug auf eine Datei
    /// (Download, Decrypt, Delete) oder den Log-Deleter auf die Logs. Das
    /// Ziehen ist eine Komfortgeste: dasselbe Kommando tippt man sonst im
    /// Terminal von Hand.
    /// </summary>
    public partial class FileBrowserApp : Control
    {
        private readonly Label _pathLabel;
        private readonly Label _storageLabel;
        private readonly ColorRect _storageBar;
        private readonly ScrollContainer _localScroll;
        /// <summary>
        /// Six-column grid: every row (Header calls, file rows, SpanRow) must add exactly six
        /// cells, or all later cells shift into the wrong columns.
        /// </summary>
        private readonly GridContainer _grid;
        private readonly VBoxContainer _remoteView;
        private readonly Button _remoteToggle;

        // Das lokale Dateisystem ist fest vorgegeben und für jeden Rechner gleich.
        private static readonly Dictionary<string, (string name, string type, int size, bool dir)[]> LocalTree =
            new()
            {
                ["c:\\"] = new[]
                {
                    ("documents", "[DIR]", 0, true), ("programs", "[DIR]", 0, true),
                    ("notes", "[DIR]", 0, true), ("downloads", "[DIR]", 0, true),
                    ("autoexec.bat", ".bat", 12, false), ("config.sys", ".sys", 6, false),
                },
                ["c:\\documents\\"] = new[]
                {
                    ("readme.txt", ".txt", 2, false), ("meridian_karte.png", ".png", 340, false),
                },
                ["c:\\programs\\"] = new[]
                {
                    ("scanner.exe", ".exe", 48, false), ("cracker.exe", ".exe", 72, false),
                    ("wiper.exe", ".exe", 22, false),
                },
                ["c:\\notes\\"] = System.Array.Empty<(string, string, int, bool)>(),
            };
        /// <summary>
        /// Receives the same command text a user would type in the terminal, for example "download
        /// name" or just "wipe".
        /// </summary>
        private readonly System.Action<string> _submit;

        /// <summary>
        /// Always ends in a backslash so it matches the LocalTree keys and the downloads special
        /// case; GoUp and the directory buttons both keep that form.
        /// </summary>
        private string _path = @"c:\";
        /// <summary>
        /// Mirrors the toggle button; Refresh forces it back to false when the player is no longer
        /// connected.
        /// </summary>
        private bool _remote;
        /// <summary>
        /// Null until the first Refresh; Rebuild reads it through ?. so an early toggle still falls
        /// back to the local view.
        /// </summary>
        private GameStateDto _state;
        private readonly ScrollContainer _remoteScroll;

        public FileBrowserApp(System.Action<string> submit)
        {
            _submit = submit;
            var col = new VBoxContainer();
            col.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(col);
            var bar = new HBoxContainer();
            var up = new Button { Text = "^" };
            up.Pressed += GoUp;
            bar.AddChild(up);
            _pathLabel = new Label { Text = _path, SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
            _pathLabel.AddThemeColorOverride("font_color", new Color("9fe0d0"));
            bar.AddChild(_pathLabel);
            _remoteToggle = new Button { Text = "Remote-System" };
            _remoteToggle.ToggleMode = true;
            _remoteToggle.TooltipText = "Zwischen deiner lokalen Platte und dem verbundenen Remote-System wechseln.";
            // Any toggle change rebuilds immediately instead of waiting for the next Refresh.
            _remoteToggle.Toggled += (on) => { _remote = on; Rebuild(); };
            bar.AddChild(_remoteToggle);
            col.AddChild(bar);

            // Speicher-Badge (Mockup: FILE BROWSER · SPEICHER ▮▮▮ 494/512 MB)
            var storage = new HBoxContainer();
            _storageLabel = new Label { Text = "Speicher …", CustomMinimumSize = new Vector2(300, 0) };
            _storageLabel.AddThemeColorOverride("font_color", new Color("9fc7ba"));
            _storageLabel.AddThemeFontSizeOverride("font_size", 12);
            storage.AddChild(_storageLabel);
            var barTrack = new Panel { CustomMinimumSize = new Vector2(180, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter };
            barTrack.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color("122a24"),
                BorderColor = new Color("1f5a4c"),
                BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            });
            _storageBar = new ColorRect { Color = new Color("57e0a8"), CustomMinimumSize = new Vector2(0, 10) };
            // Width starts at zero; Refresh sets the size from the disk usage ratio.
            _storageBar.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterLeft);
            barTrack.AddChild(_storageBar);
            storage.AddChild(barTrack);
            col.AddChild(storage);
            _localScroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _grid = new GridContainer
            {
                Columns = 6,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            _grid.AddThemeConstantOverride("h_separation", 18);
            _grid.AddThemeConstantOverride("v_separation", 3);
            _localScroll.AddChild(_grid);
            col.AddChild(_localScroll);
            // Starts hidden because the browser opens on the local view; Rebuild flips visibility
            // between the two scroll containers.
            _remoteScroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill, Visible = false };
            _remoteView = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _remoteView.AddThemeConstantOverride("separation", 4);
            _remoteScroll.AddChild(_remoteView);
            col.AddChild(_remoteScroll);
        }

        public void Refresh(GameStateDto state)
        {
            _state = state;
            var me = LocalPlayer();
            var connected = me?.ConnectedTo;
            // Without a connection the toggle is disabled, and an active remote view is cleared
            // first so Rebuild falls back to the local grid.
            _remoteToggle.Disabled = connected == null;
            if (connected == null && _remote) { _remote = false; _remoteToggle.ButtonPressed = false; }
            _remoteToggle.Text = connected == null ? "Remote (nicht verbunden)" : _remote ? "◂ Lokal (c:\\)" : "Remote-System ▸";
            // Speicher-Badge
            if (me != null)
            {
                // Worked example: Storage 512 and DiskUsed 494 give 18 MB free and a ratio of
                // about 0.965, so the bar is about 170 px wide and red.
                var free = System.Math.Max(0, me.Storage - me.DiskUsed);
                _storageLabel.Text = $"Disk c:\\  ·  {me.DiskUsed} / {me.Storage} MB belegt  ·  {free} MB frei";
                // Storage of zero or less yields ratio 0, which avoids dividing by zero and draws
                // an empty green bar.
                var ratio = me.Storage > 0 ? (float)me.DiskUsed / me.Storage : 0f;
                // The clamp caps the bar at 176 px, so it stays inside the 180 px track even when
                // usage exceeds storage.
                _storageBar.Size = new Vector2(176f * System.Math.Clamp(ratio, 0f, 1f), 10f);
                // Above 0.85 the bar is red, above 0.6 yellow, otherwise green.
                _storageBar.Color = ratio > 0.85f ? new Color("ff6a7a") : ratio > 0.6f ? new Color("ffd478") : new Color("57e0a8");
            }
            Rebuild();
        }

        /// <summary>
        /// Example: "c:\a\b\" is trimmed to "c:\a\b", whose last backslash is at index 4, giving
        /// "c:\a\". For "c:\programs\" the index is 2, giving "c:\".
        /// </summary>
        private void GoUp()
        {
            // Remote paths have no hierarchy here, so the up button does nothing in remote mode.
            if (_remote) return;
            if (_path == @"c:\") return;
            var trimmed = _path.TrimEnd('\\');
            var i = trimmed.LastIndexOf('\\');
            // An index of 1 or less (including -1 when there is no backslash) falls back to the
            // root.
            _path = i <= 1 ? @"c:\" : trimmed[..(i + 1)];
            Rebuild();
        }

        /// <summary>
        /// May yield null; every caller in this class handles a null player.
        /// </summary>
        private PlayerViewDto LocalPlayer() => PlayerLocator.Me(_state);

        private void Rebuild()
        {
            var me = LocalPlayer();
            if (_remote)
            {
                var ip = me?.ConnectedTo;
                // The node is looked up by IP in the current state; if it is missing, the code
                // falls through to the local view while _remote stays true.
                var node = ip == null ? null : _state?.Nodes.FirstOrDefault(n => n.Ip == ip);
                if (node != null)
                {
                    _localScroll.Visible = false;
                    _remoteScroll.Visible = true;
                    _pathLabel.Text = $"\\\\{node.Name} ({ip})";
                    // A non-null node implies me?.ConnectedTo was non-null, so me is non-null
                    // inside BuildRemote.
                    BuildRemote(me, node);
                    return;
                }
            }
            _remoteScroll.Visible = false;
            _localScroll.Visible = true;
            BuildLocal(me);
        }

        /// <summary>
        /// Remote-Ansicht im Mockup-Stil: ein Werkzeug-Chip, auf eine Datei
        /// gezogen, löst dasselbe Kommando aus, das man auch tippen kann.
        /// </summary>
        private void BuildRemote(PlayerViewDto me, NodeDto node)
        {
            // The previous rows are discarded on every rebuild, so the remote list always reflects
            // the latest state.
            foreach (var c in _remoteView.GetChildren()) c.QueueFree();
            var header = new Label { Text = "Werkzeug auf eine Datei ziehen — oder im Terminal tippen:", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            header.AddThemeColorOverride("font_color", new Color("7f9a92"));
            header.AddThemeFontSizeOverride("font_size", 11);
            _remoteView.AddChild(header);

            var palette = new HBoxContainer();
            palette.AddThemeConstantOverride("separation", 6);
            // Chips appear only for software the player owns; Decrypt is always offered.
            if (me.Software.Contains("file_downloader"))
                Chip("⬇ Download", "download", "6fd3ff");
            Chip("🔓 Decrypt", "crack", "ffd478");
            if (me.Software.Contains("file_deleter"))
                Chip("🗑 Delete", "delete", "ff9a8a");
            if (me.Software.Contains("log_deleter"))
                // Logs gibt es nur auf dem Zielrechner, nicht an einer Datei.
                Chip("🧹 Wipe (auf Logs)", "wipe", "9fe0c0", needsFile: false);
            _remoteView.AddChild(palette);

            // Logs des Zielrechners — ein Ort pro Rechner. Der Log-Deleter wird
            // AUF diese Platte gezogen (oder "wipe" getippt).
            var logFolder = new FileDropRow { FileName = "" };
            StyleRow(logFolder, "141f18", "2a6b58");
            // Only the log deleter counts here; any other tool dropped on this row is ignored.
            logFolder.OnToolDropped = (verb, b) => { if (verb == "wipe") _submit("wipe"); };
            var logHeader = new Label();
            logHeader.Text = $"🗂  Logs von {node.Name}  ({(node.HasLogging ? "geloggt — hierher Log-Deleter ziehen" : "kein Logging")})";
            logHeader.AddThemeColorOverride("font_color", new Color("9fc7ba"));
            logHeader.AddThemeFontSizeOverride("font_size", 12);
            logFolder.AddChild(logHeader);
            _remoteView.AddChild(logFolder);

            foreach (var f in node.Files)
            {
                var row = new FileDropRow { FileName = f.Name };
                StyleRow(row, "0c1c26", "1f5a4c");
                // Dropping Download on "secrets.db" submits "download secrets.db"; the verbs in
                // play are download, crack and delete.
                row.OnToolDropped = (verb, fileName) =>
                {
                    // Wipe acts on the target's logs, so dropping it on a file still sends plain
                    // "wipe" without a file name.
                    if (verb == "wipe") { _submit("wipe"); return; }   // Logs auf dem Zielrechner
                    _submit(verb + " " + fileName);
                };
                var rowBox = new HBoxContainer();
                rowBox.AddThemeConstantOverride("separation", 12);
                rowBox.AddChild(FileCell(f.Name, "e8f6ef", width: 220));
                rowBox.AddChild(FileCell($"{f.SizeMb} MB", "9fbcb2", width: 70));
                rowBox.AddChild(FileCell(f.Encrypted ? "🔒 verschlüsselt" : "offen", f.Encrypted ? "ffd478" : "5f7d74", width: 120));
                // A file with Value 0 or less shows a dash instead of a credit amount.
                rowBox.AddChild(FileCell(f.Value > 0 ? $"{f.Value} CR" : "—", "9fbcb2", width: 70));
                row.AddChild(rowBox);
                _remoteView.AddChild(row);
            }
            if (node.Files.Count == 0)
                _remoteView.AddChild(Muted("(keine Dateien)"));

            // This local function adds to palette, which is assigned before the first Chip call
            // above.
            void Chip(string label, string verb, string color, bool needsFile = true)
            {
                var chip = new ToolChip { Text = label, Verb = verb, NeedsFile = needsFile };
                chip.AddThemeColorOverride("font_color", new Color(color));
                chip.TooltipText = "Auf eine Datei ziehen";
                palette.AddChild(chip);
            }
        }

        private static void StyleRow(PanelContainer row, string bg, string border)
        {
            // Pass lets the row see mouse events while still forwarding unhandled ones to its
            // parents.
            row.MouseFilter = Control.MouseFilterEnum.Pass;
            row.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color(bg),
                BorderColor = new Color(border),
                BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
                ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 4, ContentMarginBottom = 4,
                CornerRadiusTopLeft = 3, CornerRadiusBottomLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomRight = 3,
            });
        }

        private static Label FileCell(string text, string color, int width)
        {
            // Each remote row is its own HBox, so fixed minimum widths with clipping keep the
            // columns aligned from row to row.
            var l = new Label { Text = text, CustomMinimumSize = new Vector2(width, 0), ClipText = true };
            l.AddThemeColorOverride("font_color", new Color(color));
            l.AddThemeFontSizeOverride("font_size", 12);
            return l;
        }

        private static Label Muted(string text)
        {
            var l = new Label { Text = text };
            l.AddThemeColorOverride("font_color", new Color("5f7d74"));
            l.AddThemeFontSizeOverride("font_size", 12);
            return l;
        }

        /// <summary>Extension → Type-Spalte; ohne Extension ".dat".</summary>
        private static string FileType(string name)
        {
            // Example: "notes.tar.gz" gives ".gz", and "README" gives ".dat".
            var dot = name.LastIndexOf('.');
            return dot < 0 ? ".dat" : name[dot..];
        }

        private void BuildLocal(PlayerViewDto me)
        {
            // The old grid cells are discarded before the header row is added again.
            foreach (var c in _grid.GetChildren())
                c.QueueFree();
            Header("Name");
            Header("Size");
            Header("Type");
            Header("E");
            Header("C");
            Header("Date");

            _pathLabel.Text = _path;

            // Downloads liegen im Inventar (Zustand "lokale Datei").
            if (_path == @"c:\downloads\")
            {
                // The downloads folder lists the player's Inventory instead of LocalTree; a null
                // player is treated as an empty list.
                foreach (var f in me?.Inventory ?? System.Array.Empty<string>())
                {
                    Cell(f, "e8f6ef");
                    Cell("—", "9fbcb2");
                    Cell(FileType(f), "9fbcb2");
                    Cell("0", "5f7d74");
                    Cell("0", "5f7d74");
                    Cell("heute", "9fbcb2");
                }
                // The hint row appears when there is no player or the inventory is empty.
                if (me == null || me.Inventory.Count == 0)
                    SpanRow("(noch nichts heruntergeladen)");
                return;
            }

            // A path missing from LocalTree shows "(leer)". A path present with no entries, such
            // as "c:\notes\", shows only the header row.
            if (!LocalTree.TryGetValue(_path, out var entries))
            {
                SpanRow("(leer)");
                return;
            }
            foreach (var (name, type, size, dir) in entries)
            {
                var display = dir ? name + @"\" : name;
                if (dir)
                {
                    var button = new Button
                    {
                        Text = display,
                        Flat = true,
                        Alignment = HorizontalAlignment.Left,
                    };
                    button.AddThemeColorOverride("font_color", new Color("ffd478"));
                    // The target is built from the current path, for example "c:\" plus "programs"
                    // gives "c:\programs\", which matches a LocalTree key.
                    var target = _path + name + @"\";
                    button.Pressed += () => { _path = target; Rebuild(); };
                    _grid.AddChild(button);
                }
                else
                {
                    Cell(display, "e8f6ef");
                }
                // A size of zero leaves the cell blank, so directories show no size.
                Cell(size > 0 ? $"{size}k" : "", "9fbcb2");
                Cell(type, "9fbcb2");
                Cell("0", "5f7d74");
                Cell("0", "5f7d74");
                Cell("8.24.02", "9fbcb2");
            }
        }

        private void Header(string text)
        {
            var l = new Label { Text = text };
            l.AddThemeColorOverride("font_color", new Color("57e0a8"));
            l.AddThemeFontSizeOverride("font_size", 12);
            _grid.AddChild(l);
        }

        private void Cell(string text, string color)
        {
            var l = new Label { Text = text };
            l.AddThemeColorOverride("font_color", new Color(color));
            l.AddThemeFontSizeOverride("font_size", 12);
            _grid.AddChild(l);
        }

        /// <summary>
        /// The text goes in the first column and five empty cells complete the row, so the grid
        /// keeps its six-column alignment.
        /// </summary>
        private void SpanRow(string text)
        {
            Cell(text, "5f7d74");
            Cell("", "5f7d74");
            Cell("", "5f7d74");
            Cell("", "5f7d74");
            Cell("", "5f7d74");
            Cell("", "5f7d74");
        }

    }
}
