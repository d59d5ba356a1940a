namespace Clap.Core;

/// <summary>
/// Orientation helpers: which orientations turn the picture sideways, and the
/// transform that brings stored pixels upright.
/// </summary>
public static class ImageOrientations
{
    /// <summary>True when the orientation turns the picture sideways.</summary>
    public static bool IsSideways(this ImageOrientation o)
        => o is ImageOrientation.Left or ImageOrientation.LeftMirrored
            or ImageOrientation.Right or ImageOrientation.RightMirrored;

    /// <summary>
    /// The transform from a target's stored pixels to upright presentation,
    /// origin at the size's origin. <paramref name="yUp"/> for a y-up source.
    /// </summary>
    public static CGAffineTransform UprightTransform(
        this ImageOrientation o,CGSize stored,bool yUp=false)
    {
        double w=stored.Width,h=stored.Height;
        // Each transform maps the stored rectangle back onto the origin. For Right, (x,y) goes to
        // (h-y, x), so a stored 1920x1080 corner (0,0) lands at (1080,0).
        var t=o switch
        {
            ImageOrientation.UpMirrored=>new CGAffineTransform(-1,0,0,1,w,0),
            ImageOrientation.Down=>new CGAffineTransform(-1,0,0,-1,w,h),
            ImageOrientation.DownMirrored=>new CGAffineTransform(1,0,0,-1,0,h),
            ImageOrientation.LeftMirrored=>new CGAffineTransform(0,1,1,0,0,0),
            ImageOrientation.Right=>new CGAffineTransform(0,1,-1,0,h,0),
            ImageOrientation.RightMirrored=>new CGAffineTransform(0,-1,-1,0,h,w),
            ImageOrientation.Left=>new CGAffineTransform(0,-1,1,0,0,w),
            _=>CGAffineTransform.Identity,
        };
        if(!yUp)return t;
        // For a y-up source, flip y about the stored height, apply t, then flip back about the
        // presented height. A sideways orientation swaps the sides, so the presented height is w.
        double stageH=o.IsSideways()?w:h;
        return new CGAffineTransform(1,0,0,-1,0,h)
            .Concatenating(t)
            .Concatenating(new CGAffineTransform(1,0,0,-1,0,stageH));
    }
}
