using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Clap.Core;
using Clap.Platform;
using Clap.Overlay.Scratch;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Overlay.Drawer;

/// <summary>
/// The Captures drawer, controlled. Hold the grabber, drag it down, and the
/// drawer follows the pointer one for one; let go and the spring takes it the
/// rest of the way. Reduced motion changes none of that, it stays an instant
/// show and a fading go.
///
/// The geometry is CapturesDrawerMaths, already tested and already the answer
/// to how far should this have gone.
/// </summary>
public sealed class CapturesDrawer
{
    public static CapturesDrawer? Current { get; private set; }

    /// <summary>
    /// With the pad up, a toggle puts the captures away or brings them back;
    /// otherwise it closes an open drawer or opens one.
    /// </summary>
    public static void Toggle()
    {
        if (Current is { } d)
        {
            // Depth past Edge with a pad attached means the pad is up, so the toggle works on the
            // shelf instead of closing everything.
            if (d.Pad != null && d.Depth > CapturesDrawerMaths.Edge)
                d.ToggleShelf(); // the pad is up: a click puts the captures away
            else
                d.Close();
        }
        else
            Open(false);
    }

    /// <summary>
    /// "Open with pad": from closed it opens straight to pad-up and apart, not
    /// as a flash of the captures first. With a drawer already open, it brings
    /// the pad up.
    /// </summary>
    public static void OpenWithPad()
    {
        if (Current is { } d)
            d.OpenPad();
        else
            Open(true);
    }

    private static void Open(bool toPad) => Open(Monitors.UnderPointer(), null, true, toPad);

    /// <param name="monitor">Which screen the drawer opens on.</param>
    /// <param name="files">What the drawer holds; null for the newest captures the host keeps.</param>
    /// <param name="shown">false to have a drawer without bringing it up: the playground's captures mode is on the shelf until Captures or the grabber draws it down.</param>
    /// <param name="toPad">Open with the pad: the drawer still comes up behind its awning and the pad takes over from there, climbing and coming apart.</param>
    public static CapturesDrawer Open(MonitorInfo monitor, IReadOnlyList<string>? files = null, bool shown = true, bool toPad = false)
    {
        // Closing without animation first means the old drawer's windows, hooks and pad are
        // released before the new one is built; the pad is shared and can only be attached to one
        // drawer.
        Current?.Close(animated: false);
        _leaving?.Gone(); //The previous drawer is on its way out; take it Now, so this one is the only one
        // Tiles are deferred only when opening to the pad, where the captures start hidden behind
        // it; Settled or AnimateShelf makes them later.
        var d = new CapturesDrawer(monitor, files ?? Host.RecentFiles(16), tilesLater: toPad && PadEnabled);
        Current = d;
        if (toPad && PadEnabled)
        {
            //The shelf-apart resting state (changelog 2026-10-19): the drawer comes up with its shelf down.
            //This has to be set before the first Set, because the geometry depends on it
            d.ShelfApart = true;
            d.ShelfShown = 0;
            d.ShelfTarget = 0;
            // In the shelf-apart start the captures window lets clicks through until the shelf
            // comes up, so the hidden drawer can't eat clicks meant for what's under it.
            d.Window.IgnoresMouseEvents = true;
            d.Set(0);
        }
        if (shown)
        {
            // Opening to the pad shows the drawer without activating it: the pad takes the
            // foreground itself, and an activation here would fight it.
            d.Show(activate: !(toPad && PadEnabled));
            if (toPad && PadEnabled)
                d.OpenPad();
            else
                d.Animate(1);
        }
        return d;
    }

    public static void Dismiss() => Current?.Close();

    public double ShelfShown { get; private set; } = 1;
    /// <summary>The two-layer reveal (changelog 2026-09-24): the shelf, shown or not, under its own button or the shelf gesture.</summary>
    public double ShelfTarget { get; private set; } = 1;

    private CapturesDrawer(MonitorInfo monitor, IReadOnlyList<string> files, bool tilesLater)
    {
        Monitor = monitor;
        Window = new DrawerWindow(monitor, files, tilesLater) { PadEnabled = PadEnabled };
        Window.OnClose = () => Close(animated: true);
        Window.OnShelfPull = ShelfPulled;
        Window.OnOpenCapture = path =>
        {
            var pad = Pad;
            if (pad is not { IsOpen: true })
                return false;
            pad.InsertCapture(path);
            return true;
        };
        Window.PassesToPad = PassesToPad;
        Window.KeysElsewhere = () => Pad is { IsOpen: true };
        Window.OnKey = vk => { if (vk == 0x1B) Close(); };
        Window.OnDisplayChanged = DisplayChanged;
        Window.OnDeactivate = other =>
        {
            //The pad isn't part of the drawer: it makes itself the foreground on
            //purpose, so that isn't a click away
            if (Pad is not null || _closing || IsOwn(other))
                return;
            Close();
        };
        Set(0);
    }

