using System;
using System.Diagnostics;

namespace Windows.Win32.UI.Shell
{
    /// <summary>
    /// A handle to the file list of a drop (CF_HDROP): an HGLOBAL holding a DROPFILES structure.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HDROP : IEquatable<HDROP>
    {
        /// <summary>
        /// Equality, hashing and ToString all use only this raw value, so two HDROPs are equal
        /// exactly when they wrap the same handle.
        /// </summary>
        public readonly nint Value;

        public HDROP(nint value)
        {
            Value = value;
        }

        public unsafe HDROP(void* value)
            : this((nint)value)
        {
        }

        public static HDROP Null => default;

        public bool IsNull => Value == default;

        /// <summary>
        /// The conversion to nint is implicit but the one from nint is explicit, so any integer
        /// must be cast on purpose to become an HDROP.
        /// </summary>
        public static implicit operator nint(HDROP value) => value.Value;

        public static explicit operator HDROP(nint value) => new HDROP(value);

        public static unsafe explicit operator HDROP(void* value) => new HDROP(value);


        public static bool operator ==(HDROP left, HDROP right) => left.Value == right.Value;

        public static bool operator !=(HDROP left, HDROP right) => !(left == right);

        public bool Equals(HDROP other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HDROP other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
