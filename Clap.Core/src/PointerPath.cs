using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// The <b>pointer model</b>: from a track and a style it has a position, shape,
/// opacity and click scale for <b>any</b> time, and nothing else.
/// </summary>
/// <remarks>
/// Positions are smoothed with a <b>monotone</b> cubic Hermite curve fitted to
/// the simplified track: the path stays inside its own corridor, so smoothing
/// can never overshoot the track, and the slopes are limited so the cursor
/// eases into each pause instead of easing out of it. Shapes and opacity are
/// half-open step functions replayed from the activity log.
///
/// <para>At zero smoothing the path is the track, exactly: straight segments
/// between the samples, with every click pinned on its time.</para>
/// </remarks>
public sealed class PointerPath {
   /// <summary>
   /// Drawn when no cursor shape is known for the time, so an incomplete track
   /// leaves a visible pointer instead of none.
   /// </summary>
   public const int Arrow = -1;

   /// <summary>Length of a pause in source seconds before the idle fade begins.</summary>
   public const double IdleDelay = 2.0;
   /// <summary>Idle fade, source seconds.</summary>
   public const double FadeOut = 0.3;
   /// <summary>Fade back in, source seconds.</summary>
   public const double FadeIn = 0.15;

   /// <summary>Pressed scale.</summary>
   public const double ClickDip = 0.85;
   /// <summary>Press + release, seconds.</summary>
   public const double ClickLength = 0.15;

   /// <summary>One 60 fps frame in seconds.</summary>
   internal const double Frame = 1.0 / 60.0;
   /// <summary>
   /// A pause wider than this between two samples stops the path: the pointer
   /// is held at its previous position until one frame before the next sample.
   /// </summary>
   internal const double RestGap = 1.0 / 24.0;

   private readonly bool _exact;
   private readonly Anchor[] _anchors;

   // Step replays of the activity log, as arrays for the per-frame lookups.
   private readonly (double time, int shape)[] _shapes;
   private readonly (double start, double end)[] _bursts;
   private readonly double[] _clicks;

   public PointerStyle Style { get; private init; }

   /// <summary>
   /// The arrays are shared, not copied. This is sound only because no member ever writes to them
   /// after construction.
   /// </summary>
   private PointerPath(PointerPath other, PointerStyle style) {
      Style = style;
      _exact = other._exact;
      _anchors = other._anchors;
      _shapes = other._shapes;
      _bursts = other._bursts;
      _clicks = other._clicks;
   }

   /// <summary>The pointer model at one style: position, shape, opacity and click scale for any time.</summary>
   public PointerPath(PointerTrack track, PointerStyle style) {
      Style = style;

      var samples = track.Samples.OrderBy(s => s.T).ToArray();
      _exact = style.Smoothing <= 0;

      // 1. Stop points: the raw curve, with frame-rate corners wherever the
      //    pointer was paused.
      var raw = new List<Anchor>();
      for (int i = 0; i < samples.Length; i++) {
         var s = samples[i];
         if (i > 0) {
            var prev = samples[i - 1];
            double gap = s.T - prev.T;
            // A sample that arrives after a long gap at a new place gets a hold point one frame
            // before it. Without that point the pointer would drift slowly across the whole pause
            // instead of staying put and then moving.
            if (gap > RestGap && prev.Point != s.Point)
               raw.Add(new Anchor(s.T - Frame, prev.X, prev.Y));
         }
         // Two anchors within 1e-9 s of each other collapse into one, the later sample winning.
         // The hold point can land on the previous sample when the gap is barely over RestGap.
         if (raw.Count > 0 && Math.Abs(raw[raw.Count - 1].T - s.T) < 1e-9)
            raw[raw.Count - 1] = new Anchor(s.T, s.X, s.Y);
         else
            raw.Add(new Anchor(s.T, s.X, s.Y));
      }

      // 2. Fit. The corridor is scaled to the video's native width, measured
      //    against 1920 pixels.
      double tolerance = (0.5 + style.Smoothing * 24) * track.Geometry.VideoWidth / 1920.0;
      // Exact mode pins clicks into the raw path and keeps zero tangents; smoothing fits a
      // monotone curve. The max gap grows with smoothing: at 0.5 it is 0.1 + 0.3 * 0.5 = 0.25 s.
      _anchors = _exact ? Clicked(raw, track.Clicks) : Smoothed(raw, track.Clicks, tolerance, 0.1 + FadeOut * style.Smoothing);

      // 3. Shape and idle: replays of the activity log, kept as arrays because
      //    they are asked once per frame.
      var shapes = new List<(double, int)>();
      // Only shape ids listed in the track's cursors are drawn. Any other id falls back to Arrow,
      // but the run still starts at that sample.
      var sapes = track.Cursors.Select(c => c.Id).ToHashSet();
      foreach (var sample in samples)
         if (shapes.Count == 0 || shapes[shapes.Count - 1].Item2 != sample.Cursor)
            shapes.Add((sample.T, sapes.Contains(sample.Cursor) ? sample.Cursor : Arrow));
      _shapes = shapes.ToArray();

      // Time zero counts as activity, so the pointer starts visible and fades only after an
      // initial pause.
      var times = new List<double> { 0 };
      times.AddRange(track.Clicks.Select(c => c.T));
      for (int i = 1; i < samples.Length; i++)
         if (samples[i].Point != samples[i - 1].Point) times.Add(samples[i].T);
      times.Sort();
      var burst = new List<(double start, double end)>();
      foreach (double moment in times) {
         // Activity moments no more than IdleDelay apart merge into one burst. Times are sorted
         // first, so each burst only extends forward.
         if (burst.Count > 0 && moment - burst[burst.Count - 1].end <= IdleDelay)
            burst[burst.Count - 1] = (burst[burst.Count - 1].start, Math.Max(burst[burst.Count - 1].end, moment));
         else
            burst.Add((moment, moment));
      }
      _bursts = burst.ToArray();
      _clicks = track.Clicks.Select(c => c.T).Order().ToArray();
   }

