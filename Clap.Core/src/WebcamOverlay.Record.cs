using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core
{
    /// <summary>
    /// The bubble in the output frame: where the selfie cam sits, how it is shaped, and where it has been moved to through
    /// time.
    ///
    /// Keyframes animate corner, centre and size only. Shape, border, shadow and mirroring are styling: a bubble that
    /// changed shadow halfway through would not read as a bubble moving.
    /// </summary>
    [JsonConverter(typeof(SwiftCodableConverter<WebcamOverlay>))]
    public partial record struct WebcamOverlay : ISwiftCodable<WebcamOverlay>, IEquatable<WebcamOverlay>
    {
        public bool Visible { get; set; }

        /// <summary>
        /// Null means free-floating: `Center` is where the bubble is.
        /// </summary>
        public WebcamCorner? Corner { get; set; }
        public CGPoint Center { get; set; }
        public double Size { get; set; }
        public WebcamShape Shape { get; set; }
        public bool Border { get; set; }
        public bool Shadow { get; set; }
        public bool Mirrored { get; set; }
        public WebcamPopOut? PopOut { get; set; }

        /// <summary>
        /// Sorted by `T` ascending.
        /// </summary>
        public ValueArray<WebcamKeyframe> Keyframes { get; set; }

        /// <summary>
        /// How long the bubble takes to travel between two keyframes, in seconds.
        /// </summary>
        public double Glide { get; set; }

        public static readonly (double min, double max) Sizes = (0.1, 0.6);

        /// <summary>
        /// Fractions of the frame's shorter side.
        /// </summary>
        public const double DefaultSize = 0.24;

        /// <summary>
        /// Fraction of the frame the bubble sits in from its corner.
        /// </summary>
        public const double Inset = 0.04;

        public static readonly (double min, double max) Glides = (0.2, 2);
        public const double DefaultGlide = 0.6;

        /// <summary>
        /// Two keyframes this close are the same moment.
        /// </summary>
        public const double SameMoment = 0.02;

        public WebcamOverlay()
        {
            Visible = true;
            Corner = WebcamCorner.BottomRight;
            Center = new CGPoint(0.5, 0.5);
            Size = DefaultSize;
            Shape = WebcamShape.Circle;
            Border = true;
            Shadow = true;
            Mirrored = true;
            PopOut = null;
            Keyframes = ValueArray.Create<WebcamKeyframe>(ReadOnlySpan<WebcamKeyframe>.Empty);
            Glide = DefaultGlide;
        }
    }

    public partial record struct WebcamOverlay
    {
        /// <summary>
        /// Whether the bubble moves at all. It does not until it has been given a keyframe.
        /// </summary>
        public readonly bool Moves => !Keyframes.IsEmpty;

        /// <summary>
        /// The bubble as it sits at a keyframe.
        /// </summary>
        public readonly WebcamOverlay At(WebcamKeyframe k)
        {
            var p = this;
            // Keyframes are cleared so the returned overlay is static. Its Rect then reads the
            // keyframe's place instead of recursing back into motion.
            p.Keyframes = ValueArray.Create<WebcamKeyframe>(ReadOnlySpan<WebcamKeyframe>.Empty);
            p.Corner = k.Corner;
            p.Center = k.Center;
            p.Size = CGMath.Clamp(k.Size, Sizes.min, Sizes.max);
            return p;
        }

        /// <summary>
        /// The keyframes the bubble sits between, and how far through the glide between them it is. Null when it has no
        /// keyframes.
        ///
        /// A keyframe's glide is the *tail* of its segment, so the bubble arrives at a keyframe exactly at its time.
        /// </summary>
        public readonly (WebcamKeyframe from, WebcamKeyframe? to, double weight)? Motion(double t)
        {
            if (Keyframes.IsEmpty)
            {
                return null;
            }
            var first = Keyframes[0];

            // The last keyframe already passed.
            int? leaving = null;
            // This scans from the end because Keyframes is sorted by T, so the first hit is the
            // latest keyframe at or before t. A keyframe exactly at t counts as already passed.
            for (var i = Keyframes.Count - 1; i >= 0; i--)
            {
                if (Keyframes[i].T <= t)
                {
                    leaving = i;
                    break;
                }
            }

            if (leaving is null)
            {
                // Before the first keyframe the bubble holds the first keyframe's place, not the
                // overlay's own Corner and Center.
                return (first, null, 0);
            }
            // After the last keyframe there is nothing to glide toward, so the bubble stays at the
            // last keyframe.
            if (leaving.Value + 1 >= Keyframes.Count)
            {
                return (Keyframes[leaving.Value], null, 0);
            }

            var from = Keyframes[leaving.Value];
            var to = Keyframes[leaving.Value + 1];
            // The glide is capped at the gap between the two keyframes, so a segment shorter than
            // Glide starts moving as soon as it leaves `from`. A negative Glide counts as zero.
            var glide = Math.Min(Math.Max(Glide, 0), to.T - from.T);
            // The glide sits at the end of the segment: u runs from 0 at to.T - glide up to 1 at
            // to.T. With keyframes at 2 and 5 and Glide 0.6, the bubble holds until 4.4, is
            // halfway at 4.7 and arrives at 5. A zero glide gives u = 1, which is a jump exactly
            // at to.T.
            var u = glide > 0 ? (t - (to.T - glide)) / glide : 1;
            if (u <= 0)
            {
                return (from, null, 0);
            }
            return (from, to, Eased(Math.Min(u, 1)));
        }

        /// <summary>
        /// Eases in and out of a glide, without overshoot.
        /// </summary>
        public static double Eased(double u)
        {
            // This is 6u^5 - 15u^4 + 10u^3. It maps 0 to 0 and 1 to 1, and its first and second
            // derivatives are zero at both ends, so motion starts and stops smoothly. For u in [0,
            // 1] the result stays in [0, 1]; u = 0.5 gives 0.5.
            return u * u * u * (u * (u * 6 - 15) + 10);
        }

        /// <summary>
        /// Where the bubble is on screen at `t`, bridging the glide between the keyframes around it.
        /// </summary>
        public readonly CGRect Rect(CGSize canvas, double t)
        {
            if (!(Motion(t) is (var leaving, var arriving_, var weight)))
            {
                return Rect(canvas);
            }

            var now = At(leaving).Rect(canvas);
            if (!(arriving_ is {} arriving))
            {
                return now;
            }
            var then = At(arriving).Rect(canvas);

            // Mixes the rects' centres, because a bubble in its corner is not at its `Center`.
            double Mixed(double x, double y) => x + (y - x) * weight;
            // Width and height are mixed separately and each is rounded before the origin is
            // worked out from them. The origin therefore stays centred on the mixed midpoint to
            // the nearest unit.
            var w = CGMath.Rounded(Mixed(now.Width, then.Width));
            var h = CGMath.Rounded(Mixed(now.Height, then.Height));
            return new CGRect(
                CGMath.Rounded(Mixed(now.MidX, then.MidX) - w / 2),
                CGMath.Rounded(Mixed(now.MidY, then.MidY) - h / 2),
                w,
                h);
        }

        /// <summary>
        /// The bubble exactly as it shows at `t` - keyframe moves bridged.
        /// </summary>
        public readonly WebcamOverlay Placed(double t, CGSize canvas)
        {
            if (!(Motion(t) is (var leaving, var arriving_, var weight)))
            {
                return this;
            }
            if (!(arriving_ is {} arriving))
            {
                return At(leaving);
            }

            var rect = Rect(canvas, t);
            // Moved turns the mixed rect into a free-floating centre. A bubble caught mid-glide
            // between two corners is therefore placed by Center with Corner null.
            var p = At(leaving).Moved(rect, canvas);
            // Size is mixed directly here rather than taken from the rect. The rect's width
            // depends on the shape's aspect and on rounding, so reading Size back from it would
            // drift.
            p.Size = leaving.Size + (arriving.Size - leaving.Size) * weight;
            return p;
        }

        /// <summary>
        /// The keyframe at `t`, if there is one.
        /// </summary>
        public readonly int? KeyframeIndex(double t)
        {
            for (var i = 0; i < Keyframes.Count; i++)
            {
                // This returns the first match in time order. Two keyframes closer together than
                // SameMoment cannot both be reached through this method.
                if (Math.Abs(Keyframes[i].T - t) <= SameMoment)
                {
                    return i;
                }
            }
            return null;
        }

        /// <summary>
        /// Pins the bubble as `place` has it at `t`, replacing a keyframe already there.
        /// </summary>
        public void SetKeyframe(double t, WebcamOverlay place)
        {
            var size = CGMath.Clamp(place.Size, Sizes.min, Sizes.max);
            if (KeyframeIndex(t) is {} i)
            {
                // The keyframe keeps its old T rather than taking the new t. Nudging a keyframe
                // within SameMoment therefore never moves it in time, and the order stays sorted.
                Keyframes = Keyframes.SetItem(i, new WebcamKeyframe(Keyframes[i].T, place.Corner, place.Center, size));
            }
            else
            {
                // The new keyframe is re-sorted into place because Motion depends on Keyframes
                // being ordered by T.
                Keyframes = Keyframes
                    .Add(new WebcamKeyframe(t, place.Corner, place.Center, size))
                    .OrderBy(k => k.T)
                    .ToValueArray();
            }
        }

        /// <summary>
        /// Turns a bubble that stays put into one that glides: its first keyframe is where it already is, at `t`.
        /// </summary>
        public void StartMoving(double t)
        {
            // Once the bubble has a keyframe, this does nothing, so calling it again never resets
            // the existing motion.
            if (!Keyframes.IsEmpty)
            {
                return;
            }
            Keyframes = ValueArray.Create(new WebcamKeyframe(t, Corner, Center, Size));
        }

        /// <summary>
        /// Stops moving and stays where the bubble was at `t` - `StartMoving` in reverse.
        /// </summary>
        public void StopMoving(double t, CGSize canvas)
        {
            // This is read before Keyframes is cleared, because Placed needs the keyframes to know
            // where the bubble is at t.
            var p = Placed(t, canvas);
            Corner = p.Corner;
            Center = p.Center;
            Size = p.Size;
            Keyframes = ValueArray.Create<WebcamKeyframe>(ReadOnlySpan<WebcamKeyframe>.Empty);
        }

        /// <summary>
        /// Removes a keyframe. Removing the last one leaves the bubble where that keyframe had it.
        /// </summary>
        public void RemoveKeyframe(int i)
        {
            if (i < 0 || i >= Keyframes.Count)
            {
                return;
            }
            var keyframe = Keyframes[i];
            var remaining = Keyframes;
            Keyframes = remaining.RemoveAt(i);
            // Without keyframes, Rect(canvas, t) falls back to the overlay's own fields. Copying
            // the removed keyframe into them keeps the bubble from jumping back to a stale place.
            if (Keyframes.IsEmpty)
            {
                Corner = keyframe.Corner;
                Center = keyframe.Center;
                Size = keyframe.Size;
            }
        }

        /// <summary>
        /// The overlay's bubble size in `canvas`.
        /// </summary>
        public readonly CGSize BubbleSize(CGSize canvas)
        {
            var side = CGMath.Clamp(Size, Sizes.min, Sizes.max) * Math.Min(canvas.Width, canvas.Height);
            // Scaling by the square root of the aspect keeps the area at side squared for every
            // shape. For example, with side 200 and an aspect of 4, the bubble is 400 by 100.
            var aspect = WebcamShapes.Aspect(Shape);
            return new CGSize(
                CGMath.Rounded(side * Math.Sqrt(aspect)),
                CGMath.Rounded(side / Math.Sqrt(aspect)));
        }

        /// <summary>
        /// The bubble's inset from the frame edge.
        /// </summary>
        public static double CornerInset(CGSize canvas)
        {
            return CGMath.Rounded(Inset * Math.Min(canvas.Width, canvas.Height));
        }

        /// <summary>
        /// Where the bubble sits on screen: pinned to its corner, or placed at `center`.
        /// </summary>
        public readonly CGRect Rect(CGSize canvas)
        {
            var bubble = BubbleSize(canvas);
            // The bubble is capped at the canvas size so the clamp below always has a non-negative
            // range.
            var w = Math.Min(bubble.Width, canvas.Width);
            var h = Math.Min(bubble.Height, canvas.Height);
            double x;
            double y;
            if (Corner is {} corner)
            {
                var inset = CornerInset(canvas);
                x = corner.IsRight() ? canvas.Width - inset - w : inset;
                y = corner.IsBottom() ? canvas.Height - inset - h : inset;
            }
            else
            {
                x = Center.X * canvas.Width - w / 2;
                y = Center.Y * canvas.Height - h / 2;
            }
            // Rounding comes first, then the clamp keeps the whole bubble inside the canvas. A
            // Center near an edge therefore pins the bubble against that edge rather than letting
            // it spill over.
            x = Math.Min(Math.Max(CGMath.Rounded(x), 0), canvas.Width - w);
            y = Math.Min(Math.Max(CGMath.Rounded(y), 0), canvas.Height - h);
            return new CGRect(x, y, w, h);
        }

        /// <summary>
        /// The overlay placed at `rect`: free-floating, centred on it.
        /// </summary>
        public readonly WebcamOverlay Moved(CGRect rect, CGSize canvas)
        {
            var p = this;
            p.Corner = null;
            // Dividing by at least 1 avoids dividing by zero on an empty canvas.
            p.Center = new CGPoint(rect.MidX / Math.Max(canvas.Width, 1), rect.MidY / Math.Max(canvas.Height, 1));
            return p;
        }

        /// <summary>
        /// The styling as one value: every control in the settings popover reads and writes it whole.
        /// </summary>
        public WebcamStyle Style
        {
            readonly get => new WebcamStyle(Size, Shape, Border, Shadow, Mirrored, Corner);
            set
            {
                Size = value.Size;
                Shape = value.Shape;
                Border = value.Border;
                Shadow = value.Shadow;
                Mirrored = value.Mirrored;
                // A style with no corner leaves the current Corner as it is. Setting the style
                // never unpins the bubble into free-floating mode.
                if (value.Corner is {} corner)
                {
                    Corner = corner;
                }
            }
        }
    }

    /// <summary>
    /// JSON encode and decode for `WebcamOverlay`.
    /// </summary>
    public partial record struct WebcamOverlay
    {
        internal static CGPoint? TryPoint(JsonObject? o, string key)
        {
            if (!(RecordingJson.Present(o, key) is JsonObject obj))
            {
                return null;
            }
            if (!(RecordingJson.TryAsDouble(RecordingJson.Present(obj, "x"), out var x) &&
                  RecordingJson.TryAsDouble(RecordingJson.Present(obj, "y"), out var y)))
            {
                return null;
            }
            return new CGPoint(x, y);
        }

        public static WebcamOverlay FromJson(JsonNode node)
        {
            var o = RecordingJson.Keyed(node, "WebcamOverlay");
            var defaults = new WebcamOverlay();
            var visible = RecordingJson.TryBool(o, "visible") ?? defaults.Visible;
            // An absent corner key decodes as free-floating. This matches ToJson, which leaves the
            // key out when Corner is null.
            var corner = RecordingJson.TryString(o, "corner") is {} raw ?
                WebcamCorners.FromRaw(raw) : null;
            // A missing or malformed centre falls back to the default, and any stored value is
            // clamped into the unit square.
            var center = TryPoint(o, "center") is {} point ?
                new CGPoint(CGMath.Clamp(point.X, 0, 1), CGMath.Clamp(point.Y, 0, 1)) :
                defaults.Center;
            var size = CGMath.Clamp(RecordingJson.TryDouble(o, "size") ?? defaults.Size, Sizes.min, Sizes.max);
            var shape = (RecordingJson.TryString(o, "shape") is {} shapeRaw ?
                WebcamShapes.FromRaw(shapeRaw) :
                (WebcamShape?)null) ?? defaults.Shape;
            var border = RecordingJson.TryBool(o, "border") ?? defaults.Border;
            var shadow = RecordingJson.TryBool(o, "shadow") ?? defaults.Shadow;
            var mirrored = RecordingJson.TryBool(o, "mirrored") ?? defaults.Mirrored;

            // Sorted, because a hand-edited file's order is not the app's.
            var keyframes = (RecordingJson.TryValue<ValueArray<WebcamKeyframe>>(() => RecordingJson.Present(o, "keyframes") is {} list ?
                        RecordingJson.DecodeArray(list, "keyframes", WebcamKeyframe.FromJson) :
                        (ValueArray<WebcamKeyframe>?)null) ??
                    ValueArray.Create<WebcamKeyframe>(ReadOnlySpan<WebcamKeyframe>.Empty))
                .OrderBy(k => k.T)
                .ToValueArray();
            var glide = CGMath.Clamp(RecordingJson.TryDouble(o, "glide") ?? defaults.Glide, Glides.min, Glides.max);
            var popOut = RecordingJson.TryValue<WebcamPopOut>(() => RecordingJson.Present(o, "popOut") is {} n ?
                WebcamPopOut.FromJson(n) :
                null);
            return new WebcamOverlay
            {
                Visible = visible,
                Corner = corner,
                Center = center,
                Size = size,
                Shape = shape,
                Border = border,
                Shadow = shadow,
                Mirrored = mirrored,
                PopOut = popOut,
                Keyframes = keyframes,
                Glide = glide,
            };
        }

        public readonly JsonNode ToJson()
        {
            var o = new JsonObject
            {
                ["visible"] = Visible,
            };
            if (Corner is {} corner)
            {
                o["corner"] = corner.RawValue();
            }
            o["center"] = new JsonObject
            {
                ["x"] = Center.X,
                ["y"] = Center.Y,
            };
            o["size"] = Size;
            o["shape"] = Shape.RawValue();
            o["border"] = Border;
            o["shadow"] = Shadow;
            o["mirrored"] = Mirrored;
            if (!Keyframes.IsEmpty)
            {
                o["keyframes"] = RecordingJson.ToArray(Keyframes, k => k.ToJson());
            }
            o["glide"] = Glide;
            if (PopOut is {} popOut)
            {
                o["popOut"] = popOut.ToJson();
            }
            return o;
        }
    }
}
