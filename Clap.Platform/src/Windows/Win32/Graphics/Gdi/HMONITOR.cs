using System;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>
    /// A display monitor handle. Stays valid only as long as the monitor is attached.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HMONITOR : IEquatable<HMONITOR>
    {
        /// <summary>
        /// A monitor handle is not a GDI object. This type has no conversion to HGDIOBJ, and the
        /// caller never deletes the handle.
        /// </summary>
        public readonly nint Value;

        public HMONITOR(nint value)
        {
            Value = value;
        }

        public unsafe HMONITOR(void* value)
            : this((nint)value)
        {
        }

        public static HMONITOR Null => default;

        /// <summary>
        /// MonitorFromWindow and MonitorFromPoint return zero with MONITOR_DEFAULTTONULL when no
        /// monitor matches.
        /// </summary>
        public bool IsNull => Value == default;

        public static implicit operator nint(HMONITOR value) => value.Value;

        public static explicit operator HMONITOR(nint value) => new HMONITOR(value);

        public static unsafe explicit operator HMONITOR(void* value) => new HMONITOR(value);


        public static bool operator ==(HMONITOR left, HMONITOR right) => left.Value == right.Value;

        public static bool operator !=(HMONITOR left, HMONITOR right) => !(left == right);

        public bool Equals(HMONITOR other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HMONITOR other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