    public DrawerWindow Window { get; }
    public MonitorInfo Monitor { get; }
    public CGRect Frame => Window.Frame;

    /// <summary>The drawer's notion of where it sits: 0..1 without the pad, 0..1 then 1..2 with it (changelog 2026-08-03): captures stay at one, the pad climbs the rest.</summary>
    public double Depth { get; private set; }
    /// <summary>The scratch pad while the pad is up: attached the moment the gesture is worth that much, not at open, so a drawer that's only ever closed costs nothing. Shared.</summary>
    public ScratchPad? Pad { get; private set; }
    /// <summary>Whether the shelf and the pad move apart rather than as one.</summary>
    public bool ShelfApart { get; private set; }

    private void Show(bool activate)
    {
        _shown = true;
        if (activate) Window.ShowActivating();
        else Window.ShowNoActivate();
        GlobalClicks.Watch(this);
    }

    /// <summary>Whether a window belongs to this drawer or its pad: for the foreground check that decides whether a click elsewhere closes it.</summary>
    private bool IsOwn(nint hwnd)
        => hwnd != 0 && (hwnd == Window.Handle || Pad is { } p && p.Owns(hwnd) || PadNative.IsMenuWindow(hwnd));

    /// <summary>A display went or a resolution changed: a close, never a re-layout.</summary>
    private void DisplayChanged()
    {
        // The drawer stays only when a monitor with the same device name and the same bounds still
        // exists; a moved or resized screen closes it.
        if (Monitors.All().Any(m => m.DeviceName == Monitor.DeviceName && m.Bounds == Monitor.Bounds))
            return;
        Close(animated: false);
    }

    /// <summary>The room the captures keep at the bottom edge (changelog 2026-09-24).</summary>
    public double Room => CapturesDrawerMaths.Room(Monitor.Bounds.Height / Monitor.Scale);
    /// <summary>Where the drawer is, 0..2 (changelog 2026-08-03): 1 is the background boundary, where the captures are one screen down.</summary>
    public double Progress => ProgressForDepth(Depth);
    public double ProgressForDepth(double d) => CapturesDrawerMaths.Progress(d, Room, ShelfApart);
    public double DepthForProgress(double p) => CapturesDrawerMaths.Depth(p, Room, ShelfApart);

    public void Set(double p) => SetDepth(DepthForProgress(p));

    /// <summary>
    /// The single place the two layers are drawn (changelog 2026-08-03). Progress 0..1 moves the captures; past a screen the captures stay where they
    /// are and the pad climbs the rest. Apart, the pad follows Depth and the captures follow the shelf.
    /// </summary>
    private void SetDepth(double d)
    {
        Depth = d;
        if (ShelfApart)
        {
            //The hoist: summoning the pad under a drawer that isn't open (OpenPad)
            if (d > 0.5 && Pad is null && PadEnabled && !_closing)
                AttachPad();
            // Apart, the pad's reveal is depth over Room, clamped: with Room 400 and a depth of
            // 200 it is half up, and any depth at or past 400 is 1.
            Pad?.Reveal(Math.Clamp(d / Room, 0, 1)); //At or past the room the pad is fully up, never a transparent click-eater over the capture under it
            // During a close the captures fade with the depth, but never above where the shelf
            // already was: a hidden shelf stays hidden while the drawer drops.
            Window.Reveal(_closing ? Math.Min(ShelfShown, d / CapturesDrawerMaths.Edge) : ShelfShown); //A hold does not drag the captures after it: once it has drawn its floor the captures stay put
            return;
        }
        double p = Progress;
        Window.Reveal(Math.Min(p, 1));
        //1.0005, not 1: the last spring target is Room - 0.5 plus floating point, and emitting past it is what made the settle animate to an unreachable value and never pass.
        if (p > 1.0005 && Pad is null && PadEnabled && !_closing)
            AttachPad();
        // Joined, the pad gets whatever progress is left over 1: at progress 1.4 the captures are
        // fully shown and the pad is 0.4 up.
        Pad?.Reveal(Math.Max(p - 1, 0));
    }

    /// <summary>
    /// Progress-based animation: the target and the velocity are taken into
    /// depth and handed to <see cref="AnimateToDepth"/>.
    /// </summary>
    public void Animate(double target, double? velocity = null, double? response = null, Action? done = null)
    {
        double depth = DepthForProgress(target);
        // Velocity in progress per second is scaled by Edge into depth per second, the same factor
        // that turns a progress of 1 into the Edge depth.
        AnimateToDepth(depth, velocity == null ? null : velocity.Value * CapturesDrawerMaths.Edge, response, done);
    }

