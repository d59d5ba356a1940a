using System;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>
    /// A GDI font handle.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HFONT : IEquatable<HFONT>
    {
        public readonly nint Value;

        public HFONT(nint value)
        {
            Value = value;
        }

        public unsafe HFONT(void* value)
            : this((nint)value)
        {
        }

        public static HFONT Null => default;

        public bool IsNull => Value == default;

        public static implicit operator nint(HFONT value) => value.Value;

        public static explicit operator HFONT(nint value) => new HFONT(value);

        public static unsafe explicit operator HFONT(void* value) => new HFONT(value);


        /// <summary>
        /// Compares raw values only. Two separately created fonts with equal attributes still
        /// differ.
        /// </summary>
        public static bool operator ==(HFONT left, HFONT right) => left.Value == right.Value;

        public static bool operator !=(HFONT left, HFONT right) => !(left == right);

        public bool Equals(HFONT other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HFONT other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";

        /// <summary>
        /// Keeps the same value, so a font can be selected into a DC or deleted without a cast.
        /// Converting back takes (HFONT)(nint)obj.
        /// </summary>
        public static implicit operator global::Windows.Win32.Graphics.Gdi.HGDIOBJ(HFONT value) => new global::Windows.Win32.Graphics.Gdi.HGDIOBJ(value.Value);
    }
}
