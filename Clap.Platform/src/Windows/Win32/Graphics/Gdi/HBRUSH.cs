using System;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>
    /// A GDI brush handle. Values 1 to 31 also name system colours (COLOR_* + 1) when used in WNDCLASSEXW.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HBRUSH : IEquatable<HBRUSH>
    {
        /// <summary>
        /// Raw handle value; equality and hashing use only this field.
        /// </summary>
        public readonly nint Value;

        public HBRUSH(nint value)
        {
            Value = value;
        }

        public unsafe HBRUSH(void* value)
            : this((nint)value)
        {
        }

        public static HBRUSH Null => default;

        /// <summary>
        /// Only zero counts as null. A system colour value such as 6 is not null, although it names
        /// no brush object.
        /// </summary>
        public bool IsNull => Value == default;

        public static implicit operator nint(HBRUSH value) => value.Value;

        public static explicit operator HBRUSH(nint value) => new HBRUSH(value);

        public static unsafe explicit operator HBRUSH(void* value) => new HBRUSH(value);


        public static bool operator ==(HBRUSH left, HBRUSH right) => left.Value == right.Value;

        public static bool operator !=(HBRUSH left, HBRUSH right) => !(left == right);

        public bool Equals(HBRUSH other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HBRUSH other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";

        /// <summary>
        /// Keeps the same value. A system colour value converted this way is not a GDI object and
        /// must not be deleted.
        /// </summary>
        public static implicit operator global::Windows.Win32.Graphics.Gdi.HGDIOBJ(HBRUSH value) => new global::Windows.Win32.Graphics.Gdi.HGDIOBJ(value.Value);
    }
}