    /// <summary>
    /// The spring, in depth: the one movement the drawer has, with the pad open
    /// or not, after a gesture or not. Under reduced motion it lands at once
    /// with a fade. It rides FrameLoop; velocity carries from a gesture, and a
    /// tall trip with no speed of its own gets a brisk one.
    /// </summary>
    public void AnimateToDepth(double target, double? velocity = null, double? response = null, Action? done = null)
    {
        // A new animation ends any live pointer follow; otherwise Step would keep running
        // FollowStep and the spring would never be read.
        _live = null; //whatever moves the drawer now supersedes the pointer (AnimateShelf's rule); a later gesture restarts the pointer world

        // A response of 0.08 is let through as a real spring even under reduced motion.
        if (Motion.Reduced && response != 0.08)
        {
            if (target > CapturesDrawerMaths.Edge && Pad is null && PadEnabled) AttachPad();
            //Without motion there's no "drawing the floor first": a transition emits the full endpoint state at once.
            bool firstReveal = Depth < 1 && target > 0;
            // The pad only fades in when it starts from at or near the captures' level; a move
            // between two pad heights just jumps.
            bool padFirstReveal = target > CapturesDrawerMaths.Edge && Depth <= CapturesDrawerMaths.Edge + 0.5;
            if (target > 0) SetDepth(target);
            if (firstReveal) Window.FadeWindowIn(0.18);
            if (padFirstReveal) Pad?.Window.FadeWindowIn(0.18);
            if (target <= 0) Window.FadeWindowOut(0.18);
            Action land = () =>
            {
                if (_gone) return;
                if (target > 0) SetDepth(target);
                if (target >= CapturesDrawerMaths.Edge) Window.Moving = false;
                Settled(target);
                done?.Invoke();
            };
            // The landing waits for the 0.18 s fade where the frame loop ticks; without one it
            // lands at once, so done and Settled still run.
            if (FrameLoop.CanTick) UiDelay.After(0.18, land);
            else land();
            return;
        }

        Window.Moving = true;
        double now = FrameClock.Now;
        (double x, double dx) = _spring?.State(now) ?? (Depth, 0d);
        double res = response ?? CapturesDrawerMaths.Response(x, target);
        double kick = velocity ?? dx;
        bool tall = target > CapturesDrawerMaths.Edge + 1 || x > CapturesDrawerMaths.Edge + 1;
        //A T-slider release (changelog 2026-11-12): an honest velocity of zero, the pad's return
        //presses start at zero too, and the spring picks up a clamped speed of its own from the
        //distance and the response when the depth is far enough away to have covered one
        if (velocity == null && dx == 0 && tall && response == null)
            kick = CapturesDrawerMaths.BriskVelocity(x, target, res);
        _spring = new CriticalSpring(x, target, kick, res, now);
        _springDone = done;
        Link();
    }

    /// <summary>The in-flight depth spring, if one is running.</summary>
    private CriticalSpring? _spring;
    private Action? _springDone;
    private bool _linked;
    /// <summary>Where a gesture started from, until Release.</summary>
    private double? _pullFrom;
    /// <summary>The points-down of the pointer when that gesture began.</summary>
    private double? _pullOrigin;
    private CriticalSpring? _shelfSpring;
    private bool _shelfLinked;
    /// <summary>Where a shelf drag started from, until ReleaseShelf.</summary>
    private double? _shelfPullFrom;

    /// <summary>A live gesture's view: a point now, or null for a view with nothing behind it, which falls back to the last value it produced.</summary>
    private Func<double?>? _live;
    /// <summary>Where a live gesture is pointed: the presses aim here instead of the drawer's own speed.</summary>
    private double _liveTarget;
    /// <summary>When the live view last produced something: a drag this fast that misses a frame still has somewhere to aim.</summary>
    private double? _lastFollow;
    /// <summary>Whether the live view has produced anything at all: the first press has to start the reveal, but once it has, a dry view is a gesture that's over, not the start of one.</summary>
    private bool _liveSeen;
    /// <summary>Where the pull began, for the commit distance.</summary>
    private double _pullStart;

    /// <summary>Drive the depth spring: every per-frame write goes
    /// through SetDepth, which is where the apart/open mapping and the window
    /// moves happen.</summary>
    private void Link()
    {
        if (_linked) return;
        _linked = true;
        FrameLoop.Add(Step);
    }

    //The close is the one animation that outlives its drawer: it has to finish after the drawer it's animating is gone.
    private static CapturesDrawer? _leaving;
    private bool _closing;
    private bool _shown;
    private bool _gone;

    private void Step(double now)
    {
        if (_live is not null)
        {
            FollowStep(now);
            return;
        }
        // The spring can be cleared between Link and the tick; unlinking here stops Step from
        // running on every frame with nothing to do.
        if (_spring is not { } s) //Stop() released it between the link and the tick
        {
            StopSpring();
            return;
        }
        // 0.05 is the settle tolerance in depth units, so the drawer counts as at rest within a
        // twentieth of a point of its target.
        var (depth, finished) = s.Value(now, 0.05);
        SetDepth(depth);
        if (!finished)
            return;
        // The window stops moving only at a resting depth of Edge or more; a spring that lands
        // lower is on its way to closing, and its window stays moving until it is gone.
        if (s.To >= CapturesDrawerMaths.Edge) Window.Moving = false;
        Action? settled = _springDone;
        // The done action is captured before StopSpring clears it, and it runs after Settled so it
        // sees the rested state.
        StopSpring();
        Settled(s.To);
        settled?.Invoke();
    }

