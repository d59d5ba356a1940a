using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// The 32-bit Win32 boolean. Any non-zero value is true; functions are not bound to return 1.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct BOOL : IEquatable<BOOL>
    {
        public readonly int Value;

        public BOOL(int value)
        {
            Value = value;
        }

        public BOOL(bool value)
        {
            // true is stored as 1.
            Value = value ? 1 : 0;
        }

        public static implicit operator int(BOOL value) => value.Value;

        /// <summary>
        /// Explicit, so an arbitrary int only becomes a BOOL where it is written out.
        /// </summary>
        public static explicit operator BOOL(int value) => new BOOL(value);

        /// <summary>
        /// Tests for non-zero, so a BOOL holding 2 or -1 converts to true.
        /// </summary>
        public static implicit operator bool(BOOL value) => value.Value != 0;

        public static implicit operator BOOL(bool value) => new BOOL(value);

        /// <summary>
        /// Compares raw values: BOOL(2) != BOOL(1) even though both convert to true. Convert to
        /// bool first to compare truth.
        /// </summary>
        public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

        public static bool operator !=(BOOL left, BOOL right) => !(left == right);

        public bool Equals(BOOL other) => Value == other.Value;

        public override bool Equals(object obj) => obj is BOOL other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
