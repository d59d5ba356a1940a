using System;
using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>
    /// A cursor handle. Cursors are icons, so a cursor handle is also usable as an HICON.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HCURSOR : IEquatable<HCURSOR>
    {
        /// <summary>
        /// The raw handle; copying this struct copies the handle value, not the cursor.
        /// </summary>
        public readonly nint Value;

        public HCURSOR(nint value)
        {
            Value = value;
        }

        public unsafe HCURSOR(void* value)
            : this((nint)value)
        {
        }

        public static HCURSOR Null => default;

        /// <summary>
        /// IsNull is true only for zero; any other value counts as a handle even if it is stale.
        /// </summary>
        public bool IsNull => Value == default;

        public static implicit operator nint(HCURSOR value) => value.Value;

        public static explicit operator HCURSOR(nint value) => new HCURSOR(value);

        public static unsafe explicit operator HCURSOR(void* value) => new HCURSOR(value);


        public static bool operator ==(HCURSOR left, HCURSOR right) => left.Value == right.Value;

        public static bool operator !=(HCURSOR left, HCURSOR right) => !(left == right);

        public bool Equals(HCURSOR other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HCURSOR other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";

        /// <summary>
        /// Widening to HICON is implicit because a cursor is an icon. No conversion from HICON back
        /// to HCURSOR is defined, so an icon handle must be cast through nint.
        /// </summary>
        public static implicit operator global::Windows.Win32.UI.WindowsAndMessaging.HICON(HCURSOR value) => new global::Windows.Win32.UI.WindowsAndMessaging.HICON(value.Value);
    }
}
