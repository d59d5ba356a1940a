using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// The 16-bit COM boolean: VARIANT_TRUE is -1 (all bits set), VARIANT_FALSE is 0.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct VARIANT_BOOL : IEquatable<VARIANT_BOOL>
    {
        public readonly short Value;

        public VARIANT_BOOL(short value)
        {
            Value = value;
        }

        public VARIANT_BOOL(bool value)
        {
            // true is stored as -1, all 16 bits set, not 1, to match VARIANT_TRUE.
            Value = value ? (short)-1 : (short)0;
        }

        public static implicit operator short(VARIANT_BOOL value) => value.Value;

        public static explicit operator VARIANT_BOOL(short value) => new VARIANT_BOOL(value);

        /// <summary>
        /// Any non-zero value converts to true, including 1.
        /// </summary>
        public static implicit operator bool(VARIANT_BOOL value) => value.Value != 0;

        public static implicit operator VARIANT_BOOL(bool value) => new VARIANT_BOOL(value);

        /// <summary>
        /// Compares raw values, so VARIANT_BOOL(1) != VARIANT_BOOL(true) even though both convert
        /// to true.
        /// </summary>
        public static bool operator ==(VARIANT_BOOL left, VARIANT_BOOL right) => left.Value == right.Value;

        public static bool operator !=(VARIANT_BOOL left, VARIANT_BOOL right) => !(left == right);

        public bool Equals(VARIANT_BOOL other) => Value == other.Value;

        public override bool Equals(object obj) => obj is VARIANT_BOOL other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Hex of the short: true (-1) prints as 0xffff.
        /// </summary>
        public override string ToString() => $"0x{Value:x}";
    }
}
