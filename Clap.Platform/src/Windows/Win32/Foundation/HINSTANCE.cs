using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A module instance handle: the base address at which the module is loaded.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HINSTANCE : IEquatable<HINSTANCE>
    {
        public readonly nint Value;

        public HINSTANCE(nint value)
        {
            Value = value;
        }

        /// <summary>
        /// Accepts handles that arrive as raw pointers.
        /// </summary>
        public unsafe HINSTANCE(void* value)
            : this((nint)value)
        {
        }

        /// <summary>
        /// The default, zero, is the null handle.
        /// </summary>
        public static HINSTANCE Null => default;

        public bool IsNull => Value == default;

        /// <summary>
        /// Widening to nint loses nothing. The reverse is explicit so a plain integer never becomes
        /// a handle by accident.
        /// </summary>
        public static implicit operator nint(HINSTANCE value) => value.Value;

        public static explicit operator HINSTANCE(nint value) => new HINSTANCE(value);

        public static unsafe explicit operator HINSTANCE(void* value) => new HINSTANCE(value);


        /// <summary>
        /// Handles are equal only when their values are equal.
        /// </summary>
        public static bool operator ==(HINSTANCE left, HINSTANCE right) => left.Value == right.Value;

        public static bool operator !=(HINSTANCE left, HINSTANCE right) => !(left == right);

        public bool Equals(HINSTANCE other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HINSTANCE other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Lower-case hex without padding, for example 0x7ff6a0000000 style output.
        /// </summary>
        public override string ToString() => $"0x{Value:x}";
    }
}
