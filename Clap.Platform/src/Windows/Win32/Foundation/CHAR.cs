/*
 * Wraps a signed byte holding one 8-bit character so native signatures get a distinct type, while
 * comparison and hashing use the plain byte value.
 */
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly struct CHAR : IEquatable<CHAR>
    {
        public readonly sbyte Value;

        public CHAR(sbyte value)
        {
            Value = value;
        }

        public static implicit operator sbyte(CHAR value) => value.Value;

        public static explicit operator CHAR(sbyte value) => new CHAR(value);

        public static bool operator ==(CHAR left, CHAR right) => left.Value == right.Value;

        public static bool operator !=(CHAR left, CHAR right) => !(left == right);

        public bool Equals(CHAR other) => Value == other.Value;

        public override bool Equals(object obj) => obj is CHAR other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Formats as lowercase hex, so 65 prints as 0x41 and -1 prints as 0xff.
        /// </summary>
        public override string ToString() => $"0x{Value:x}";
    }
}
