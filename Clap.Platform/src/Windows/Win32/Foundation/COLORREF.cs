using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A GDI colour laid out as 0x00BBGGRR: red is the low byte.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct COLORREF : IEquatable<COLORREF>
    {
        /// <summary>
        /// For example, pure red is 0x000000FF and pure blue is 0x00FF0000; the top byte stays
        /// zero.
        /// </summary>
        public readonly uint Value;

        public COLORREF(uint value)
        {
            Value = value;
        }

        public static implicit operator uint(COLORREF value) => value.Value;

        /// <summary>
        /// Explicit, so only an intended uint becomes a colour.
        /// </summary>
        public static explicit operator COLORREF(uint value) => new COLORREF(value);

        public static bool operator ==(COLORREF left, COLORREF right) => left.Value == right.Value;

        public static bool operator !=(COLORREF left, COLORREF right) => !(left == right);

        public bool Equals(COLORREF other) => Value == other.Value;

        public override bool Equals(object obj) => obj is COLORREF other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Lower-case hex without padding: pure red prints as 0xff.
        /// </summary>
        public override string ToString() => $"0x{Value:x}";
    }
}
