using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A pointer to a constant null-terminated UTF-16 string.
    /// </summary>
    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + "}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly unsafe partial struct PCWSTR : IEquatable<PCWSTR>
    {
        public readonly char* Value;

        public PCWSTR(char* value) => Value = value;

        public static explicit operator char*(PCWSTR value) => value.Value;

        public static implicit operator PCWSTR(char* value) => new PCWSTR(value);

        public bool Equals(PCWSTR other) => Value == other.Value;

        public override bool Equals(object obj) => obj is PCWSTR other && Equals(other);

        public override int GetHashCode() => unchecked((int)Value);

        /// <summary>The number of characters up to the first null; 0 for a null pointer.</summary>
        public int Length
        {
            get
            {
                char* p = Value;
                if (p is null)
                    return 0;
                while (*p != '\0')
                    p++;
                return checked((int)(p - Value));
            }
        }

        public override string ToString() => Value is null ? null : new string(Value);

        private string DebuggerDisplay => ToString();

        /// <summary>The characters up to (not including) the terminating null.</summary>
        public ReadOnlySpan<char> AsSpan() => Value is null ? default(ReadOnlySpan<char>) : new ReadOnlySpan<char>(Value, Length);
    }
}
