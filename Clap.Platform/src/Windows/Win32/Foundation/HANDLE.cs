/*
 * Wraps an untyped native handle as a pointer-sized value with its own type, so it is not mixed up
 * with other pointers in native signatures. The default value is the null handle that IsNull
 * tests. Equality and hashing look only at the address, and each conversion copies the address
 * without touching what it names; nothing here closes the handle.
 */
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly struct HANDLE : IEquatable<HANDLE>
    {
        public readonly unsafe void* Value;

        public unsafe HANDLE(void* value)
        {
            Value = value;
        }

        public unsafe HANDLE(nint value)
            : this((void*)value)
        {
        }

        public static HANDLE Null => default;

        public unsafe bool IsNull => Value == null;

        public static unsafe implicit operator void*(HANDLE value) => value.Value;

        public static unsafe explicit operator HANDLE(void* value) => new HANDLE(value);

        public static unsafe bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

        public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

        public static unsafe implicit operator nint(HANDLE value) => new IntPtr(value.Value);

        public static unsafe explicit operator HANDLE(nint value) => new HANDLE(value.ToPointer());

        public static unsafe explicit operator HANDLE(nuint value) => new HANDLE(value.ToPointer());

        public unsafe bool Equals(HANDLE other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HANDLE other && Equals(other);

        /// <summary>
        /// The address is cast to int, so on a 64-bit process two handles can share a hash while
        /// Equals still tells them apart.
        /// </summary>
        public override unsafe int GetHashCode() => (int)Value;

        /// <summary>
        /// Prints the address as unsigned lowercase hex, for example 0x1a4.
        /// </summary>
        public override unsafe string ToString() => $"0x{(nuint)Value:x}";
    }
}