    /// <param name="d">Where the drawer has come to rest, in depth.</param>
    /// <summary>At rest. The pad comes down only to below edge level: under the linger at the edge (changelog 2026-07-09) a gesture can rest the drawer alone, with the pad up above it.</summary>
    private void Settled(double d)
    {
        if (_closing) return;
        // Room minus 0.5 is the pad-open threshold, the same allowance as the 1.0005 attach guard
        // in SetDepth.
        if (d >= Room - 0.5) Pad?.DidOpen();
        else if (!ShelfApart && d <= CapturesDrawerMaths.Edge + 0.5 && Pad is not null) DetachPad();
        //The tiles arrive in the deferred batch: fading them in during the settle's own frames painted half arrived tiles at full screen scale in the first frames, reading like a zoom burst. So they wait until no spring is running, and MakeTiles is the fade.
        if (Window.TilesPending)
            Later(0.2, () => { if (!_closing && _spring is null) Window.MakeTiles(); });
    }

    /// <summary>The deferred batch: only where the frame loop can tick.</summary>
    private static void Later(double seconds, Action a)
    {
        // Without a ticking frame loop the action is dropped rather than run now; the tiles then
        // wait for the next AnimateShelf to make them.
        if (FrameLoop.CanTick) UiDelay.After(seconds, a);
    }

    // MARK: Controlled animation

    /// <summary>Out: towards the captures (the shelf's own button, or the shelf gesture's click/release tail — those only fire while apart). In: towards the pad.</summary>
    public void ToggleShelf()
    {
        if (!ShelfApart)
        {
            ShelfApart = true;   // already fully up, as joined: this is a state change, not an animated one
            ShelfShown = 1;
        }
        // A half-shown target counts as up, so the toggle always flips to the opposite end: 0 or
        // 1, never partway.
        AnimateShelf(ShelfTarget > 0.5 ? 0 : 1);
    }

    /// <summary>Whether the shelf is up. Not apart it always is; apart, this is the latest transition's own answer.</summary>
    public bool ShelfIsShown => !ShelfApart || ShelfTarget > 0.5;

    /// <summary>Under the shelf movement rules (changelog 2026-09-24): velocity carried from the gesture, and mixing whatever the captures were doing at a reversal like any other.</summary>
    public void AnimateShelf(double target, double velocity = 0)
    {
        //Going away starts the compositor fade now, not when the spring arrives there
        //(changelog 2026-10-13)
        if (target < 0.5 && ShelfTarget > 0.5) Window.FadeOut();
        ShelfTarget = target;
        Window.IgnoresMouseEvents = target < 0.5; //opaque only while coming up: the drawer must not eat clicks it can't see
        Pad?.ShelfChanged(target > 0.5);
        if (target > 0.5) //(changelog 2026-09-24, round 5) the captures show the instant they're wanted
        {
            Window.MakeTiles();
            //A drawer reopened after losing activation still reported visible and never came to the front, so the captures stayed buried under the reopened pad:
            if (_shown) Window.BringToTop();
        }
        if (Motion.Reduced)
        {
            ShelfShown = target;
            Window.Reveal(target);
            Pad?.ShelfMoved(target);
            Window.Moving = false;
            return;
        }
        Window.Moving = true;
        double now = FrameClock.Now;
        (double x, double dx) = _shelfSpring?.State(now) ?? (ShelfShown, velocity);
        // Coming up uses a slower 0.4 response and going away a quicker 0.28.
        _shelfSpring = new CriticalSpring(x, target, dx, target > x ? 0.4 : 0.28, now);
        if (!_shelfLinked) { _shelfLinked = true; FrameLoop.Add(ShelfStep); }
    }

    private void ShelfStep(double now)
    {
        if (_shelfSpring is not { } spring) { StopShelf(); return; }
        //Not settled until the remaining difference is under a tenth of a percent, so the back half of a short return doesn't read as the settle waking up
        var (x, settled) = spring.Value(now, 0.001);
        ShelfShown = x;
        Window.Reveal(ShelfShown);
        Pad?.ShelfMoved(ShelfShown);
        if (!settled) return;
        // The window keeps moving when the shelf rests below 1: a put-away shelf stays in its
        // moving state rather than its settled one.
        Window.Moving = spring.To < 1;
        StopShelf();
    }

    private void StopShelf()
    {
        _shelfSpring = null;
        if (_shelfLinked) FrameLoop.Remove(ShelfStep);
        _shelfLinked = false;
    }