   /// <summary>
   /// The same model at another size. The style is the only thing size
   /// touches: slider drags restyle a model instead of rebuilding it.
   /// </summary>
   public PointerPath Restyled(double size) {
      var style = Style;
      // Style is a value here, so changing Size leaves this model's style unchanged.
      style.Size = size;
      return new PointerPath(this, style);
   }

   /// <summary>
   /// The position at the given SOURCE time, or null with nothing to draw.
   /// Before the first anchor and after the last one the pointer holds still.
   /// </summary>
   /// <remarks>
   /// The cursor REACHES the click on time: clicks are anchors of the curve,
   /// and the model keeps no clock a seek could invalidate.
   /// </remarks>
   public CGPoint? Position(double t) {
      if (_anchors.Length == 0) return null;
      var first = _anchors[0];
      var last = _anchors[_anchors.Length - 1];
      if (t <= first.T) return new CGPoint(first.X, first.Y);
      if (t >= last.T) return new CGPoint(last.X, last.Y);

      var a = _anchors;
      // The early returns above guarantee that i + 1 exists and that a[i].T <= t < a[i + 1].T.
      int i = Index(a.Length, k => a[k].T <= t);
      var o = a[i];
      var n = a[i + 1];
      double d = n.T - o.T;
      // Anchors that coincide in time would divide by zero; the later anchor is returned instead.
      if (d <= 1e-9) return new CGPoint(n.X, n.Y);
      double u = (t - o.T) / d;

      if (_exact) {
         // Two samples, straight segment: the track, exactly.
         return new CGPoint(o.X + (n.X - o.X) * u, o.Y + (n.Y - o.Y) * u);
      }
      // These are the cubic Hermite basis functions. The tangents are scaled by the span d because
      // they are per second, not per unit of u.
      double u2 = u * u;
      double u3 = u2 * u;
      double h00 = 2 * u3 - 3 * u2 + 1;
      double h10 = u3 - 2 * u2 + u;
      double h01 = -2 * u3 + 3 * u2;
      double h11 = u3 - u2;
      return new CGPoint(h00 * o.X + h10 * d * o.Mx + h01 * n.X + h11 * d * n.Mx, h00 * o.Y + h10 * d * o.My + h01 * n.Y + h11 * d * n.My);
   }

   /// <summary>Position, shape, idle opacity and click scale together, or null with nothing to draw.</summary>
   public State? StateAt(double t) => Position(t) is CGPoint at
      ? new State(at.X, at.Y, Style.AlwaysArrow ? Arrow : Shape(t), Opacity(t), ClickScale(t))
      : null;

   /// <summary>
   /// The cursor shape drawn at the given SOURCE time: a shape identifier,
   /// or <see cref="Arrow"/> when no shape is known for the time.
   /// </summary>
   public int Shape(double t) {
      if (_shapes.Length == 0) return Arrow;
      // Before the first sample the first known shape is used, so the opening frames never show
      // Arrow only because of timing.
      if (t < _shapes[0].time) return _shapes[0].shape;
      var s = _shapes;
      return s[Index(s.Length, k => s[k].time <= t)].shape;
   }

