using System;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>
    /// A GDI bitmap handle.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HBITMAP : IEquatable<HBITMAP>
    {
        public readonly nint Value;

        public HBITMAP(nint value)
        {
            Value = value;
        }

        public unsafe HBITMAP(void* value)
            : this((nint)value)
        {
        }

        public static HBITMAP Null => default;

        /// <summary>
        /// Zero is what GDI creation functions return on failure.
        /// </summary>
        public bool IsNull => Value == default;

        public static implicit operator nint(HBITMAP value) => value.Value;

        /// <summary>
        /// Explicit, so a plain integer cannot become a bitmap handle unnoticed.
        /// </summary>
        public static explicit operator HBITMAP(nint value) => new HBITMAP(value);

        public static unsafe explicit operator HBITMAP(void* value) => new HBITMAP(value);


        public static bool operator ==(HBITMAP left, HBITMAP right) => left.Value == right.Value;

        public static bool operator !=(HBITMAP left, HBITMAP right) => !(left == right);

        public bool Equals(HBITMAP other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HBITMAP other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";

        /// <summary>
        /// Keeps the same value, so a bitmap can go straight to SelectObject or DeleteObject. There
        /// is no conversion back; use (HBITMAP)(nint)obj.
        /// </summary>
        public static implicit operator global::Windows.Win32.Graphics.Gdi.HGDIOBJ(HBITMAP value) => new global::Windows.Win32.Graphics.Gdi.HGDIOBJ(value.Value);
    }
}
