using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A pointer-sized message parameter or result; its meaning depends on the message.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct LPARAM : IEquatable<LPARAM>
    {
        public readonly nint Value;

        public LPARAM(nint value)
        {
            Value = value;
        }

        public static implicit operator nint(LPARAM value) => value.Value;

        /// <summary>
        /// Both directions are implicit, unlike the handle types, so any nint passes as a
        /// parameter. Packed values are split or combined by the caller.
        /// </summary>
        public static implicit operator LPARAM(nint value) => new LPARAM(value);

        /// <summary>
        /// Compares the raw value only; the message that gives it meaning plays no part.
        /// </summary>
        public static bool operator ==(LPARAM left, LPARAM right) => left.Value == right.Value;

        public static bool operator !=(LPARAM left, LPARAM right) => !(left == right);

        public bool Equals(LPARAM other) => Value == other.Value;

        public override bool Equals(object obj) => obj is LPARAM other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
