using System;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>
    /// A device context handle.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HDC : IEquatable<HDC>
    {
        /// <summary>
        /// Unlike the bitmap, brush, font and region handles, this type has no conversion to
        /// HGDIOBJ, so a DC cannot be passed where a GDI object is expected.
        /// </summary>
        public readonly nint Value;

        public HDC(nint value)
        {
            Value = value;
        }

        public unsafe HDC(void* value)
            : this((nint)value)
        {
        }

        public static HDC Null => default;

        public bool IsNull => Value == default;

        public static implicit operator nint(HDC value) => value.Value;

        public static explicit operator HDC(nint value) => new HDC(value);

        public static unsafe explicit operator HDC(void* value) => new HDC(value);


        public static bool operator ==(HDC left, HDC right) => left.Value == right.Value;

        public static bool operator !=(HDC left, HDC right) => !(left == right);

        public bool Equals(HDC other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HDC other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// A value of 4096 prints as "0x1000".
        /// </summary>
        public override string ToString() => $"0x{Value:x}";
    }
}