    /// <summary>A shelf drag: straight down takes the shelf away, up brings it back, one to one once it's moving (changelog 2026-09-24).</summary>
    public void PullShelf(double delta)
    {
        if (_shelfPullFrom is null)
        {
            _shelfPullFrom = ShelfShown;
            // Once the drag starts the window takes clicks again even if the shelf was hidden, and
            // it is raised so the shelf being drawn isn't under the pad.
            Window.IgnoresMouseEvents = false;
            if (_shown) Window.BringToTop();
        }
        StopShelf();
        // A drag of one Edge height moves the shelf its full range; with Edge 100, a pull of +50
        // from 0.4 rests at 0.9 and anything past 1 is clamped.
        ShelfShown = Math.Clamp(_shelfPullFrom.Value + delta / CapturesDrawerMaths.Edge, 0, 1);
        Window.Moving = true;
        Window.Reveal(ShelfShown);
        Pad?.ShelfMoved(ShelfShown);
    }

    public void ReleaseShelf(double velocity)
    {
        _shelfPullFrom = null;
        // Velocity is turned from points per second into shelf units by Edge, the same factor the
        // drag itself uses.
        AnimateShelf(CapturesDrawerMaths.StaysDown(ShelfShown, velocity) ? 1 : 0, velocity / CapturesDrawerMaths.Edge);
    }

    private void StopSpring()
    {
        _spring = null;
        _springDone = null;
        // Stopping the spring also ends any live follow, since Step serves both and is being
        // unlinked.
        _live = null;
        if (_linked) FrameLoop.Remove(Step);
        _linked = false;
    }

    // MARK: Gestures

    /// <summary>Whether the pad should take a wheel tick that arrived over the window: yes once it's open and no gesture is live.</summary>
    private bool PassesToPad(CGPoint p) =>
        Pad is { IsOpen: true } && _live is null && p.Y >= CapturesDrawerMaths.Edge;

    /// <summary>
    /// The pad, alongside this drawer. Shared, and nothing is constructed until a drawer needs it.
    /// </summary>
    private void AttachPad()
    {
        var pad = ScratchPad.Shared; //Window Ensured inside: the movement is ready before it's wanted
        Pad = pad;
        pad.Attach(this);
    }

    /// <summary>Hand the pad back: the captures take the foreground again.</summary>
    private void DetachPad()
    {
        var pad = Pad;
        if (pad is null) return;
        Pad = null;
        pad.Detach();
        //The pad's window is gone now (Detach closed it); without this the next AttachPad re-adopts a dead handle.
        Window.PadControls = null;
        //A click that was on the pad at this point is gone now, but the captures under it are still the foreground window
        if (!_closing && _shown) Window.ShowActivating();
    }

    /// <summary>Toggle's second press (changelog 2026-07-09) and "open with pad": bring the pad up in place. On a shown drawer at rest the pad is attached and prepared first; otherwise AnimateToDepth's own creation rule attaches it as it climbs.</summary>
    public void OpenPad()
    {
        if (!PadEnabled) return;
        // The pad is prepared up front only on a shown drawer at rest; mid-spring or before
        // showing, SetDepth attaches it as the depth climbs past its threshold.
        if (Pad is null && _shown && !_closing && _spring is null)
        {
            AttachPad();
            Pad?.Window.Prepare();
        }
        AnimateToDepth(Room);
    }

    /// <summary>Follow the pointer from a point's Y: the drawer tracks the pointer while the button is down.</summary>
    public void PullToPointerAt(double y) => Follow(
        DepthForPointerAt(y),
        () => Pointer() is { } p ? DepthForPointerAt(PointsDown(p)) : null);

    /// <summary>Where a CGPoint is, in the units the grab works in (changelog 2026-10-17): points down from the monitor's top.</summary>
    private double PointsDown(CGPoint screen) => (screen.Y - Monitor.Bounds.Y) / Monitor.Scale;

    /// <summary>Where a point next to the drawer is, in the unit Depth speaks: with the pad, the points themselves up to the room; without it, through the captures' progress.</summary>
    private double DepthForPointerAt(double y)
    {
        if (!PadEnabled)
            return DepthForProgress(CapturesDrawerMaths.ProgressForPointerAt(y));
        // With the pad the pointer's points down are the depth itself, clamped: a pointer at 150
        // with Room 400 gives depth 150, and one at 600 gives 400.
        return Math.Clamp(y, 0, Room);
    }

    /// <summary>
    /// A drag on the grabber: the drawer follows the pointer one to one, and
    /// releasing it is a fling or not the way any scroll is. The origin is
    /// wherever the grab finds it, so the pull is the pointer's own distance.
    /// </summary>
    public void PullBy(double delta)
    {
        if (_pullFrom is null)
        {
            Committed = false;
            _pullFrom = Depth;
            // The origin is backed out by the first delta, so the live view later measures the
            // same distance the first delta reported.
            _pullOrigin = Pointer() is { } p ? PointsDown(p) - delta : null;
        }
        //A grab anywhere in the drawer, not just on the strip: the design names it, the hit testing rejects it, and the
        //fast release out of the board frame needs the same range the swipe already has
        double limit = PadEnabled ? Room : CapturesDrawerMaths.Edge;
        Follow(Math.Clamp(_pullFrom.Value + delta, 0, limit), () =>
            Pointer() is { } at && _pullFrom is { } from && _pullOrigin is { } origin
                ? Math.Clamp(from + PointsDown(at) - origin, 0, limit) : null);
    }

