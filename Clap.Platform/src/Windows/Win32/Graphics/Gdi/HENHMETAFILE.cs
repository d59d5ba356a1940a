using System;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>
    /// An enhanced metafile handle.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HENHMETAFILE : IEquatable<HENHMETAFILE>
    {
        /// <summary>
        /// This type has no conversion to HGDIOBJ. An enhanced metafile is released through
        /// DeleteEnhMetaFile, not DeleteObject.
        /// </summary>
        public readonly nint Value;

        public HENHMETAFILE(nint value)
        {
            Value = value;
        }

        public unsafe HENHMETAFILE(void* value)
            : this((nint)value)
        {
        }

        /// <summary>
        /// The default value holds zero, which the metafile functions return on failure.
        /// </summary>
        public static HENHMETAFILE Null => default;

        public bool IsNull => Value == default;

        public static implicit operator nint(HENHMETAFILE value) => value.Value;

        public static explicit operator HENHMETAFILE(nint value) => new HENHMETAFILE(value);

        public static unsafe explicit operator HENHMETAFILE(void* value) => new HENHMETAFILE(value);


        public static bool operator ==(HENHMETAFILE left, HENHMETAFILE right) => left.Value == right.Value;

        public static bool operator !=(HENHMETAFILE left, HENHMETAFILE right) => !(left == right);

        public bool Equals(HENHMETAFILE other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HENHMETAFILE other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
