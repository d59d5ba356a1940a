using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A pointer to a writable null-terminated string of 8-bit (ANSI) characters.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly unsafe partial struct PSTR : IEquatable<PSTR>
    {
        public readonly byte* Value;

        public PSTR(byte* value) => Value = value;

        /// <summary>
        /// Both directions are implicit, unlike PCWSTR, since the data is writable.
        /// </summary>
        public static implicit operator byte*(PSTR value) => value.Value;

        public static implicit operator PSTR(byte* value) => new PSTR(value);

        public static bool operator ==(PSTR left, PSTR right) => left.Value == right.Value;

        public static bool operator !=(PSTR left, PSTR right) => !(left == right);

        /// <summary>
        /// Compares pointers, not bytes: two pointers to equal text are unequal.
        /// </summary>
        public bool Equals(PSTR other) => Value == other.Value;

        public override bool Equals(object obj) => obj is PSTR other && Equals(other);

        public override int GetHashCode() => unchecked((int)Value);

        public int Length
        {
            get
            {
                byte* p = Value;
                if (p is null)
                    return 0;
                // Counts bytes up to the first zero. With a multi-byte code page, that can be more
                // than the number of characters.
                while (*p != 0)
                    p++;
                // checked throws OverflowException rather than returning a wrapped length.
                return checked((int)(p - Value));
            }
        }

        /// <summary>Decodes with the system's default ANSI code page.</summary>
        public override string ToString() => Value is null ? null : new string((sbyte*)Value, 0, Length);

        /// <summary>
        /// The span excludes the terminator and allows writing into the native buffer.
        /// </summary>
        public Span<byte> AsSpan() => Value is null ? default(Span<byte>) : new Span<byte>(Value, Length);
    }
}