    /// <summary>
    /// Whether a live gesture has the depth — a pull or a held Z — that a first
    /// reveal would fight for.
    /// </summary>
    public bool IsFollowing => _live is not null;
    /// <summary>Whether the spring is mid-flight at all.</summary>
    public bool IsMoving => _linked;

    private void Follow(double target, Func<double?> live)
    {
        // Once committed, further pulls are ignored so the pointer can't fight the takeover
        // spring.
        if (Committed) return; //The takeover is on the way: the same point the drawer will turn up at, and aimed forward it snaps back toward it every frame on the rebound
        _spring = null; //the pointer gets the pull back (changelog 2026-09-24): whatever the release sprang towards is an old target
        _springDone = null;
        // Only the first follow of a gesture resets its bookkeeping; later calls keep the start
        // that the commit distance is measured from.
        if (_live is null) { _lastFollow = null; _liveSeen = false; _pullStart = Depth; }
        _live = live;
        Window.Moving = true;
        // A reading is taken at once rather than waiting for the next tick.
        if (live() is { } first) //sampling on the hop: the presses used to wait for the tick to land them
        {
            _liveTarget = first;
            if (CommitIfFar(first)) return;
        }
        else
        {
            _liveTarget = target;
            if (CommitIfFar(target)) return;
            // With no pointer reading the given target is applied now, so the drawer still moves
            // even with no live source.
            if (target != Depth) SetDepth(target);
        }
        Link();
    }

    /// <summary>One frame of a live gesture: the depth follows the view's point, and a view that goes dry after having produced one is a release.</summary>
    public void FollowStep(double time)
    {
        if (_live is not { } view) return;
        double target;
        if (view() is { } at) target = at;
        else
        {
            // A view that has produced a point and then goes dry means the button was let go
            // somewhere unseen; it's treated as a release with no speed.
            if (_liveSeen) { Release(0); return; } //the gesture was let go elsewhere: flinging on an origin depth that's long gone was the drawer shrinking while the captures stayed full size
            if (_liveTarget != Depth) SetDepth(_liveTarget); //a source without ticks (the tests' scripted point, backstops) arrives on its own
            return;
        }
        _liveSeen = true;
        _liveTarget = target;
        if (CommitIfFar(target)) return;
        // The first frame has no time step, which FollowStep receives as null.
        double? dt = _lastFollow is { } last ? time - last : null;
        _lastFollow = time;
        double next = CapturesDrawerMaths.FollowStep(Depth, target, dt);
        if (next != Depth) SetDepth(next);
    }

    public bool Committed { get; private set; }

    /// <summary>
    /// Past the commit distance the drawer takes the gesture and finishes it on
    /// its own (changelog 2026-11-15). Not while apart or without the pad.
    /// </summary>
    private bool CommitIfFar(double target)
    {
        // Commits only happen joined and with the pad; apart and without it, a pull is only
        // decided at release.
        if (!PadEnabled || ShelfApart) return false;
        double start = _pullStart;
        if (CapturesDrawerMaths.CommitGoal(start, target, Room) is not { } goal) return false;
        Committed = true;
        _live = null;
        AnimateToDepth(goal);
        return true;
    }

    /// <summary>Where an in-progress gesture is carrying the drawer, 0..2 (same units as Progress): the view that's aiming it, or the spring while the release is still coasting.</summary>
    public double Heading => ProgressForDepth(HeadingDepth);
    private double HeadingDepth => _live is not null ? _liveTarget : _spring?.To ?? Depth;

    public void Release(double velocity)
    {
        _pullFrom = null;
        _pullOrigin = null;
        // A commit already started the spring, so the release only clears the flag for the next
        // gesture and doesn't animate again.
        if (Committed)
        {
            //The takeover beat this release: the spring it started carries the speed on its own
            //(changelog 2026-11-15)
            Committed = false;
            return;
        }
        //One decision for both threshold pairs (changelog 2026-11-15), read from where the
        //gesture is heading at the release.
        double depth = CapturesDrawerMaths.Settle(HeadingDepth, velocity, CapturesDrawerMaths.Edge, Room, PadEnabled);
        // A settle at or below 0 is a close, carrying the release speed into the closing spring.
        if (depth <= 0) { Close(velocity: velocity); return; } //the closing drawer leaves at its release speed
        AnimateToDepth(depth, velocity);
    }

