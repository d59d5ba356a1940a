// Plain stand-in for the NuGet package Vortice.DirectWrite (namespace Vortice.DirectWrite), which no registry here serves.
// Only what Clap calls; methods do nothing and create methods return new empty objects.
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

public enum FactoryType { Shared, Isolated }
public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, SemiLight = 350, Normal = 400, Medium = 500, SemiBold = 600, Bold = 700, ExtraBold = 800, Black = 900, ExtraBlack = 950 }
public enum FontStyle { Normal, Oblique, Italic }
public enum FontStretch { Undefined, UltraCondensed, ExtraCondensed, Condensed, SemiCondensed, Normal, SemiExpanded, Expanded, ExtraExpanded, UltraExpanded }
public enum TextAlignment { Leading, Trailing, Center, Justified }
public enum ParagraphAlignment { Near, Far, Center }
public enum WordWrapping { Wrap, NoWrap, EmergencyBreak, WholeWord, Character }

public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared) where T : IDWriteFactory
        => (T)Activator.CreateInstance(typeof(T))!;
}

public partial class IDWriteFactory : ComObject { }
public partial class IDWriteFontCollection : ComObject { }
public partial class IDWriteInMemoryFontFileLoader : ComObject { }
public partial class IDWriteTextFormat : ComObject { }
public partial class IDWriteTextFormat3 : IDWriteTextFormat { }
public partial class IDWriteTextLayout : IDWriteTextFormat { }
