using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A pointer to a writable null-terminated UTF-16 string.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly unsafe partial struct PWSTR : IEquatable<PWSTR>
    {
        public readonly char* Value;

        public PWSTR(char* value) => Value = value;

        public static implicit operator char*(PWSTR value) => value.Value;

        public static implicit operator PWSTR(char* value) => new PWSTR(value);

        /// <summary>
        /// A writable string converts to the const view implicitly. No conversion back is defined.
        /// </summary>
        public static implicit operator PCWSTR(PWSTR value) => new PCWSTR(value.Value);

        public static bool operator ==(PWSTR left, PWSTR right) => left.Value == right.Value;

        public static bool operator !=(PWSTR left, PWSTR right) => !(left == right);

        /// <summary>
        /// Compares pointers, not text.
        /// </summary>
        public bool Equals(PWSTR other) => Value == other.Value;

        public override bool Equals(object obj) => obj is PWSTR other && Equals(other);

        public override int GetHashCode() => unchecked((int)Value);

        /// <summary>
        /// Delegates to PCWSTR, so a null pointer gives null.
        /// </summary>
        public override string ToString() => new PCWSTR(Value).ToString();

        public int Length => new PCWSTR(Value).Length;

        /// <summary>
        /// The span excludes the terminator and is writable. Writing a null character into it
        /// shortens the next Length.
        /// </summary>
        public Span<char> AsSpan() => Value is null ? default(Span<char>) : new Span<char>(Value, Length);
    }
}