    /// <summary>The grabber and shelf gestures: apart they move the shelf, joined they move the drawer.</summary>
    private void ShelfPulled(ShelfPull pull)
    {
        if (ShelfApart)
        {
            switch (pull)
            {
                case ShelfPull.Moved m: PullShelf(m.Dy); break;
                case ShelfPull.Ended e: ReleaseShelf(e.Velocity); break;
                case ShelfPull.GrabberClick: AnimateShelf(0); break;
                case ShelfPull.Click: break;           //The shelf real estate belongs to its buttons, not to a gesture tail
            }
            return;
        }
        //Any press but a release while there's no pad marks the pad as opened from the drawer
        if (pull is not ShelfPull.Ended && Pad is null)
            ScratchPad.Shared.OpenedVia = "drawer";
        switch (pull)
        {
            case ShelfPull.Moved m: PullBy(m.Dy); break;
            case ShelfPull.Ended e: Release(e.Velocity); break;
            case ShelfPull.GrabberClick: //The chevron: with the pad open it's the way down again; anywhere else it climbs to the pad
                if (Pad?.IsOpen == true) AnimateToDepth(CapturesDrawerMaths.Edge);
                else OpenPad();
                break;
            case ShelfPull.Click: //A tap on the strip closes a drawer with no pad
                if (Pad is null) Close();
                break;
        }
    }

    /// <summary>
    /// Close the drawer with its animation (changelog 2026-08-24): the fade and
    /// the depth going back to closed, carrying a release's speed. Only the
    /// immediate case tears the drawer out without a frame.
    /// </summary>
    public void Close(bool animated = true, double? velocity = null)
    {
        if (_closing) return; //One close, one set of windows: a second click must not replay the drop and the animation.
        _closing = true;
        // Text in the pad is committed before anything is detached.
        Pad?.Text.Commit(); //What's typed so far is wanted
        GlobalClicks.Unwatch(this);
        // The static is cleared only if it still points here; a newer drawer opened since must
        // stay current.
        if (ReferenceEquals(Current, this)) Current = null;
        // Without animation, with a drawer never shown, or with no frame loop, it's torn down at
        // once, since an animation would never finish.
        if (!animated || !_shown || !FrameLoop.CanTick)
        {
            Gone();
            return;
        }
        // Kept in _leaving so the next Open can finish this close at once instead of leaving two
        // drawers up.
        _leaving = this;
        Window.FadeOut();
        // Gone runs as the spring's done action, only once depth 0 is reached.
        AnimateToDepth(0, velocity, null, Gone);
    }

    /// <summary>Whether the drawer has begun closing, for callers that built it: a controller waiting for the close gesture must not drive it a second time, and a gate must be able to refuse a reopen while the one it's closing is still animating out.</summary>
    public bool IsClosing => _closing;

    private void Gone()
    {
        _gone = true;
        StopSpring();
        StopShelf();
        if (Pad is { } pad)
        {
            Pad = null;
            pad.Detach();
            //The pad's window is gone now (same as DetachPad): without this the next AttachPad re-adopts a dead handle
            Window.PadControls = null;
        }
        Window.Hide();
        Window.Dispose();
        _shown = false;
        // Only clears _leaving if it still points here; a later drawer's close may already own it.
        if (ReferenceEquals(_leaving, this)) _leaving = null;
        PadNative.RestoreForeground();
    }

    // MARK: Clicks
    //
    // The drawer's own Deactivated isn't enough on its own: the pad lives in this process and makes itself the
    // foreground on purpose when it's attached, so a click elsewhere is watched with low-level hooks instead.

    /// <summary>
    /// Whether a click at a screen point lands outside the drawer's windows (its own, the pad's, the menus it spawns); such a click closes it.
    /// </summary>
    public static bool HookButtonDown(int x, int y) => GlobalClicks.ButtonDown(x, y);

    /// <summary>A key from the hook: Escape closes the drawer while there's no pad and the foreground isn't ours; our own windows take their keys through their own handler.</summary>
    public static bool HookKeyDown(int vk, bool foregroundIsOurs = false) => GlobalClicks.KeyDown(vk, foregroundIsOurs);

    /// <summary>Whether the clicks hook is still watching this drawer (v1.4.6).</summary>
    public bool WatchesClicksElsewhere => GlobalClicks.Watching(this);

    private static class GlobalClicks
    {
        /// <summary>
        /// Low-level hooks are installed with module handle and thread id 0, so they see every
        /// desktop click and key, not only this process's, which is what lets a click in another
        /// app close the drawer.
        /// </summary>
        private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
        private const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204;
        private const uint GA_ROOT = 2;

        private static CapturesDrawer? _drawer;
        private static SynchronizationContext? _ui;
        private static nint _mouse, _keys;
        // Delegate fields, not inline allocations: the delegates have to outlive the unmanaged hooks that call them.
        private static HOOKPROC? _mouseProc, _keyProc;

        public static bool Watching(CapturesDrawer d) => ReferenceEquals(_drawer, d);

