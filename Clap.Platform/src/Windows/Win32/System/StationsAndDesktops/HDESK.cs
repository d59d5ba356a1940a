using System;
using System.Diagnostics;

namespace Windows.Win32.System.StationsAndDesktops
{
    /// <summary>
    /// A desktop handle.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HDESK : IEquatable<HDESK>
    {
        public readonly nint Value;

        public HDESK(nint value)
        {
            Value = value;
        }

        public unsafe HDESK(void* value)
            : this((nint)value)
        {
        }

        public static HDESK Null => default;

        /// <summary>
        /// Zero is the null handle, which is also the value of default(HDESK).
        /// </summary>
        public bool IsNull => Value == default;

        public static implicit operator nint(HDESK value) => value.Value;

        public static explicit operator HDESK(nint value) => new HDESK(value);

        public static unsafe explicit operator HDESK(void* value) => new HDESK(value);


        /// <summary>
        /// Compares raw handle values, so two separate opens of the same desktop yield different
        /// handles and compare unequal.
        /// </summary>
        public static bool operator ==(HDESK left, HDESK right) => left.Value == right.Value;

        public static bool operator !=(HDESK left, HDESK right) => !(left == right);

        public bool Equals(HDESK other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HDESK other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";

        /// <summary>
        /// Copies only the raw value into a HANDLE. The desktop handle's lifetime is unchanged, and
        /// it is still closed with CloseDesktop.
        /// </summary>
        public static implicit operator global::Windows.Win32.Foundation.HANDLE(HDESK value) => new global::Windows.Win32.Foundation.HANDLE(value.Value);
    }
}
