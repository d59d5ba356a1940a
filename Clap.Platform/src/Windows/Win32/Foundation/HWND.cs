using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A window handle. Zero is no window; -1 and -2 are used by SetWindowPos as HWND_TOPMOST and HWND_NOTOPMOST.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HWND : IEquatable<HWND>
    {
        public readonly nint Value;

        public HWND(nint value)
        {
            Value = value;
        }

        public unsafe HWND(void* value)
            : this((nint)value)
        {
        }

        /// <summary>
        /// The default, zero, means no window.
        /// </summary>
        public static HWND Null => default;

        public bool IsNull => Value == default;

        /// <summary>
        /// Widening to nint loses nothing. The reverse is explicit so a plain integer never becomes
        /// a window handle by accident.
        /// </summary>
        public static implicit operator nint(HWND value) => value.Value;

        public static explicit operator HWND(nint value) => new HWND(value);

        public static unsafe explicit operator HWND(void* value) => new HWND(value);


        /// <summary>
        /// Handles are equal only when their values are equal; no window state is compared.
        /// </summary>
        public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;

        public static bool operator !=(HWND left, HWND right) => !(left == right);

        public bool Equals(HWND other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HWND other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";

        /// <summary>
        /// Lets a window handle pass where a generic HANDLE is expected. No conversion back to HWND
        /// is defined here.
        /// </summary>
        public static implicit operator global::Windows.Win32.Foundation.HANDLE(HWND value) => new global::Windows.Win32.Foundation.HANDLE(value.Value);
    }
}
