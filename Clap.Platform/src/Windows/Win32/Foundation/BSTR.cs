/*
 * Wraps a raw pointer to a length-prefixed UTF-16 string so it can cross native calls as a
 * pointer-sized value and still be read in managed code. Equality and hashing compare only the
 * address, not the characters, and every conversion to or from char* and nint copies just that
 * address. Length and the span view both read the 32-bit byte count stored just before the first
 * character and halve it. Nothing here allocates or frees the string, so whoever produced the
 * pointer keeps ownership.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly struct BSTR : IEquatable<BSTR>
    {
        public readonly unsafe char* Value;

        public unsafe BSTR(char* value)
        {
            Value = value;
        }

        public unsafe BSTR(nint value)
            : this((char*)value)
        {
        }

        /// <summary>
        /// A null pointer reports 0; otherwise the byte prefix is halved, so a prefix of 10 gives 5
        /// characters.
        /// </summary>
        public unsafe int Length
        {
            get
            {
                if (Value == null)
                {
                    return 0;
                }

                // The byte length is stored just before the first character.
                return checked((int)(*((uint*)Value - 1) / 2));
            }
        }

        public static unsafe implicit operator char*(BSTR value) => value.Value;

        public static unsafe explicit operator BSTR(char* value) => new BSTR(value);

        public static unsafe bool operator ==(BSTR left, BSTR right) => left.Value == right.Value;

        public static bool operator !=(BSTR left, BSTR right) => !(left == right);

        public static unsafe implicit operator nint(BSTR value) => new IntPtr(value.Value);

        public static unsafe explicit operator BSTR(nint value) => new BSTR((char*)value.ToPointer());

        public static unsafe explicit operator BSTR(nuint value) => new BSTR((char*)value.ToPointer());

        /// <summary>
        /// A null BSTR becomes an empty default span instead of failing; otherwise the span views
        /// the characters in place without copying, so it is usable only while the string stays
        /// allocated.
        /// </summary>
        public static unsafe implicit operator ReadOnlySpan<char>(BSTR bstr)
        {
            if (bstr.Value == null)
            {
                return default;
            }

            return new ReadOnlySpan<char>(bstr.Value, *((int*)bstr.Value - 1) / 2);
        }

        public unsafe bool Equals(BSTR other) => Value == other.Value;

        public override bool Equals(object obj) => obj is BSTR other && Equals(other);

        /// <summary>
        /// Hashes the address itself, which matches Equals comparing addresses.
        /// </summary>
        public override unsafe int GetHashCode() => (int)Value;

        public override unsafe string ToString()
        {
            // A null pointer maps to a null string, not to an empty one.
            if (Value == null)
            {
                return null;
            }

            return Marshal.PtrToStringBSTR(new IntPtr(Value));
        }

        public ReadOnlySpan<char> AsSpan() => this;
    }
}
