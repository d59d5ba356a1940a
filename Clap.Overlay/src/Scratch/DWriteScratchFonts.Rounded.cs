using Clap.Platform;
using Vortice.DirectWrite;

namespace Clap.Overlay.Scratch;

public sealed partial class DWriteScratchFonts
{
    /// <summary>
    /// The rounded face's own collection, registered from the font's bytes through an in-memory
    /// loader; null when the bytes are absent or DirectWrite refuses them, and the rounded face
    /// then falls back to the display sans.
    /// </summary>
    private static unsafe IDWriteFontCollection? LoadRounded()
    {
        var data = NunitoFont.Data;
        if (data.IsEmpty) return null;
        try
        {
            using var factory = OverlayGraphics.Write.QueryInterface<IDWriteFactory5>();
            RoundedLoader = factory.CreateInMemoryFontFileLoader();
            factory.RegisterFontFileLoader(RoundedLoader);
            IDWriteFontFile file;
            // Without an owner the loader keeps its own copy of the bytes.
            fixed (byte* bytes = data)
                file = RoundedLoader.CreateInMemoryFontFileReference(factory, (nint)bytes, (uint)data.Length, null);
            using (file)
            {
                using var builder = factory.CreateFontSetBuilder();
                builder.AddFontFile(file);
                using var set = builder.CreateFontSet();
                return factory.CreateFontCollectionFromFontSet(set);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Warn("pad", "the rounded font didn't load: " + e.Message);
            return null;
        }
    }
}
