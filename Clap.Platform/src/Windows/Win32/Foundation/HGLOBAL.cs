/*
 * Gives a global memory handle its own pointer-sized type for native signatures. The null handle
 * is the default value, which IsNull checks. Comparisons, hashing and every conversion use only
 * the address, so copying an HGLOBAL never copies, locks or frees the memory behind it.
 */
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly struct HGLOBAL : IEquatable<HGLOBAL>
    {
        public readonly unsafe void* Value;

        public unsafe HGLOBAL(void* value)
        {
            Value = value;
        }

        public unsafe HGLOBAL(nint value)
            : this((void*)value)
        {
        }

        public static HGLOBAL Null => default;

        public unsafe bool IsNull => Value == null;

        public static unsafe implicit operator void*(HGLOBAL value) => value.Value;

        public static unsafe explicit operator HGLOBAL(void* value) => new HGLOBAL(value);

        public static unsafe bool operator ==(HGLOBAL left, HGLOBAL right) => left.Value == right.Value;

        public static bool operator !=(HGLOBAL left, HGLOBAL right) => !(left == right);

        public static unsafe implicit operator nint(HGLOBAL value) => new IntPtr(value.Value);

        public static unsafe explicit operator HGLOBAL(nint value) => new HGLOBAL(value.ToPointer());

        public static unsafe explicit operator HGLOBAL(nuint value) => new HGLOBAL(value.ToPointer());

        public unsafe bool Equals(HGLOBAL other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HGLOBAL other && Equals(other);

        /// <summary>
        /// Casting the address to int can drop its high bits in a 64-bit process, so equal hashes
        /// do not prove equal handles.
        /// </summary>
        public override unsafe int GetHashCode() => (int)Value;

        /// <summary>
        /// Formats the address as unsigned hex, so a null handle prints 0x0.
        /// </summary>
        public override unsafe string ToString() => $"0x{(nuint)Value:x}";
    }
}
