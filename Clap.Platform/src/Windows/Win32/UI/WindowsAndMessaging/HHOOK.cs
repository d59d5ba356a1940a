using System;
using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>
    /// A hook handle returned by SetWindowsHookEx.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HHOOK : IEquatable<HHOOK>
    {
        /// <summary>
        /// Keep the value SetWindowsHookEx returned; CallNextHookEx and UnhookWindowsHookEx need
        /// that same handle.
        /// </summary>
        public readonly nint Value;

        public HHOOK(nint value)
        {
            Value = value;
        }

        public unsafe HHOOK(void* value)
            : this((nint)value)
        {
        }

        public static HHOOK Null => default;

        /// <summary>
        /// True for the zero value SetWindowsHookEx returns on failure, so check it before keeping
        /// the hook.
        /// </summary>
        public bool IsNull => Value == default;

        public static implicit operator nint(HHOOK value) => value.Value;

        public static explicit operator HHOOK(nint value) => new HHOOK(value);

        public static unsafe explicit operator HHOOK(void* value) => new HHOOK(value);


        public static bool operator ==(HHOOK left, HHOOK right) => left.Value == right.Value;

        public static bool operator !=(HHOOK left, HHOOK right) => !(left == right);

        public bool Equals(HHOOK other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HHOOK other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
