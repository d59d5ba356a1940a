using System;
using System.Diagnostics;

namespace Windows.Win32.UI.Input.KeyboardAndMouse
{
    /// <summary>
    /// An input locale identifier (keyboard layout).
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HKL : IEquatable<HKL>
    {
        public readonly nint Value;

        /// <summary>
        /// Wraps the value as is; zero gives the same handle as Null.
        /// </summary>
        public HKL(nint value)
        {
            Value = value;
        }

        public unsafe HKL(void* value)
            : this((nint)value)
        {
        }

        /// <summary>
        /// Null is the all-zero default, so an uninitialized HKL field already reads as Null.
        /// </summary>
        public static HKL Null => default;

        public bool IsNull => Value == default;

        /// <summary>
        /// Widening to nint is implicit so the handle can go straight to native calls. The way back
        /// is explicit, so an arbitrary integer never becomes an HKL unnoticed.
        /// </summary>
        public static implicit operator nint(HKL value) => value.Value;

        public static explicit operator HKL(nint value) => new HKL(value);

        public static unsafe explicit operator HKL(void* value) => new HKL(value);


        public static bool operator ==(HKL left, HKL right) => left.Value == right.Value;

        public static bool operator !=(HKL left, HKL right) => !(left == right);

        public bool Equals(HKL other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HKL other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Lowercase hex with no padding, e.g. a value of 255 prints as "0xff".
        /// </summary>
        public override string ToString() => $"0x{Value:x}";
    }
}