        public static void Watch(CapturesDrawer d)
        {
            _drawer = d;
            //Posted back to the UI thread from the hook's own: the close animates, and animation wants the thread it started on
            _ui = SynchronizationContext.Current;
            // The hooks are installed once and kept while drawers replace each other; Watch only
            // swaps the drawer they report to. Without a UI context nothing is hooked, since a
            // close could not be posted back.
            if (_mouse != 0 || _ui is null) return;
            _mouseProc = MouseHook;
            _keyProc = KeyHook;
            HMODULE module = PInvoke.GetModuleHandle(default(PCWSTR));
            _mouse = PInvoke.SetWindowsHookEx((WINDOWS_HOOK_ID)WH_MOUSE_LL, _mouseProc, module, 0);
            _keys = PInvoke.SetWindowsHookEx((WINDOWS_HOOK_ID)WH_KEYBOARD_LL, _keyProc, module, 0);
            if (_mouse == 0) Log.Warn("drawer", "couldn't watch the mouse: a click elsewhere won't close it");
        }

        public static void Unwatch(CapturesDrawer d)
        {
            // A late Unwatch from a drawer that has already been replaced must not tear down the
            // hooks the new drawer is using.
            if (!ReferenceEquals(_drawer, d)) return;
            _drawer = null;
            if (_mouse != 0) PInvoke.UnhookWindowsHookEx((HHOOK)_mouse);
            if (_keys != 0) PInvoke.UnhookWindowsHookEx((HHOOK)_keys);
            _mouse = _keys = 0;
        }

        /// <summary>Left and right button downs go to ButtonDown; the click always passes on.</summary>
        private static LRESULT MouseHook(int code, WPARAM wParam, LPARAM lParam)
        {
            try
            {
                if (code >= 0 && (int)wParam.Value is WM_LBUTTONDOWN or WM_RBUTTONDOWN)
                {
                    var hook = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                    ButtonDown(hook.pt.X, hook.pt.Y);
                }
            }
            catch (Exception e)
            {
                Log.Warn("drawer", $"mouse hook: {e.Message}");
            }
            // The mouse hook always passes the event on, even after it has posted a close, so the
            // click that closes the drawer still reaches the window under it.
            return PInvoke.CallNextHookEx(HHOOK.Null, code, wParam, lParam);
        }

        /// <summary>Key downs go to KeyDown; a key that closed the drawer is eaten.</summary>
        private static LRESULT KeyHook(int code, WPARAM wParam, LPARAM lParam)
        {
            try
            {
                if (code >= 0 && (int)wParam.Value is WM_KEYDOWN or WM_SYSKEYDOWN
                    && KeyDown(Marshal.ReadInt32(lParam), PadNative.ForegroundIsOurs()))
                    return 1;
            }
            catch (Exception e)
            {
                Log.Warn("drawer", $"key hook: {e.Message}");
            }
            return PInvoke.CallNextHookEx(HHOOK.Null, code, wParam, lParam);
        }

        /// <summary>
        /// True for a click outside the drawer's own windows (its own, its pad's, a menu's), and it closes the drawer
        /// (posted back to the UI thread, since the close animates, and animation wants the thread it started on).
        /// </summary>
        public static bool ButtonDown(int x, int y)
        {
            if (_drawer is not { } d) return false;
            var pt = new System.Drawing.Point(x, y);
            nint hit = PInvoke.WindowFromPoint(pt);
            nint window = hit != 0 ? PInvoke.GetAncestor((HWND)hit, (GET_ANCESTOR_FLAGS)GA_ROOT) : 0;
            // Both the hit window and its root are checked, so a click on a child control of the
            // pad or a menu counts as ours as well as one on the top-level window.
            if (d.IsOwn(window) || d.IsOwn(hit)) return false;
            Post(d);
            return true;
        }

        /// <summary>
        /// Escape closes only while there's no pad and the foreground isn't ours: with a pad, the keyboard belongs to it, and our own
        /// windows handle their Escape themselves.
        /// </summary>
        public static bool KeyDown(int vk, bool foregroundIsOurs)
        {
            if (_drawer is not { } d || d.Pad is not null || foregroundIsOurs || vk != 0x1B) return false;
            Post(d);
            return true;
        }

        private static void Post(CapturesDrawer d)
        {
            if (_ui is { } ui)
                ui.Post(_ => { if (ReferenceEquals(_drawer, d)) d.Close(); }, null);
            else
                d.Close();
        }
    }

    /// <summary>
    /// Where the pointer is while the primary button is down, in screen
    /// coordinates; null with the button up. The follow loop reads it.
    /// Left-click-swap reports the user's primary button, not the physical one.
    /// </summary>
    public static Func<CGPoint?> Pointer { get; set; } = () =>
    {
        if (!PadNative.PrimaryButtonDown()) return null;
        var (x, y) = PadNative.CursorPos();
        return new CGPoint(x, y);
    };

    /// <summary>Whether the pad is part of the drawer at all (changelog 2026-08-03): off it's the drawer without the pad.</summary>
    public static bool PadEnabled { get; set; } = true;

    /// <summary>What the drawer opens on: the captures it's showing, from the host's captures folder.</summary>
    public static IDrawerHost Host { get; set; } = DrawerHost.Default;
}
