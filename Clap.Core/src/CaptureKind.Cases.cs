/*
 * Lists every kind of capture the app can start, from still shots and recordings to scrolling
 * captures, recent captures and the scratch pad. Each case carries a camelCase JSON name. Stored
 * or sent values therefore depend on those strings, not on the order of the cases or their C#
 * names, so renaming a string changes what is read back.
 */
using System.Text.Json.Serialization;

namespace Clap.Core;

public enum CaptureKind
{
    [JsonStringEnumMemberName("screen")] Screen,
    [JsonStringEnumMemberName("region")] Region,
    [JsonStringEnumMemberName("window")] Window,
    [JsonStringEnumMemberName("text")] Text,
    [JsonStringEnumMemberName("recordScreen")] RecordScreen,
    [JsonStringEnumMemberName("recordRegion")] RecordRegion,
    [JsonStringEnumMemberName("recordWindow")] RecordWindow,
    [JsonStringEnumMemberName("scrollingArea")] ScrollingArea,
    [JsonStringEnumMemberName("scrollingVideo")] ScrollingVideo,
    [JsonStringEnumMemberName("recentCaptures")] RecentCaptures,
    [JsonStringEnumMemberName("scratchPad")] ScratchPad,
    /// <summary>A capture started by a timer running out, short or long.</summary>
    [JsonStringEnumMemberName("timer")] Timer,
    [JsonStringEnumMemberName("longTimer")] LongTimer,
}