   /// <summary>
   /// The idle opacity at the given SOURCE time: 1 while the pointer is active,
   /// fading out after an idle pause and back in with the next activity.
   /// </summary>
   public double Opacity(double t) {
      if (!Style.HidesWhenIdle || _bursts.Length == 0 || t < _bursts[0].start) return 1;
      var b = _bursts;
      int k = Index(b.Length, i => b[i].start <= t);
      var burst = b[k];
      double rise = 1;
      if (k > 0) {
         double decayed = Faded(b[k - 1], burst.start);
         // The new burst rises from whatever opacity the previous burst had faded to. This avoids
         // a jump to zero when activity resumes partway through a fade.
         rise = decayed + (1 - decayed) * CGMath.Clamp((t - burst.start) / FadeIn, 0, 1);
      }
      // The lower of the rise and this burst's own fade wins. A short burst can start fading
      // before it has fully risen back in.
      return Math.Min(rise, Faded(burst, t));
   }

   /// <summary>
   /// The click scale at the given SOURCE time: a sine dip starting 0.03 s
   /// before each click; overlapping clicks take the lowest scale.
   /// </summary>
   public double ClickScale(double t) {
      if (!Style.ClickEffect || _clicks.Length == 0) return 1;
      var clicks = _clicks;
      // With one click the search is skipped. Index returns zero either way, and the loop's own
      // checks reject a click that has not yet started its dip.
      int i = clicks.Length > 1 ? Index(clicks.Length, k => clicks[k] <= t + 0.03) : 0;
      double scale = 1;
      // Walks back from the last click at or before t + 0.03 and stops at the first click more
      // than ClickLength before t. Clicks are sorted, so every earlier click is finished too.
      while (i >= 0 && i < clicks.Length && t - clicks[i] <= ClickLength) {
         // The dip starts 0.03 s early. For a click at 1.0 and t = 1.045, u = 0.075 / 0.15 = 0.5,
         // so the scale is 1 - 0.15 * sin(π/2) = 0.85, the bottom of the dip.
         double u = (t - clicks[i] + 0.03) / ClickLength;
         if (u >= 0 && u <= 1)
            scale = Math.Min(scale, 1 - (1 - ClickDip) * Math.Sin(Math.PI * u));
         i--;
      }
      return scale;
   }

   /// <summary>
   /// The raw track with every click inside it pinned as an anchor, replacing
   /// an anchor at the same time.
   /// </summary>
   private static Anchor[] Clicked(List<Anchor> raw, ValueArray<PointerTrack.Click> clicks) {
      if (raw.Count == 0) return raw.ToArray();
      double first = raw[0].T;
      double last = raw[raw.Count - 1].T;
      var output = new List<Anchor>(raw);
      foreach (var click in clicks) {
         if (click.T < first || click.T > last) continue;
         int i = Index(output.Count, k => output[k].T <= click.T);
         var anchor = new Anchor(click.T, click.X, click.Y);
         // Index returns zero when no anchor precedes the click, so both output[i] and output[i +
         // 1] are checked for a time match before inserting.
         if (i < output.Count && Math.Abs(output[i].T - click.T) < 1e-6) output[i] = anchor;
         else if (i + 1 < output.Count && Math.Abs(output[i + 1].T - click.T) < 1e-6) output[i + 1] = anchor;
         else output.Insert(i + 1, anchor);
      }
      return output.ToArray();
   }

