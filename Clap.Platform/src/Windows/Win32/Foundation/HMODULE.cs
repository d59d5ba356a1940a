using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A loaded module handle; the same value as the module's HINSTANCE.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HMODULE : IEquatable<HMODULE>
    {
        public readonly nint Value;

        public HMODULE(nint value)
        {
            Value = value;
        }

        public unsafe HMODULE(void* value)
            : this((nint)value)
        {
        }

        /// <summary>
        /// The default, zero, is the null handle.
        /// </summary>
        public static HMODULE Null => default;

        public bool IsNull => Value == default;

        /// <summary>
        /// Widening to nint loses nothing. The reverse is explicit so a plain integer never becomes
        /// a module handle by accident.
        /// </summary>
        public static implicit operator nint(HMODULE value) => value.Value;

        public static explicit operator HMODULE(nint value) => new HMODULE(value);

        public static unsafe explicit operator HMODULE(void* value) => new HMODULE(value);


        public static bool operator ==(HMODULE left, HMODULE right) => left.Value == right.Value;

        public static bool operator !=(HMODULE left, HMODULE right) => !(left == right);

        public bool Equals(HMODULE other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HMODULE other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";

        /// <summary>
        /// A module handle and its instance handle share a value, so this conversion copies Value
        /// unchanged. No conversion from HINSTANCE back to HMODULE is defined here.
        /// </summary>
        public static implicit operator global::Windows.Win32.Foundation.HINSTANCE(HMODULE value) => new global::Windows.Win32.Foundation.HINSTANCE(value.Value);
    }
}
