using System;
using System.Collections.Generic;

namespace Clap.Core;

/// <summary>
/// The canvas’s zoom and pan, as pure math: hit-testing and tests read it
/// without a window or a renderer.
/// </summary>
public static class CanvasViewport
{
    /// <summary>Image height over what the area shows at fit.</summary>
    public const double TallRatio = 2.5;

    public const double MinZoom = 0.25, MaxScale = 32, WheelStep = 0.12, PreciseStep = 0.01,
        ZoomInKey = 1.25, ZoomOutKey = 0.8;
    /// <summary>Glide time constant in seconds: the gap closes by 63% per tau.</summary>
    public const double GlideTau = 0.055;
    public const double GlideMaxStep = 0.05;
    public const double NearestFrom = 2;
    public const double PixelGridGray = 0.5;
    public const double PixelGridAlphaFactor = 2.2;

    public static double FitScale(CGSize doc, CGRect area)
    {
        // A zero or negative document size falls back to scale 1 and avoids dividing by zero.
        if (doc.Width <= 0 || doc.Height <= 0) return 1;
        return Math.Min(1, Math.Min(area.Width / doc.Width, area.Height / doc.Height));
    }

    /// <summary>
    /// The starting zoom and pan: a tall image opens at the area’s width;
    /// otherwise (1, zero).
    /// </summary>
    public static (double Zoom, CGPoint Pan) Home(CGSize doc, CGSize image, double padding, CGRect area)
    {
        var fit = FitScale(doc, area);
        var naturalFit = Math.Min(1, area.Width / Math.Max(doc.Width, 1));
        // Only an image at least 2.5 times taller than fit, relative to the width fit, opens at
        // width; e.g. fit 0.2 and width fit 1 give zoom 5.
        if (naturalFit / fit < TallRatio) return (1, CGPoint.Zero);
        return (naturalFit / fit,
            new CGPoint(0, area.Height / 2 - image.Height * naturalFit / 2 - padding * naturalFit));
    }

    public static CGRect ImageRect(CGSize image, CGRect area, double scale, CGPoint pan)
    {
        var w = image.Width * scale;
        var h = image.Height * scale;
        return new CGRect(area.MidX - w / 2 + pan.X, area.MidY - h / 2 + pan.Y, w, h);
    }

    public static double ClampedZoom(double zoom, double factor, double fitScale) =>
        Math.Max(MinZoom, Math.Min(MaxScale / fitScale, zoom * factor));

    /// <summary>
    /// One frame of the glide toward the target: log zoom closes the returned step fraction of
    /// its remainder; done once the zoom and the pan, if it has a target, have arrived.
    /// </summary>
    public static (double Zoom, double Step, bool Done) GlideStep(
        double zoom, double target, double dt, CGPoint pan, CGPoint? panTarget)
    {
        // Caps a long frame at 50 ms so one stalled frame cannot jump the whole way.
        var c = Math.Min(GlideMaxStep, dt);
        // At 16 ms, k = 1 − e^(−16/55) ≈ 0.25 of the remaining log distance.
        var k = 1 - Math.Exp(-c / GlideTau);
        var l = Math.Log(zoom);
        var z = Math.Exp(l + (Math.Log(target) - l) * k);
        var atDepth = panTarget is { } t
            ? Annotation.Hypot(pan.X - t.X, pan.Y - t.Y) < 0.5
            : true;
        // Finished once within about 0.2% of the target zoom and half a point of the pan target.
        return (z, k, Math.Abs(Math.Log(z / target)) < 0.002 && atDepth);
    }

    /// <summary>The pixel grid’s opacity at a zoom: hidden below six screen pixels per image pixel, fading in over the next six to a tenth,
    /// and zero while under half a percent.</summary>
    public static double PixelGridAlpha(double pixelOnScreen)
    {
        if (pixelOnScreen < 6) return 0;
        // At 9 screen pixels per image pixel, alpha = 0.1 × 3/6 = 0.05.
        var a = 0.1 * Math.Min(1, (pixelOnScreen - 6) / 6);
        return a > 0.005 ? a : 0;
    }

    /// <summary>The image-pixel cell boundaries across the image, clipped to the visible part; an empty pair when the cell size is not positive.</summary>
    public static (List<double> X, List<double> Y) PixelGridLines(CGRect r, CGRect visible, double p, double device)
    {
        double Snap(double v) => CGMath.Rounded(v / device) * device;
        var xs = new List<double>();
        var ys = new List<double>();
        if (p <= 0) return (xs, ys);
        // Starts at the first cell boundary inside the visible area and stops at its right edge;
        // each line is snapped to the device pixel grid.
        for (var x = Math.Ceiling((visible.MinX - r.MinX) / p); ;)
        {
            var v = r.MinX + x * p;
            if (v >= visible.MaxX) break;
            xs.Add(Snap(v));
            x++;
        }
        for (var y = Math.Ceiling((visible.MinY - r.MinY) / p); ;)
        {
            var v = r.MinY + y * p;
            if (v >= visible.MaxY) break;
            ys.Add(Snap(v));
            y++;
        }
        return (xs, ys);
    }
}
