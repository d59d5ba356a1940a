using System;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>
    /// Any GDI object handle (bitmap, brush, font, pen, region).
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HGDIOBJ : IEquatable<HGDIOBJ>
    {
        /// <summary>
        /// The bitmap, brush, font and region types convert to this implicitly without changing the
        /// value. Going back takes an explicit cast through nint, for example (HBRUSH)(nint)obj.
        /// </summary>
        public readonly nint Value;

        public HGDIOBJ(nint value)
        {
            Value = value;
        }

        public unsafe HGDIOBJ(void* value)
            : this((nint)value)
        {
        }

        public static HGDIOBJ Null => default;

        /// <summary>
        /// Zero is the failure result of SelectObject and the creation functions.
        /// </summary>
        public bool IsNull => Value == default;

        public static implicit operator nint(HGDIOBJ value) => value.Value;

        public static explicit operator HGDIOBJ(nint value) => new HGDIOBJ(value);

        public static unsafe explicit operator HGDIOBJ(void* value) => new HGDIOBJ(value);


        public static bool operator ==(HGDIOBJ left, HGDIOBJ right) => left.Value == right.Value;

        public static bool operator !=(HGDIOBJ left, HGDIOBJ right) => !(left == right);

        public bool Equals(HGDIOBJ other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HGDIOBJ other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
