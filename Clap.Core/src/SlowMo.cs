namespace Clap.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// One slowed-down stretch of a recording's playback timeline.
///
/// For the stretch from `Start` to `End` (seconds) one owns `Speed` (a playback rate, within
/// `SpeedChoices`): 0.5 plays at half speed, 0.25 plays four times slower.
///
/// When `Eases` is set (the default) the slow-mo eases in and out at its edges in stepped speed
/// segments rather than jumping between speeds. Each ease lasts the shorter of 0.3s and 40% of the
/// stretch. Turn `Eases` off for an abrupt change.
///
/// `Smooth` asks for the slowed video to be resampled through computed frames rather than duplicating
/// the original frames.
///
/// `Muted` silences the stretch.
[JsonConverter(typeof(SwiftCodableConverter<SlowMo>))]
public record struct SlowMo: ISwiftCodable<SlowMo>
{
    /// The playback-speed choices a slow-mo owns; the first is the slowest.
    public static readonly (double, double) Speeds = (0.1, 1.0);

    /// <summary>
    /// Keep the list ascending, because Slowest takes the first entry that passes. At 60 fps, 0.1
    /// and 0.25 give 6 and 15 frames per second, so 0.5 (30 fps) is chosen.
    /// </summary>
    public static readonly IReadOnlyList<double> SpeedChoices =
        [Speeds.Item1, 0.25, 0.5, 0.75, Speeds.Item2];

    public const double MinimumLength = 0.3;
    public const double DefaultLength = 1.5;
    public const double DefaultSpeed = 0.5;

    /// Seconds of the stretch spent easing (at most) before reaching full slow or returning to normal.
    public const double RampSeconds = 0.3;

    /// At most this share of the stretch is spent easing in (and the same out), so on a short stretch
    /// the eases bridge it rather than leaving a plateau.
    public const double RampShare = 0.4;

    /// How many segments each ease splits into.
    public const int RampSteps = 8;

    /// The lowest frame rate a slowed stretch may play at.
    public const double RealFramesPerSecond = 24;

    public Guid Id { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public double Speed { get; set; }
    public bool Eases { get; set; }
    public bool Smooth { get; set; }
    public bool Muted { get; set; }

    public SlowMo(
        double start,
        double end,
        double speed = DefaultSpeed,
        bool eases = true,
        bool smooth = true,
        bool muted = false,
        Guid? id = null)
    {
        // A new identity is generated only when none is given, as when creating rather than
        // decoding.
        Id = id ?? Guid.NewGuid();
        Start = start;
        End = end;
        Speed = speed;
        Eases = eases;
        Smooth = smooth;
        Muted = muted;
    }

    public static SlowMo FromJson(JsonNode node)
    {
        // Missing optional keys take the constructor defaults, so older JSON without speed or
        // flags still loads.
        JsonObject o = RecordingJson.Keyed(node, "SlowMo");
        return new SlowMo(
            RecordingJson.DecodeDouble(o, "start"),
            RecordingJson.DecodeDouble(o, "end"),
            RecordingJson.DoubleIfPresent(o, "speed") ?? DefaultSpeed,
            RecordingJson.BoolIfPresent(o, "eases") ?? true,
            RecordingJson.BoolIfPresent(o, "smooth") ?? true,
            RecordingJson.BoolIfPresent(o, "muted") ?? false,
            RecordingJson.DecodeUuid(o, "id"));
    }

    public readonly JsonNode ToJson() =>
        new JsonObject
        {
            ["id"] = Id.ToString("D").ToUpperInvariant(),
            ["start"] = (JsonNode)Start,
            ["end"] = (JsonNode)End,
            ["speed"] = (JsonNode)Speed,
            ["eases"] = (JsonNode)Eases,
            ["smooth"] = (JsonNode)Smooth,
            ["muted"] = (JsonNode)Muted,
        };

    public readonly double Length => End - Start;

    /// <summary>
    /// The interval is half-open, so two adjacent stretches never both contain their shared
    /// boundary.
    /// </summary>
    public readonly bool Contains(double s) => s >= Start && s < End;

    /// The slowest choice for the recording's frame rate: the slowed frame rate has to stay at or above
    /// 24. 1 when no slower choice keeps it there.
    public static double Slowest(double frameRate) =>
        SpeedChoices.FirstOrDefault(speed => frameRate * speed >= RealFramesPerSecond - 1e-6, Speeds.Item2);

    /// The seconds of each end spent easing (see `Profile`): the shorter of 0.3s or 40% of the stretch.
    /// 0 when eases are off.
    public readonly double RampLength =>
        !Eases ? 0 : Math.Min(RampSeconds, RampShare * Math.Max(Length, 0));

    /// The playback legs of the stretch: (start, end, rate) steps from `base`, converging to Speed when
    /// eases are on. The eased speed is a smoothstep curve in log speed, in `RampSteps` steps of equal
    /// time per end. With eases off, or a flat base, the stretch is one leg at Speed.
    public readonly List<(double Start, double End, double Rate)> Profile(double @base)
    {
        double ramp = RampLength;
        // Log is undefined at zero or below, so a non-positive rate falls back to one flat leg, as
        // do a zero ramp and a base already equal to Speed.
        if (ramp <= 1e-9 || Math.Abs(@base - Speed) <= 1e-9 || @base <= 0 || Speed <= 0)
        {
            return [(Start, End, Speed)];
        }

        // Interpolating in log space spaces the rates geometrically: from base 1 to Speed 0.25,
        // halfway is 0.5, not 0.625.
        double logBase = Math.Log(@base);
        double logSpeed = Math.Log(Speed);

        List<(double Start, double End, double Rate)> legs = [];

        static double Eased(int i)
        {
            // Each step samples the curve at its midpoint, so u runs from 1/16 to 15/16 and no
            // step lands exactly on base or Speed. For i = 0, u = 0.0625 and the eased share is
            // about 0.011.
            double u = (i + 0.5) / RampSteps;
            return u * u * (3 - 2 * u);
        }

        for (int i = 0; i < RampSteps; i++)
        {
            legs.Add((
                Start + ramp * i / RampSteps,
                Start + ramp * (i + 1) / RampSteps,
                Math.Exp(logBase + ((logSpeed - logBase) * Eased(i)))));
        }

        // The plateau is never negative because the ramp is at most 40% of Length. On a 0.5s
        // stretch the ramp is 0.2s and the plateau is 0.1s.
        legs.Add((Start + ramp, End - ramp, Speed));

        // The ease out reuses the same curve with base and Speed swapped, mirroring the ease in
        // back to base.
        for (int i = 0; i < RampSteps; i++)
        {
            legs.Add((
                End - ramp + (ramp * i / RampSteps),
                End - ramp + (ramp * (i + 1) / RampSteps),
                Math.Exp(logSpeed + ((logBase - logSpeed) * Eased(i)))));
        }

        // Close the last leg onto the boundary with no floating-point drift.
        (double Start, double End, double Rate) last = legs[^1];
        legs[^1] = (last.Start, End, last.Rate);

        return legs;
    }
}
