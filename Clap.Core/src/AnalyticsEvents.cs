/*
 * Builds the event records that Analytics captures, each pairing one of four fixed event names
 * with a property dictionary. Several factories share one name, such as "capture taken", and tell
 * their events apart by a "kind" property. Durations pass through Analytics.Seconds, so reported
 * lengths are rounded, and enumerations go out as raw values.
 */
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core
{
    /// <summary>
    /// A captured event, named in our own vocabulary.
    /// </summary>
    public sealed record AnalyticsEvent(string Name, IReadOnlyDictionary<string, object> Properties);

    /// <summary>
    /// The shared-data facts this build reports. Kept to counts, sizes, durations and our
    /// own enumerations: nothing here ever names a person's file, window, colour or text.
    /// </summary>
    public static class AnalyticsEvents
    {
        public const string CaptureTaken = "capture taken";
        public const string EditorOpened = "editor opened";
        public const string ExportSaved = "export saved";
        public const string RecordingFinished = "recording finished";

        public static AnalyticsEvent Screenshot(string kind, int? sharpness = null)
        {
            var properties = new Dictionary<string, object> { ["kind"] = kind };
            // Sharpness is added only when it has a value, so a null leaves the key out rather
            // than storing a null property.
            if (sharpness is { } value) properties["sharpness"] = value;
            return new AnalyticsEvent(CaptureTaken, properties);
        }

        /// <summary>
        /// Shares the CaptureTaken name with Screenshot and ScrollingCapture; only "kind" separates
        /// them in the reports.
        /// </summary>
        public static AnalyticsEvent Text() => new AnalyticsEvent(
            CaptureTaken,
            new Dictionary<string, object> { ["kind"] = "text" }
        );

        public static AnalyticsEvent ScrollingCapture(string source, bool stoppedEarly) =>
            new AnalyticsEvent(
                CaptureTaken,
                new Dictionary<string, object>
                {
                    ["kind"] = "scrolling",
                    ["source"] = source,
                    ["stopped_early"] = stoppedEarly,
                }
            );

        public static AnalyticsEvent Editor(string editor) => new AnalyticsEvent(
            EditorOpened,
            new Dictionary<string, object> { ["editor"] = editor }
        );

        /// <summary>
        /// Whether a frame was on, and which showcase it had when it was.
        /// </summary>
        public static AnalyticsEvent ScreenshotSaved(FrameSettings? frame) => new AnalyticsEvent(
            ExportSaved,
            new Dictionary<string, object>
            {
                ["kind"] = "screenshot",
                ["frame"] = frame?.Enabled == true,
                ["showcase"] = frame is { Enabled: true } f
                    ? FrameSettings.RawValue(f.Showcase)
                    : "none",
            }
        );

        /// <summary>
        /// ToDictionary builds a new dictionary, so changes the caller makes to the facts
        /// afterwards do not reach the event; a null facts throws.
        /// </summary>
        public static AnalyticsEvent RecordingSaved(IReadOnlyDictionary<string, object> facts) =>
            new AnalyticsEvent(ExportSaved, facts.ToDictionary(kv => kv.Key, kv => kv.Value));

        public static string RecordingKind(bool window, bool region)
        {
            // Window wins when both flags are set, so (true, true) gives "window", and (false,
            // false) falls through to "screen".
            if (window) return "window";
            if (region) return "region";
            return "screen";
        }

        /// <summary>
        /// The recording facts. Without <c>screen</c>, only the length and whether the limit
        /// stopped it are reported.
        /// </summary>
        public static AnalyticsEvent Recording(
            double duration,
            bool stoppedByLimit,
            ScreenFacts screen
        )
        {
            // The length is rounded before it leaves, for example 47.3 seconds gives 45, and 130
            // seconds gives 120 by rounding to 30.
            var properties = new Dictionary<string, object>
            {
                ["seconds"] = Analytics.Seconds(duration),
                ["stopped_by_limit"] = stoppedByLimit,
            };
            // With a null screen the event carries only seconds and stopped_by_limit.
            if (screen is { } s)
            {
                properties["kind"] = s.Kind;
                // The enums are turned into their raw values here instead of leaving Analytics to
                // format them as enum names.
                properties["quality"] = SwiftRawValue.Of(s.Quality);
                properties["fps"] = s.Fps;
                properties["sound"] = SwiftRawValue.Of(s.Sound);
                properties["camera"] = s.Camera;
            }
            return new AnalyticsEvent(RecordingFinished, properties);
        }

        /// <summary>
        /// These are the optional recording details that Recording copies into properties when they
        /// are supplied.
        /// </summary>
        public sealed record ScreenFacts(
            string Kind,
            VideoQuality Quality,
            int Fps,
            AudioSource Sound,
            bool Camera
        );
    }
}
