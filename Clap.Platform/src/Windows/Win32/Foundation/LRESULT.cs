using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A pointer-sized message parameter or result; its meaning depends on the message.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct LRESULT : IEquatable<LRESULT>
    {
        public readonly nint Value;

        public LRESULT(nint value)
        {
            Value = value;
        }

        public static implicit operator nint(LRESULT value) => value.Value;

        /// <summary>
        /// Implicit from nint, so a handler can write result = 0 or result = 1 directly.
        /// </summary>
        public static implicit operator LRESULT(nint value) => new LRESULT(value);

        public static bool operator ==(LRESULT left, LRESULT right) => left.Value == right.Value;

        public static bool operator !=(LRESULT left, LRESULT right) => !(left == right);

        public bool Equals(LRESULT other) => Value == other.Value;

        public override bool Equals(object obj) => obj is LRESULT other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
