using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A pointer-sized message parameter or result; its meaning depends on the message.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct WPARAM : IEquatable<WPARAM>
    {
        /// <summary>
        /// Pointer-sized and unsigned, so it is 32 bits wide in a 32-bit process and 64 bits in a
        /// 64-bit one.
        /// </summary>
        public readonly nuint Value;

        public WPARAM(nuint value)
        {
            Value = value;
        }

        public static implicit operator nuint(WPARAM value) => value.Value;

        /// <summary>
        /// Both conversions are implicit, unlike the handle types, which accept a raw nint only
        /// through an explicit cast.
        /// </summary>
        public static implicit operator WPARAM(nuint value) => new WPARAM(value);

        public static bool operator ==(WPARAM left, WPARAM right) => left.Value == right.Value;

        public static bool operator !=(WPARAM left, WPARAM right) => !(left == right);

        public bool Equals(WPARAM other) => Value == other.Value;

        public override bool Equals(object obj) => obj is WPARAM other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Prints in hex, so 255 shows as "0xff".
        /// </summary>
        public override string ToString() => $"0x{Value:x}";
    }
}
