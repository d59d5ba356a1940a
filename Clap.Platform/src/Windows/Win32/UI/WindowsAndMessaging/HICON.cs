using System;
using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>
    /// An icon handle.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HICON : IEquatable<HICON>
    {
        /// <summary>
        /// The raw handle; comparing two HICONs compares only this value, not icon contents.
        /// </summary>
        public readonly nint Value;

        public HICON(nint value)
        {
            Value = value;
        }

        public unsafe HICON(void* value)
            : this((nint)value)
        {
        }

        public static HICON Null => default;

        public bool IsNull => Value == default;

        public static implicit operator nint(HICON value) => value.Value;

        public static explicit operator HICON(nint value) => new HICON(value);

        public static unsafe explicit operator HICON(void* value) => new HICON(value);


        public static bool operator ==(HICON left, HICON right) => left.Value == right.Value;

        public static bool operator !=(HICON left, HICON right) => !(left == right);

        public bool Equals(HICON other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HICON other && Equals(other);

        /// <summary>
        /// Forwards to nint hashing, so equal handles hash alike and an HICON can be used as a
        /// dictionary key.
        /// </summary>
        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