   /// <summary>
   /// Fits the raw track: clicks and releases are pinned, the spans between
   /// them are simplified within <paramref name="tolerance"/>, no gap between
   /// anchors grows past <paramref name="maxGap"/>, and the free anchors get
   /// monotone tangents.
   /// </summary>
   private static Anchor[] Smoothed(List<Anchor> raw, ValueArray<PointerTrack.Click> clicks, double tolerance, double maxGap) {
      if (raw.Count <= 1) return raw.ToArray();
      double first = raw[0].T;
      double last = raw[raw.Count - 1].T;

      // Every click inside the track, and every release inside it, enters
      // first, so the fit lands on them instead of only passing near.
      var pinned = new List<(Anchor anchor, bool click)>();
      foreach (var click in clicks)
         if (click.T >= first && click.T <= last) pinned.Add((new Anchor(click.T, click.X, click.Y), true));
      foreach (var click in clicks) {
         double? up = click.Up;
         // A release is pinned strictly inside the track, at the track's own interpolated
         // position, because the click record carries no release point.
         if (up is double u && u > first && u < last) {
            var at = Linear(raw, u);
            pinned.Add((new Anchor(u, at.X, at.Y), false));
         }
      }
      pinned = pinned.OrderBy(x => x.anchor.T).ToList();

      // Merge; a pinned anchor replaces a raw one at the same time.
      var pts = new List<Anchor>(raw.Count + pinned.Count);
      var hard = new List<bool>(raw.Count + pinned.Count);
      var dip = new List<bool>(raw.Count + pinned.Count);
      int p = 0;
      foreach (var o in raw) {
         // Pinned anchors earlier than the raw point are flushed first so pts stays sorted by
         // time.
         while (p < pinned.Count && pinned[p].anchor.T < o.T - 1e-6) {
            pts.Add(pinned[p].anchor);
            hard.Add(true);
            dip.Add(pinned[p].click);
            p++;
         }
         if (p < pinned.Count && Math.Abs(pinned[p].anchor.T - o.T) <= 1e-6) {
            pts.Add(pinned[p].anchor);
            hard.Add(true);
            dip.Add(pinned[p].click);
            p++;
         } else {
            pts.Add(o);
            hard.Add(false);
            dip.Add(false);
         }
      }
      while (p < pinned.Count) {
         pts.Add(pinned[p].anchor);
         hard.Add(true);
         dip.Add(pinned[p].click);
         p++;
      }

      // A position repeated by two neighbouring points is a pause: both stay,
      // and both hold still.
      for (int i = 1; i < pts.Count; i++)
         if (pts[i - 1].X == pts[i].X && pts[i - 1].Y == pts[i].Y)
            hard[i] = dip[i] = hard[i - 1] = dip[i - 1] = true;

      // First and last always stand (the sample holds past them).
      hard[0] = true;
      hard[hard.Count - 1] = true;

      var bounds = clicks.Select(c => (c.T, c.Up ?? double.PositiveInfinity)).ToArray();

      // Simplify each span between consecutive hard anchors; a span while the
      // button is held gets a corridor of at most two pixels.
      var keep = new List<bool>(hard);
      int start = 0;
      for (int i = 1; i < pts.Count; i++) {
         if (!hard[i]) continue;
         double mid = (pts[start].T + pts[i].T) / 2;
         // A span whose midpoint falls between a press and its release gets a tight corridor. A
         // click with no release counts as held until the end.
         bool held = bounds.Any(b => mid >= b.Item1 && mid <= b.Item2);
         Simplify(pts, start, i, held ? Math.Min(tolerance, 2) : tolerance, keep);
         start = i;
      }

      // No gap between kept anchors may exceed maxGap.
      int lastKept = 0;
      for (int i = 1; i < pts.Count; i++) {
         if (keep[i]) {
            lastKept = i;
         } else if (i + 1 < pts.Count && pts[i + 1].T - pts[lastKept].T > maxGap) {
            keep[i] = true;
            lastKept = i;
         }
      }

      // The kept points are the curve; free ones take the 5-tap mean of the
      // track around their time.
      var output = new List<Anchor>();
      var pressed = new List<bool>();
      for (int i = 0; i < pts.Count; i++) {
         if (!keep[i]) continue;
         var anchor = pts[i];
         if (!hard[i]) {
            double mx = 0;
            double my = 0;
            for (int k = -2; k <= 2; k++) {
               // The mean is taken over the merged points at -2..+2 frames around the anchor,
               // which takes out jitter without moving hard anchors.
               var sample = Linear(pts, anchor.T + k * Frame);
               mx += sample.X;
               my += sample.Y;
            }
            anchor.X = mx / 5;
            anchor.Y = my / 5;
         }
         output.Add(anchor);
         pressed.Add(dip[i]);
      }

      // Monotone tangents; clicks and pauses keep a zero tangent and hold still.
      var nodes = output.ToArray();
      for (int i = 0; i < nodes.Length; i++) {
         // The ends and pressed anchors keep the zero tangent from the constructor.
         if (pressed[i] || i == 0 || i >= nodes.Length - 1) continue;
         var previous = nodes[i - 1];
         var here = nodes[i];
         var next = nodes[i + 1];
         double before = here.T - previous.T;
         double after = next.T - here.T;
         if (before > 1e-9 && after > 1e-9) {
            nodes[i].Mx = Limited((next.X - previous.X) / (next.T - previous.T), (here.X - previous.X) / before, (next.X - here.X) / after);
            nodes[i].My = Limited((next.Y - previous.Y) / (next.T - previous.T), (here.Y - previous.Y) / before, (next.Y - here.Y) / after);
         }
      }
      return nodes;
   }

