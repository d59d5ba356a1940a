using System;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>
    /// A GDI region handle.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HRGN : IEquatable<HRGN>
    {
        public readonly nint Value;

        public HRGN(nint value)
        {
            Value = value;
        }

        public unsafe HRGN(void* value)
            : this((nint)value)
        {
        }

        public static HRGN Null => default;

        /// <summary>
        /// Zero is what the region creation functions return on failure.
        /// </summary>
        public bool IsNull => Value == default;

        public static implicit operator nint(HRGN value) => value.Value;

        public static explicit operator HRGN(nint value) => new HRGN(value);

        public static unsafe explicit operator HRGN(void* value) => new HRGN(value);


        public static bool operator ==(HRGN left, HRGN right) => left.Value == right.Value;

        public static bool operator !=(HRGN left, HRGN right) => !(left == right);

        public bool Equals(HRGN other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HRGN other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";

        /// <summary>
        /// Keeps the same value. A region handed to SetWindowRgn successfully belongs to the
        /// system, so it must not then be deleted through this conversion.
        /// </summary>
        public static implicit operator global::Windows.Win32.Graphics.Gdi.HGDIOBJ(HRGN value) => new global::Windows.Win32.Graphics.Gdi.HGDIOBJ(value.Value);
    }
}
