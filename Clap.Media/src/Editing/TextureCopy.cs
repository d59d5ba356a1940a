    /*
     * Copies a whole width-by-height source subresource into target subresource 0, either as one
     * copy or as two stacked copies split at an even row.
     */
    using System;
    using Vortice.Direct3D11;
    using Vortice.Mathematics;

    namespace Clap.Media.Editing
    {
        public static class TextureCopy
        {
            public static void Whole(ID3D11DeviceContext context, ID3D11Texture2D target, ID3D11Texture2D source, int sourceSubresource, int width, int height)
            {
                // Half the height rounded down to even, at least 2: height 1080 gives 540, and
                // height 7 gives 2.
                int split = Math.Max(2, (height / 2) & ~1);
                // Only heights of 2 or less take the single-copy path.
                if (split >= height)
                {
                    context.CopySubresourceRegion(target, 0, 0, 0, 0, source, (uint)sourceSubresource, new Box(0, 0, 0, width, height, 1));
                    return;
                }

                context.CopySubresourceRegion(target, 0, 0, 0, 0, source, (uint)sourceSubresource, new Box(0, 0, 0, width, split, 1));
                // The lower band starts at target row split, so the two bands meet without a gap.
                context.CopySubresourceRegion(target, 0, 0, (uint)split, 0, source, (uint)sourceSubresource, new Box(0, split, 0, width, height, 1));
            }
        }
    }