   // Caps one tangent so the curve stays inside the corridor between the raw
   // points: zero where the two neighbouring slopes disagree in sign, at most
   // three times the smaller of them otherwise.
   private static double Limited(double m, double left, double right) {
      // Opposite or zero neighbouring slopes mean a local extreme. A zero tangent there prevents
      // overshoot past the recorded point.
      if (left * right <= 0) return 0;
      // The factor 3 is the Fritsch–Carlson bound that keeps a cubic Hermite segment monotone.
      double bound = 3 * Math.Min(Math.Abs(left), Math.Abs(right));
      return CGMath.Clamp(m, -bound, bound);
   }

   // Top-down split: the point farthest from the chord cuts first, then the
   // legs to its sides are examined afresh, until every point lies within
   // the tolerance of its chord.
   private static void Simplify(List<Anchor> p, int from, int to, double tolerance, List<bool> keep) {
      var stack = new Stack<(int, int)>();
      stack.Push((from, to));
      while (stack.TryPop(out var segment)) {
         int first = segment.Item1;
         int last = segment.Item2;
         // A segment with no interior points has nothing to cut.
         if (last - first <= 1) continue;

         double ax = p[first].X;
         double ay = p[first].Y;
         double dx = p[last].X - ax;
         double dy = p[last].Y - ay;
         double length = Math.Sqrt(dx * dx + dy * dy);

         double worst = -1;
         int cut = -1;
         for (int i = first + 1; i < last; i++) {
            // When both ends coincide there is no chord, so the plain distance from the shared end
            // is used.
            double distance = length < 1e-9
               ? double.Hypot(p[i].X - ax, p[i].Y - ay)
               : Math.Abs(dy * (p[i].X - ax) - dx * (p[i].Y - ay)) / length;
            if (distance > worst) {
               worst = distance;
               cut = i;
            }
         }
         // The tolerance is in pixels; with the corridor at 2 px, a point 1.5 px off the chord is
         // dropped.
         if (worst <= tolerance) continue;

         keep[cut] = true;
         stack.Push((first, cut));
         stack.Push((cut, last));
      }
   }

   private static CGPoint Linear(List<Anchor> p, double t) {
      if (t <= p[0].T) return new CGPoint(p[0].X, p[0].Y);
      int i = Index(p.Count, k => p[k].T <= t);
      if (i + 1 >= p.Count) return new CGPoint(p[i].X, p[i].Y);
      var lo = p[i];
      var hi = p[i + 1];
      double alpha = CGMath.Clamp((t - lo.T) / Math.Max(hi.T - lo.T, 1e-9), 0, 1);
      return new CGPoint(lo.X + (hi.X - lo.X) * alpha, lo.Y + (hi.Y - lo.Y) * alpha);
   }

   /// <summary>Index of the last element for which <paramref name="isBefore"/> holds; zero when none does.</summary>
   private static int Index(int count, Func<int, bool> isBefore) {
      int lo = 0;
      int hi = count - 1;
      while (lo < hi) {
         // The midpoint rounds up so lo = mid always makes progress and the search cannot loop
         // forever.
         int mid = (lo + hi + 1) / 2;
         if (isBefore(mid)) lo = mid;
         else hi = mid - 1;
      }
      return lo;
   }

   /// <summary>The idle fade of one burst of activity at the given time.</summary>
   internal static double Faded((double start, double end) burst, double time) =>
      1 - CGMath.Clamp((time - burst.end - IdleDelay) / FadeOut, 0, 1);

   /// <summary>The pointer at one moment.</summary>
   public record struct State(double X, double Y, int Cursor, double Opacity, double Scale) {
      public readonly CGPoint Point => new CGPoint(X, Y);
   }

   /// <summary>
   /// Anchor is a mutable struct so that the tangents and averaged positions can be set in place in
   /// the lists and arrays.
   /// </summary>
   private struct Anchor {
      public double T;
      public double X;
      public double Y;
      public double Mx;
      public double My;

      public Anchor(double t, double x, double y) {
         T = t;
         X = x;
         Y = y;
         Mx = 0;
         My = 0;
      }
   }
}
