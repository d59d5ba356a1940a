using System;
using System.Diagnostics;

namespace Windows.Win32.System.Registry
{
    /// <summary>
    /// A registry key handle. The predefined roots are small negative values (HKEY_CURRENT_USER is 0x80000001).
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HKEY : IEquatable<HKEY>
    {
        /// <summary>
        /// Predefined roots are sign-extended, so HKEY_CURRENT_USER is 0xFFFFFFFF80000001 on
        /// 64-bit. Compare them as nint, not as uint.
        /// </summary>
        public readonly nint Value;

        public HKEY(nint value)
        {
            Value = value;
        }

        public unsafe HKEY(void* value)
            : this((nint)value)
        {
        }

        public static HKEY Null => default;

        public bool IsNull => Value == default;

        public static implicit operator nint(HKEY value) => value.Value;

        public static explicit operator HKEY(nint value) => new HKEY(value);

        public static unsafe explicit operator HKEY(void* value) => new HKEY(value);


        public static bool operator ==(HKEY left, HKEY right) => left.Value == right.Value;

        public static bool operator !=(HKEY left, HKEY right) => !(left == right);

        public bool Equals(HKEY other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HKEY other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Formats at native width, so that root prints as 0xffffffff80000001 on 64-bit and as
        /// 0x80000001 on 32-bit.
        /// </summary>
        public override string ToString() => $"0x{Value:x}";
    }
}
