/*
 * Draws the live operation stage as vector art: the player's own rig on the left, the target on
 * the right, the chain of hops between them, and around them packets, trace, crew marks, a command
 * pulse and a transfer bar. Update caches the latest snapshot and rebuilds a StageView through
 * OperationFx.Build, and _Draw reads only that view and the cached DTOs. NoteConfirmed starts a
 * short pulse whose verb is passed into later Build calls while the pulse is younger than 1.4
 * seconds. _Process advances the animation clocks and requests redraws only while something can
 * change on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackHatCity.Core;
using Godot;

namespace BlackHatCity.Client;

// Phase 22 Alpha-Bühne: baut den Einsatz als Stage nach — EIGENES RIG über
// der eine sichtbare Route aus Hops zum Ziel; ausgehend vom Stand ziehen
// Pakete, Logs entstehen, Link und Trace sind lesbar, und der schmale
// Puls bestätigt Kommando/Ack. Reiner Stil am laufenden Snapshot: die
// Semantik entscheidet der Core (OperationFx + CrewFx sind Logik und
// getestet), hier wird nur gezeichnet. Alles vektorisch, kein Bild-Asset;
// Reduced Motion hält Route/Richtung/Endzustand lesbar ohne Bewegung, und
// Zustände tragen Form UND Text NEBEN der Farbe. MouseFilter ignoriert:
// die Stage blockiert keine Eingabewege (Konsole bleibt bedienbar).
public partial class OperationScene : Control
{
    // px-Skala wie Splash (ADR 0019: eigene vektorielle Flächen behalten
    // bewusste px-Größen, Designbasis ist die Desktopfenster-Mitte 1920x1080).
    private const float SpritePx = 96f;
    /// <summary>
    /// Edge length of a hop sprite; the fallback drawings and the rig label also use it as a plain
    /// offset.
    /// </summary>
    private const float HopPx = 40f;
    /// <summary>
    /// Radius of the locating or suspicion ring drawn around the target.
    /// </summary>
    private const float RingRadius = 58f;
    /// <summary>
    /// Used as the alpha of the ring and the idle route, and also as the particle speed factor in
    /// DrawParticles: at 0.35 a particle needs about 2.86 seconds for one pass along the route.
    /// </summary>
    private const float RingAlpha = 0.35f;
    // Stage-Bild (kompositioniertes Cyber-Bild je Einsatzart):
    // rechts unten bündig, höhenbegrenzt, Gerät-Pixelalpha (SVG).
    private const float SceneMaxW = 480f;
    /// <summary>
    /// With the 480 px width cap the stage image is at most 270 px high before the height clamp in
    /// DrawStageScene applies.
    /// </summary>
    private const float SceneAspect = 16f / 9f;

    /// <summary>
    /// Read on every frame for the palette colours and the ReducedMotion switch, so a changed
    /// setting shows on the next redraw.
    /// </summary>
    private readonly AccessibilitySettings _accessibility;
    /// <summary>
    /// The cached DTOs hold the last values passed to Update and stay null until the first Update
    /// call.
    /// </summary>
    private PlayerViewDto? _me;
    private NodeDto? _target;
    private GameStateDto? _state;
    private CollaborationDto? _collab;
    /// <summary>
    /// Stays null until the first Update; every draw helper then falls back to its default caption
    /// or draws nothing.
    /// </summary>
    private StageView? _view;
    /// <summary>
    /// Accumulated seconds of motion, advanced only while ReducedMotion is off; it drives the
    /// particle positions.
    /// </summary>
    private float _phase;
    private StageAction _pulse;          // aktueller Kommandopuls, 0 = keiner
    private string? _pendingVerb;        // bestätigte Eingabe bis der Ack-Puls endet
    /// <summary>
    /// The same instance is handed to every OperationFx.Build call for the lifetime of the scene.
    /// </summary>
    private readonly StageMemory _memory = new();
    /// <summary>
    /// Starts far above the 1.4 second pulse window, so no pulse is active before the first
    /// confirmed command.
    /// </summary>
    private float _pulseAge = 99f;

    /// <summary>
    /// The accessibility settings object is kept and read on every frame rather than copied into
    /// local values.
    /// </summary>
    public OperationScene(AccessibilitySettings accessibility)
    {
        _accessibility = accessibility;
        MouseFilter = MouseFilterEnum.Ignore;
        // Confines all drawing to the control rectangle, so the stage image and labels placed near
        // the right edge cannot spill outside it.
        ClipContents = true;
    }

    /// <summary>
    /// Rebuilds the view from the snapshot. While the pulse is younger than 1.4 seconds Build
    /// receives the canonical verb of that pulse, such as "scan" for StageAction.Scan. After that
    /// it receives _pendingVerb, which _Process clears at the same age, so normally null.
    /// </summary>
    public void Update(GameStateDto state, PlayerViewDto me, NodeDto? target, CollaborationDto? collab = null)
    {
        _state = state;
        _collab = collab;
        _me = me;
        _target = target;
        // The view is rebuilt only here, so animation frames between snapshots redraw the same
        // view with a new _phase and _pulseAge.
        _view = OperationFx.Build(state, me, target, _memory,
            _pulseAge < 1.4f ? VerbOf(_pulse) : _pendingVerb);
        QueueRedraw();
    }

    // Ausdrücklich bestätigte Kommandoeingabe (Controller leitet das nach
    // erfolgreicher ConfirmCommand weiter): löst einen harmlosen sichtbaren
    // Puls aus — kein fremder Raum, Prozess oder echter Zielzustand wird
    // erfunden; der Core-Verlauf (Snapshot) bleibt Quelle der Bühne.
    public void NoteConfirmed(string command)
    {
        // An unrecognised command maps to Idle and returns early, leaving any running pulse and
        // pending verb untouched.
        var action = OperationFx.ActionFromVerb(command);
        if (action == StageAction.Idle) return;
        _pulse = action;
        // Resetting the age restarts the pulse, even when another one is still playing.
        _pulseAge = 0f;
        // The raw command text is kept, while Update passes VerbOf(_pulse) as long as the pulse is
        // running.
        _pendingVerb = command;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // The visibility check comes before the clock updates, so both clocks freeze while the
        // stage is hidden.
        if (!IsVisibleInTree())
        {
            // Unsichtbare Stage darf keine Bewegungszeit/Puls weiterlaufen
            // lassen — sonst springt ein alter Puls beim zurückkehren sichtbar.
            return;
        }
        // Under reduced motion _phase stays fixed, but the pulse age still advances so the pulse
        // can expire.
        if (!_accessibility.ReducedMotion) _phase += (float)delta;
        // The cap stops the age just above 8 seconds; every value from 1.4 upwards already means
        // there is no pulse.
        if (_pulseAge < 8f) _pulseAge += (float)delta;
        // This uses the same 1.4 second threshold as Update and DrawPulse, so the pending verb
        // ends together with the visible pulse.
        if (_pulseAge >= 1.4f) _pendingVerb = null;
        // Bewegte Zustände (Pakete, Trace) und ein laufender Puls zeichnen
        // nach; Reduced Motion darf bei abgelaufenem Puls schlafen.
        if ((_view?.Particles ?? false) || _pulseAge < 1.4f || !_accessibility.ReducedMotion) QueueRedraw();
    }

    /// <summary>
    /// Paint order is the layering: background, stage image, grid, border, captions, rig, target,
    /// route, hops, particles, trace, crew, pulse, interrupt band, transfer bar and the trace and
    /// share lines, each later call drawing over the earlier ones.
    /// </summary>
    public override void _Draw()
    {
        var night = AccessibilityPalette.Night(_accessibility);
        var graphite = AccessibilityPalette.Graphite(_accessibility);
        var cyan = AccessibilityPalette.Link(_accessibility);
        var chance = AccessibilityPalette.Opportunity(_accessibility);
        var danger = AccessibilityPalette.Danger(_accessibility);
        var muted = AccessibilityPalette.Muted(_accessibility);

        // Monitor, auf Auge gedämpft (bodenarm): nachtblauer Grund, feines
        // graphitfarbenes Raster, diffuser Rahmen — ein atmosphärisches
        // Schirmbild hinter der Bühne, kein Schmuckrahmen am Sichtbereich.
        DrawRect(new Rect2(Vector2.Zero, Size), night);

        // A local copy, so every helper in this frame works from the same view reference.
        var view = _view;

        // Stage-Bild je Einsatzart, Gerät-Pixelalpha: rechts unten bündig,
        // unter dem Raster damit Route/Kommandopuls darüber lesbar bleiben.
        DrawStageScene(view);

        // A 32 px grid across the whole control, drawn after the stage image so the grid lies over
        // it.
        for (int x = 0; x < Size.X; x += 32)
            DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), new Color(graphite, 0.5f));
        for (int y = 0; y < Size.Y; y += 32)
            DrawLine(new Vector2(0, y), new Vector2(Size.X, y), new Color(graphite, 0.5f));
        DrawRect(new Rect2(Vector2.Zero, Size), AccessibilityPalette.Edge(_accessibility), filled: false);

        // Fester Arbeitsbereich links/rechts, Caption + Status als zwei
        // schmale Zeilen darunter (ADR 0017: nichts zeichnet unterhalb
        // der Fensterbasis — Bühne/Komponisten begrenzen sich eigenhändig).
        var origin = new Vector2(92f, Math.Min(118f, Size.Y * 0.38f));
        // The origin sits 92 px from the left at height min(118, 0.38 of the height), so a 240 px
        // tall stage puts it at 91.2. The target mirrors it 118 px from the right at the same
        // height.
        var remote = new Vector2(Size.X - 118f, origin.Y);

        LabelAt(new Vector2(16, 22), OperationFx.LinkCaption(view, _me), cyan.ToHtml(false), 11);
        // The status caption uses the default text when no view exists, and its colour comes from
        // SimColor.
        LabelAt(new Vector2(Size.X - 260, 22), view?.SimState ?? "VERBINDUNG / BEREIT", SimColor(view, cyan, chance, danger), 11);
        if (view != null)
            LabelAt(new Vector2(16, 38), $"{view.KindLabel}  ·  {OperationFx.HopCaption(_target?.Name)}",
                    muted.ToHtml(false), 11);

        DrawRig(origin, cyan, view);
        DrawRemote(remote, view?.Kind ?? default, cyan, chance, danger, view);

        // With no view the hop list is empty, but PlaceHops still returns origin and target, so a
        // single route segment is drawn.
        var hops = view?.Hops ?? Array.Empty<StageHop>();
        var points = PlaceHops(origin, remote, hops.Count);
        // A broken route, a lost link or an isolated target all switch the route to red dashes.
        var scrambled = view?.Interrupt is StageInterrupt.RouteBroken or StageInterrupt.LinkLost or StageInterrupt.Isolated;
        // Each segment joins two neighbouring points. It is brighter at 0.7 alpha during a link
        // action or while particles flow, otherwise it uses RingAlpha.
        for (int i = 1; i < points.Length; i++)
        {
            var a = points[i - 1];
            var b = points[i];
            if (scrambled) DrawDashedLine(a, b, new Color(danger, 0.7f), 2f, 7f);
            else DrawLine(a, b, new Color(cyan, view?.Action == StageAction.Link || view?.Particles == true ? 0.7f : RingAlpha), 2f);
        }

        // Hops share their index with points. A single hop therefore sits on the origin, because
        // PlaceHops returns two points for a count of one.
        for (int i = 0; i < hops.Count; i++)
        {
            var h = hops[i];
            var p = points[i];
            DrawHopSprite(h, p, cyan, danger, muted);
            // The current hop takes precedence over the tracer marking, and every other hop uses
            // the muted colour.
            var color = h.Current ? cyan : h.Tracer ? danger : muted;
            var caption = OperationFx.HopCaption(h.Label);
            DrawString(ThemeDB.FallbackFont, p + new Vector2(-44, 24), caption,
                       HorizontalAlignment.Center, 88, 10, color);
            DrawString(ThemeDB.FallbackFont, p + new Vector2(-44, 36), h.Ip,
                       HorizontalAlignment.Center, 88, 9, muted);
        }

        DrawParticles(points, view, cyan);
        DrawTrace(points, hops, view, danger, chance, muted);
        DrawCrewMarks(points, hops, remote, cyan, chance);
        DrawPulse(origin, remote, cyan, chance, danger);
        DrawInterrupt(view, points, danger, chance);
        // Transferbalken und Arbeitszeile direkt UNTER der Route/Trace-Bühne.
        var barY = Math.Max(origin.Y + 86f, Size.Y - 56f);
        DrawTransferBar(view, barY, cyan, chance, muted);
        // The trace caption turns red while the trace is progressing or locating.
        LabelAt(new Vector2(16, barY + 36f),
                view?.Trace.Caption ?? "TRACE / KEINE RÜCKVERFOLGUNG",
                view?.Trace.Progressing == true || view?.Trace.Locating == true ? danger.ToHtml(false) : muted.ToHtml(false),
                11);

        var share = ShareLine();
        // The share line is drawn only when ShareLine returns text, which needs a multi-member
        // operation.
        if (share.Length > 0) LabelAt(new Vector2(Size.X / 2 - 20, barY + 14f), share, "e6a23c", 11);
    }

    // Kompositionsbild je Einsatzart (ArtStore: PNG/SVG mit Pixelalpha, sonst
    // .import) — Alpha 0.6, damit Route/Kommandopuls darüber lesbar bleibt.
    private void DrawStageScene(StageView? view)
    {
        // Nothing is drawn without a view or when the catalog returns no path for the kind.
        var path = view == null ? null : ArtCatalog.StageScene(view.Kind);
        if (path == null) return;
        // Example: on an 800×200 stage, w = min(480, 400) = 400 and h = 225, which exceeds 192.
        // The height is clamped to 192 and the width recomputed to about 341, keeping 16:9.
        var w = Math.Min(SceneMaxW, Size.X * 0.5f);
        var h = w / SceneAspect;
        if (h > Size.Y - 8f) { h = Size.Y - 8f; w = h * SceneAspect; }
        // The image is anchored 8 px from the right edge and 4 px from the bottom.
        var dest = new Rect2(Size.X - w - 8f, Size.Y - h - 4f, w, h);
        // The white tint at 0.6 alpha only fades the image and keeps its own colours.
        ArtStore.Draw(this, path, dest, new Color(1f, 1f, 1f, 0.6f));
    }

    // Multiplayer-Einsatz: Team sichtbar, ohne wie Eigenverbindung/Ziel zu
    // wirken — eigener Beitrag neben dem gemeinsamen Ziel, deine Deckung mit
    // Risiko und der Zustand getrennter Mitglieder (reine CrewFx-Logik).
    private string ShareLine()
    {
        var op = _state?.Alpha?.Operation;
        // Solo operations and players without a member entry produce an empty string, so nothing
        // is drawn.
        if (op == null || op.Members.Count < 2) return "";
        var me = _me;
        var mine = op.Members.FirstOrDefault(m => m.Id == me?.Id);
        if (mine == null) return "";
        var share = CrewFx.Share(mine, op);
        // Only the first covering member is shown, together with the current trace of the view.
        var covering = op.Members.FirstOrDefault(m => m.Covering);
        var cover = covering == null ? "" : $"  ·  {CrewFx.CoverOf(covering, _view?.Trace).Caption}";
        return $"EIGENER BEITRAG {share.Own}  ·  GEMEINSAMES ZIEL {share.Shared}{cover}";
    }

    private void DrawCrewMarks(Vector2[] points, IReadOnlyList<StageHop> hops, Vector2 remote, Color cyan, Color chance)
    {
        // Marks come from CrewFx using the alpha state, the nodes and the collaboration data
        // cached by Update.
        var marks = CrewFx.Marks(_state?.Alpha, _state?.Nodes, _collab);
        // The early return needs both no marks and no operation, so disconnected members are still
        // listed when there are no marks.
        if (marks.Count == 0 && _state?.Alpha?.Operation == null) return;
        // One running y serves both the mark captions in the right column and the reconnect lines
        // in the left column, 14 px per line.
        float y = 52f;
        foreach (var mk in marks)
        {
            var color = mk.Kind == CrewMarkKind.Target ? cyan : chance;
            var pos = remote;
            // Each mark is placed at the last hop whose IP matches; a mark with no matching hop
            // sits on the target.
            for (int i = 0; i < hops.Count; i++)
                if (hops[i].Ip == mk.NodeIp && i < points.Length) pos = points[i];
            // Mitglied am Ort: eigenes Porträt (Vektor), sonst Tag-Klotz
            if (mk.Kind != CrewMarkKind.Target)
            {
                var dest = new Rect2(pos.X - 12, pos.Y - 36, 24, 24);
                // When the portrait cannot be drawn a small circle stands in for it; target marks
                // always use a circle.
                if (!ArtStore.Draw(this, ArtCatalog.Portrait(ArtCatalog.PortraitRole.Crew), dest))
                    DrawCircle(pos + new Vector2(0, -24), 6, color);
            }
            else DrawCircle(pos + new Vector2(0, -18), 5, color);
            LabelAt(new Vector2(Size.X - 260, y), mk.Caption, color.ToHtml(false), 10);
            y += 14f;
        }
        // Getrennt = Reconnect-Aktion am Mitglied.
        var op = _state?.Alpha?.Operation;
        if (op != null)
            foreach (var m in op.Members.Where(m => m.Disconnected && m.Id != _me?.Id))
            {
                LabelAt(new Vector2(16, y), $"WIEDERVERBINDEN  /  {m.Alias}",
                        chance.ToHtml(false), 10);
                y += 14f;
            }
    }

    // ---- Zeichnung: EIGENES RIG ↔ ZIEL mit Hop-Kette ----

    private void DrawRig(Vector2 origin, Color cyan, StageView? view)
    {
        // The rig sprite is a 96 px square centred on the origin.
        var dest = new Rect2(origin.X - SpritePx / 2, origin.Y - SpritePx / 2, SpritePx, SpritePx);
        // When the SVG cannot be drawn, a vector rig is built from rectangles, four slanted code
        // lines and a base polygon.
        if (!ArtStore.Draw(this, "knoten/rig.svg", dest))
        {
            DrawRect(new Rect2(origin.X - 36, origin.Y - 28, 72, 44), new Color("355467"));
            DrawRect(new Rect2(origin.X - 32, origin.Y - 24, 64, 36), new Color("0b1d2a"));
            for (int i = 0; i < 4; i++)
                DrawLine(new Vector2(origin.X - 24, origin.Y - 16 + i * 6),
                         new Vector2(origin.X + 8 + i * 4, origin.Y - 16 + i * 6), new Color(cyan, 0.55f), 2f);
            DrawColoredPolygon(new[] { new Vector2(origin.X - 36, origin.Y + 16), new Vector2(origin.X + 36, origin.Y + 16),
                                        new Vector2(origin.X + 46, origin.Y + 26), new Vector2(origin.X - 46, origin.Y + 26) },
                               new Color("294757"));
        }
        // The frame marks any non-idle action of the view on the player's own rig.
        if (view != null && view.Action != StageAction.Idle)
            DrawRect(dest.Grow(2), new Color("ffd478"), filled: false, width: 1.5f); // Aktion am eigenen Rig
        LabelAt(new Vector2(origin.X - HopPx, origin.Y + SpritePx / 2 + 8), "EIGENES RIG", "e8eef4", 11);
    }

    private void DrawRemote(Vector2 server, StageKind kind, Color cyan, Color chance, Color danger, StageView? view)
    {
        bool locked;
        // An isolated target always counts as locked, whatever the target data says.
        if (view?.Interrupt == StageInterrupt.Isolated)
        {
            locked = true;
        }
        else
        {
            var tg = _target;
            // Otherwise the target is locked only when it is login protected, without access, not
            // compromised and not the node the player is connected to.
            locked = tg != null && tg.LoginProtected && !tg.Access && !tg.Compromised && _me?.ConnectedTo != _target!.Ip;
        }
        var ink = locked ? danger : cyan;
        var dest = new Rect2(server.X - SpritePx / 2, server.Y - SpritePx / 2, SpritePx, SpritePx);
        // The fallback drawing uses the danger colour when locked, and the frame is always drawn.
        if (!ArtStore.Draw(this, ArtCatalog.StageSprite(kind), dest)) DrawRemoteFallback(server, kind, ink, chance);
        DrawRect(dest.Grow(2), chance, filled: false, width: 1.5f);

        // Sichtbare Ortung (Trace läuft, Scrambling inaktiv): Ring + Label.
        if (view?.Trace.Locating == true)
        {
            // Locating takes precedence over suspicion, so at most one ring and one label appear.
            DrawArc(server, RingRadius, 0, Mathf.Tau, 48, new Color(danger, RingAlpha), 2f);
            LabelAt(new Vector2(server.X + RingRadius + 4, server.Y - 4), "ORTUNG", danger.ToHtml(false), 11);
        }
        else if (view?.Trace.Suspicion == true)
        {
            DrawArc(server, RingRadius, 0, Mathf.Tau, 48, new Color(chance, RingAlpha), 2f);
            LabelAt(new Vector2(server.X + RingRadius + 4, server.Y - 4), "VERDACHT", chance.ToHtml(false), 11);
        }

        // Schloss an Sperre oder isoliertem Ziel.
        if (locked)
        {
            // The lock glyph is a box with an arc on top, drawn in the lock ink.
            DrawRect(new Rect2(server.X - 10, server.Y - 8, 20, 14), ink, filled: false, width: 2f);
            DrawArc(new Vector2(server.X, server.Y - 8), 8, Mathf.Pi, Mathf.Tau, 12, ink, 2f);
            // The lock label names isolation only for the Isolated interrupt; any other lock reads
            // as secured.
            LabelAt(new Vector2(server.X - 50, server.Y + SpritePx / 2 + 8), view?.Interrupt == StageInterrupt.Isolated ? "ZIEL ISOLIERT" : "GESICHERT", danger.ToHtml(false), 10);
        }

        // IP-Label unter dem Remote.
        var ip = _target?.Ip.Length > 0 ? _target!.Ip : "KEIN ZIEL";
        // A missing target or an empty IP shows "KEIN ZIEL". The label moves down 14 px when
        // locked to clear the lock label.
        LabelAt(new Vector2(server.X - 56, server.Y + SpritePx / 2 + (locked ? 22 : 8)), ip, "e8eef4", 11);
    }

    // Code-First-Remote: stilisierte Geräte je Zustandsart (login/ice/proxy/honeypot/shallow),
    // ink = Akzentfarbe, chance = Warnfarbe. SVG löst die originale Geräte-Illustration ab.
    private void DrawRemoteFallback(Vector2 server, StageKind kind, Color ink, Color chance)
    {
        // Each kind has its own vector device; any kind not listed falls through to the default
        // skyline drawing.
        switch (kind)
        {
            case StageKind.Login:
                DrawRect(new Rect2(server.X - 48, server.Y - 28, SpritePx, HopPx), new Color("2a4454"), filled: false, width: 2f);
                DrawRect(new Rect2(server.X - HopPx, server.Y - 20, 80, 24), new Color("0c2230"));
                DrawLine(new Vector2(server.X, server.Y + 12), new Vector2(server.X, server.Y + 22), ink, 2f);
                DrawLine(new Vector2(server.X - 22, server.Y + 22), new Vector2(server.X + 22, server.Y + 22), ink, 2f);
                DrawRect(new Rect2(server.X - 54, server.Y + 26, 108, 10), new Color("243848"));
                break;
            case StageKind.Ice:
                DrawCircle(server, 10, ink);
                DrawArc(server, 22, -0.8f, 0.8f, 12, ink, 2f);
                DrawArc(server, 22, 2.3415928f, 3.9415927f, 12, ink, 2f);
                DrawArc(server, 34, -0.7f, 0.7f, 12, new Color(ink, 0.5f), 1.4f);
                DrawArc(server, 34, 2.4415927f, 3.8415928f, 12, new Color(ink, 0.5f), 1.4f);
                DrawRect(new Rect2(server.X - 36, server.Y + 20, 72, 16), new Color("1a3344"));
                break;
            case StageKind.Proxy:
                DrawRect(new Rect2(server.X - 50, server.Y - 8, 36, 28), new Color("3a5344"));
                DrawRect(new Rect2(server.X - 10, server.Y - 18, HopPx, 38), new Color("2f4a3c"));
                DrawRect(new Rect2(server.X + 18, server.Y - 4, 32, 24), new Color("35563f"));
                DrawLine(new Vector2(server.X - 50, server.Y + 6), new Vector2(server.X - 14, server.Y + 6), chance, 1.5f);
                DrawLine(new Vector2(server.X - 10, server.Y), new Vector2(server.X + 30, server.Y), chance, 1.5f);
                break;
            case StageKind.Honeypot:
                for (int i = 0; i < 3; i++)
                {
                    var y = server.Y - 20 + i * 16;
                    DrawRect(new Rect2(server.X - 42, y, 84, 14), new Color("1a3344"));
                    DrawRect(new Rect2(server.X - 38, y + 4, 52, 6), new Color("0c2230"));
                    DrawCircle(new Vector2(server.X + 28, y + 7), 3, ink);
                }
                break;
            default:
                DrawColoredPolygon(new[] { new Vector2(server.X - 70, server.Y + 24), new Vector2(server.X, server.Y + 4),
                                            new Vector2(server.X + 70, server.Y + 24), new Vector2(server.X, server.Y + 44) },
                                   new Color("142a3c"));
                for (int i = 0; i < 4; i++)
                {
                    var bx = server.X - 48 + i * 26;
                    // Buildings alternate between 48 and 60 px in height. height / 10 - 1 then
                    // gives 3 and 5 window lines.
                    var height = 48 + (i % 2) * 12;
                    DrawRect(new Rect2(bx, server.Y + 24 - height, 18, height), new Color("142c3b"));
                    for (int f = 0; f < height / 10 - 1; f++)
                        DrawLine(new Vector2(bx + 3, server.Y + 28 - height + f * 10),
                                 new Vector2(bx + 15, server.Y + 28 - height + f * 10), new Color("345668"), 2f);
                }
                break;
        }
    }

    // Hop-Sprite (Server/Proxy-Gerät) mit kontrastierendem 2px-Rahmen +
    // dunklem Hintergrund: fehlt das Bild, zeichnet ein
    // Code-Fallback-Ring in der Richtungsfarbe.
    private void DrawHopSprite(StageHop hop, Vector2 pos, Color cyan, Color danger, Color muted)
    {
        // A 40 px square centred on the hop, over a backing rectangle 2 px larger on each side.
        var dest = new Rect2(pos.X - HopPx / 2, pos.Y - HopPx / 2, HopPx, HopPx);
        DrawRect(dest.Grow(2), new Color("0f2e1c"));
        if (!ArtStore.Draw(this, ArtCatalog.HopSprite(hop.Kind), dest))
        {
            // The fallback ring grows from radius 6 to 8 and thickens for the current hop.
            DrawCircle(pos, hop.Current ? 8 : 6, new Color("0f2e1c"));
            DrawArc(pos, hop.Current ? 8 : 6, 0, Mathf.Tau, 20, hop.Current ? cyan : (hop.Tracer ? danger : muted), hop.Current ? 2f : 1.2f);
        }
        // The current-hop frame takes precedence; only a non-current tracer hop gets the red frame
        // and the corner dot.
        if (hop.Current) DrawRect(dest.Grow(2), cyan, filled: false, width: 1.5f);
        else if (hop.Tracer)
        {
            DrawRect(dest.Grow(2), danger, filled: false, width: 1.5f);
            DrawCircle(pos + new Vector2(18, -18), 3, danger);
        }
    }

    // ---- Unter-Route: Transfer plus LESBARE Arbeitszeile/Trace-Bleibsel ----

    private void DrawTransferBar(StageView? view, float captionY, Color cyan, Color chance, Color muted)
    {
        float barY = captionY + 4;
        var bar = new Rect2(16, barY, Size.X - 32, 8);
        DrawRect(bar, new Color("101820"));
        DrawRect(bar, new Color("24344c"), filled: false, width: 1f);
        var transfer = view?.Transfer;
        if (transfer != null)
        {
            // Progress is treated as a percentage: 50 fills half the bar, and values outside 0–100
            // are clamped.
            var fill = (float)Math.Clamp(transfer.Progress / 100f, 0f, 1f);
            var fillPx = bar.Size.X * fill;
            if (fillPx > 0)
            {
                // The direction "SICHERUNG" fills from the right edge leftwards; every other
                // direction fills from the left.
                var backup = transfer.Direction == "SICHERUNG";
                var fillRect = new Rect2(backup ? bar.Position.X + bar.Size.X - fillPx : bar.Position.X, bar.Position.Y, fillPx, bar.Size.Y);
                // The warning segment covers at most 22 % of the bar width. For a 768 px bar at 50
                // %, the fill is 384 px, of which 169 px are warning and 215 px are the main
                // colour.
                var riskPx2 = Math.Min(fillPx, bar.Size.X * 0.22f);
                var head2 = Math.Max(0f, fillPx - riskPx2);
                if (backup)
                {
                    if (head2 > 0f) DrawRect(new Rect2(fillRect.Position.X, fillRect.Position.Y, head2, fillRect.Size.Y), cyan);
                    DrawRect(new Rect2(fillRect.Position.X + head2, fillRect.Position.Y, riskPx2, fillRect.Size.Y), chance);
                }
                else
                {
                    if (head2 > 0f) DrawRect(new Rect2(fillRect.Position.X, fillRect.Position.Y, head2, fillRect.Size.Y), cyan);
                    DrawRect(new Rect2(fillRect.Position.X + head2, fillRect.Position.Y, riskPx2, fillRect.Size.Y), chance);
                }
                // The arrow sits at the leading edge of the fill and points in the fill direction.
                var head = backup ? fillRect.Position.X : fillRect.End.X;
                var pulsePos = new Vector2(head, bar.Position.Y + 4);
                var dir = backup ? -1f : 1f;
                DrawColoredPolygon(new[] { pulsePos + new Vector2(dir * 6, 0), pulsePos + new Vector2(0, -5), pulsePos + new Vector2(0, 5) }, cyan);
            }

            var line = OperationFx.TransferLine(transfer);
            // The bottleneck is appended only when it is not empty and the transfer line does not
            // already contain it.
            if (transfer.Bottleneck.Length > 0 && !line.Contains(transfer.Bottleneck, StringComparison.Ordinal))
                line = $"{line}  ·  {transfer.Bottleneck}";
            LabelAt(new Vector2(16, captionY + 22), line, muted.ToHtml(false), 11);
        }
        else
        {
            LabelAt(new Vector2(16, captionY + 22), OperationFx.TransferLine(null), muted.ToHtml(false), 11);
        }
    }

    private void DrawParticles(Vector2[] points, StageView? view, Color cyan)
    {
        // Particles need a view with particles enabled, at least two points and an active
        // transfer.
        if (view == null || !view.Particles || points.Length < 2) return;
        var transfer = view.Transfer;
        if (transfer == null) return;
        var backup = transfer.Direction == "SICHERUNG";
        if (_accessibility.ReducedMotion)
        {
            for (int i = 1; i < points.Length; i++)
                DrawCircle((points[i - 1] + points[i]) * 0.5f, 3.5f, cyan);
            return;
        }

        // Three packets are spaced a third of the route apart and wrap at 1. At speed 0.2 they sit
        // at 0.2, 0.53 and 0.87; outside backup these become 0.8, 0.47 and 0.13, so they travel
        // from the target towards the rig.
        var speed = _phase * RingAlpha;
        const int count = 3;
        for (int i = 0; i < count; i++)
        {
            var t = ((speed + i / (float)count) % 1f);
            if (!backup) t = 1f - t;
            var pos = Along(points, t);
            DrawCircle(pos, 6f, new Color(cyan, 0.12f));
            DrawCircle(pos, 2.4f, cyan);
        }
    }

    private void DrawTrace(Vector2[] points, IReadOnlyList<StageHop> hops, StageView? view, Color danger, Color chance, Color muted)
    {
        if (view == null) return;
        // A 4 px strip 10 px above the bottom edge, drawn whenever a view exists.
        var rect = new Rect2(16, Size.Y - 10f, Size.X - 32, 4f);
        DrawRect(rect, AccessibilityPalette.Graphite(_accessibility));
        // Verdachts- und Nachverfolgungsbalken richten sich am Unter-Fenster aus.
        if (view.Trace.Suspicion)
        {
            // A progressing trace fills by its Progress value, which is used as a 0–1 fraction.
            // Otherwise the fill is fixed at 0.45 while locating and 0.18 for mere suspicion.
            var fill = view.Trace.Progressing ? (float)view.Trace.Progress : view.Trace.Locating ? 0.45f : 0.18f;
            DrawRect(new Rect2(rect.Position, new Vector2(rect.Size.X * fill, rect.Size.Y)),
                view.Trace.Progressing ? danger : chance);
        }

        if (view.Trace.Locating || view.Trace.ShowNode)
        {
            Vector2 pos;
            var n = view.Trace.Node;
            if (view.Trace.ShowNode && n != null)
            {
                int idx = 0;
                // The tracer sits at the last hop with a matching IP, or at hop 0 if none matches.
                for (int i = 0; i < hops.Count; i++) if (hops[i].Ip == n) idx = i;
                pos = idx < points.Length ? points[idx] : points[^1];
                // While progressing, the tracer slides towards the next point by Progress minus
                // idx / hop count. With 4 hops, idx 1 and Progress 0.4, it sits 0.15 of the way to
                // point 2.
                if (view.Trace.Progressing && !_accessibility.ReducedMotion)
                    pos = pos.Lerp(idx + 1 < points.Length ? points[idx + 1] : pos,
                                   (float)Math.Clamp(view.Trace.Progress - idx / (double)Math.Max(1, hops.Count), 0, 1));
            }
            else pos = points.Length > 1 ? points[^1] : new Vector2(Size.X * 0.7f, Size.Y * 0.45f);

            // A half-size portrait is drawn above the position, and a red circle stands in when it
            // cannot be drawn.
            var dest = new Rect2(pos.X - SpritePx / 4, pos.Y - SpritePx / 4 - 24, SpritePx / 2, SpritePx / 2);
            if (!ArtStore.Draw(this, ArtCatalog.Portrait(ArtCatalog.PortraitRole.Tracer), dest))
                DrawCircle(pos, 10, danger);
            var label = view.Trace.ShowNode ? "TRACE" : "ORTUNG";
            LabelAt(pos + new Vector2(28, -8), label, danger.ToHtml(false), 10);
        }
        else if (view.Trace.Suspicion)
        {
            LabelAt(new Vector2(16, Size.Y - 24f), "VERDACHT", chance.ToHtml(false), 10);
        }

        // The ETA appears only when timers are enabled; otherwise a progressing trace is labelled
        // as having an unknown remaining time.
        if (view.Trace.ShowTimers && view.Trace.EtaTicks is double eta)
            LabelAt(new Vector2(Size.X - 160, Size.Y - 24f), $"~{eta:0} Ticks", muted.ToHtml(false), 10);
        else if (view.Trace.Progressing && !view.Trace.ShowTimers)
            LabelAt(new Vector2(Size.X - 200, Size.Y - 24f), "Restzeit unbekannt", muted.ToHtml(false), 10);
    }

    private void DrawPulse(Vector2 origin, Vector2 remote, Color cyan, Color chance, Color danger)
    {
        // The pulse is drawn for at most 1.4 seconds after NoteConfirmed.
        if (_pulseAge > 1.4f || _pulse == StageAction.Idle) return;
        // The fade runs over 1.2 seconds, so the last 0.2 seconds hold the end state. Reduced
        // motion jumps straight to t = 1: fading shapes become invisible while the text labels
        // stay.
        var t = _accessibility.ReducedMotion ? 1f : Math.Clamp(_pulseAge / 1.2f, 0f, 1f);
        var mid = (origin + remote) * 0.5f;
        switch (_pulse)
        {
            case StageAction.Scan:
                DrawArc(remote, 18 + t * 24, 0, Mathf.Tau, 32, new Color(chance, 1f - t), 2f);
                LabelAt(remote + new Vector2(-24, -48), "SCAN", chance.ToHtml(false), 11);
                break;
            case StageAction.Access:
                DrawRect(new Rect2(remote.X - HopPx, remote.Y - HopPx, HopPx * 2, HopPx * 2), new Color(cyan, 0.12f * (1 - t)));
                LabelAt(remote + new Vector2(-28, -48), "ZUGANG", cyan.ToHtml(false), 11);
                break;
            case StageAction.Link:
                DrawLine(origin, remote, new Color(cyan, 0.8f * (1 - t)), 4f);
                LabelAt(mid + new Vector2(-40, -18), "VERBUNDEN", cyan.ToHtml(false), 11);
                break;
            case StageAction.Decrypt:
                LabelAt(remote + new Vector2(-50, -48), "ENTSCHLÜSSELUNG", chance.ToHtml(false), 11);
                break;
            case StageAction.Transfer:
                LabelAt(mid + new Vector2(-50, -18), "TRANSFER AKTIV", cyan.ToHtml(false), 11);
                break;
            case StageAction.Logs:
                DrawRect(new Rect2(remote.X - 36, remote.Y - 20, 72 * (1 - t), 8), chance);
                LabelAt(remote + new Vector2(-20, -48), "LOGS", chance.ToHtml(false), 11);
                break;
            case StageAction.Disconnect:
                DrawDashedLine(origin, remote, new Color(danger, 1 - t), 2f, 8f);
                LabelAt(mid + new Vector2(-50, -18), "GETRENNT", danger.ToHtml(false), 11);
                break;
        }
    }

    private void DrawInterrupt(StageView? view, Vector2[] points, Color danger, Color chance)
    {
        // No view or no interrupt means nothing is drawn.
        if (view == null || view.Interrupt == StageInterrupt.None) return;
        var label = view.Interrupt switch
        {
            StageInterrupt.Isolated => "ZIEL ISOLIERT",
            StageInterrupt.LinkLost => "VERBINDUNG VERLOREN",
            StageInterrupt.RouteBroken => "ROUTE UNTERBROCHEN",
            StageInterrupt.ProcessStopped => "PROZESS GESTOPPT",
            _ => "",
        };
        // Interrupt values without a listed label draw nothing.
        if (label.Length == 0) return;
        // A stopped process uses the warning colour; the other interrupts use danger.
        var color = view.Interrupt == StageInterrupt.ProcessStopped ? chance : danger;

        // Abbruch-Marker auf der betroffenen Strecke (Form + Farbe + Text).
        if ((view.Interrupt is StageInterrupt.RouteBroken or StageInterrupt.LinkLost or StageInterrupt.Isolated) && points.Length >= 2)
        {
            // The cross sits on the middle segment: five points place it between points 1 and 2,
            // two points between points 0 and 1.
            var mid = points.Length / 2;
            var a = points[Math.Max(0, mid - 1)];
            var b = points[Math.Min(points.Length - 1, mid)];
            var p = (a + b) * 0.5f;
            DrawLine(p + new Vector2(-18, -14), p + new Vector2(18, 14), danger, 3f);
            DrawLine(p + new Vector2(-18, 14), p + new Vector2(18, -14), danger, 3f);
        }

        // Abbruch-Band mittig unter der Statuszeile am oberen Bühnenrand.
        DrawRect(new Rect2(Size.X / 2 - 110, 48, 220, 22), new Color("140c12", 0.85f));
        // The label is drawn over a dark band centred near the top edge.
        LabelAt(new Vector2(Size.X / 2 - 100, 64), label, color.ToHtml(false), 12);
    }

    // ---- Geometrie/Animationshelfer ----

    private Vector2[] PlaceHops(Vector2 origin, Vector2 remote, int count)
    {
        // Zero or one hop still yields the two end points. Larger counts are spread evenly with
        // both ends pinned, so three hops become origin, midpoint and target.
        if (count <= 1) return new[] { origin, remote };
        var points = new Vector2[count];
        for (int i = 0; i < count; i++)
            points[i] = origin.Lerp(remote, count == 1 ? 0f : i / (float)(count - 1));
        points[0] = origin;
        points[^1] = remote;
        return points;
    }

    private static Vector2 Along(Vector2[] points, float t)
    {
        // Clamping t below 1 keeps the segment index at most Length − 2. With three points and t =
        // 0.75, scaled is 1.5, which is halfway between points 1 and 2. Callers pass at least two
        // points.
        float scaled = Math.Clamp(t, 0f, 0.999f) * (points.Length - 1);
        int seg = Math.Min(points.Length - 2, (int)scaled);
        return points[seg].Lerp(points[seg + 1], scaled - seg);
    }

    private static string SimColor(StageView? view, Color cyan, Color chance, Color danger)
    {
        // Without a view the status uses the fixed light text colour.
        if (view == null) return "e8eef4";
        switch (view.Interrupt)
        {
            case StageInterrupt.Isolated:
            case StageInterrupt.RouteBroken:
            case StageInterrupt.LinkLost:
                return danger.ToHtml(false);
            default:
                // Flowing particles or a transfer action turn the status cyan; an access action
                // turns it to the warning colour.
                if (view.Particles || view.Action == StageAction.Transfer) return cyan.ToHtml(false);
                return view.Action == StageAction.Access ? chance.ToHtml(false) : "e8eef4";
        }
    }

    /// <summary>
    /// Maps a stage action back to the verb passed into OperationFx.Build while its pulse runs;
    /// Idle gives null.
    /// </summary>
    private static string? VerbOf(StageAction action) => action switch
    {
        StageAction.Scan => "scan",
        StageAction.Access => "exploit",
        StageAction.Link => "connect",
        StageAction.Decrypt => "crack",
        StageAction.Transfer => "download",
        StageAction.Logs => "wipe",
        StageAction.Disconnect => "disconnect",
        _ => null,
    };

    private void LabelAt(Vector2 position, string text, string color, int size)
    {
        // A width of -1 leaves the text unbounded, and the colour is parsed from the given hex
        // string.
        DrawString(ThemeDB.FallbackFont, position, text, HorizontalAlignment.Left, -1, size, new Color(color));
    }
}
