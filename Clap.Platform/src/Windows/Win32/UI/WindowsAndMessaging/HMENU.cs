using System;
using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>
    /// A menu handle. In CreateWindowEx it carries the child-window identifier for child windows.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HMENU : IEquatable<HMENU>
    {
        /// <summary>
        /// In CreateWindowEx for a child window this holds the child identifier, so it can be a
        /// small integer like 100 rather than a menu.
        /// </summary>
        public readonly nint Value;

        public HMENU(nint value)
        {
            Value = value;
        }

        public unsafe HMENU(void* value)
            : this((nint)value)
        {
        }

        public static HMENU Null => default;

        public bool IsNull => Value == default;

        public static implicit operator nint(HMENU value) => value.Value;

        /// <summary>
        /// An explicit cast is how a child identifier is packed, e.g. (HMENU)(nint)100 passes
        /// identifier 100.
        /// </summary>
        public static explicit operator HMENU(nint value) => new HMENU(value);

        public static unsafe explicit operator HMENU(void* value) => new HMENU(value);


        public static bool operator ==(HMENU left, HMENU right) => left.Value == right.Value;

        public static bool operator !=(HMENU left, HMENU right) => !(left == right);

        public bool Equals(HMENU other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HMENU other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
