using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A COM status code. The sign bit marks failure, so S_FALSE (1) still counts as success.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public readonly partial struct HRESULT : IEquatable<HRESULT>
    {
        public readonly int Value;

        public HRESULT(int value)
        {
            Value = value;
        }

        public static implicit operator int(HRESULT value) => value.Value;

        public static explicit operator HRESULT(int value) => new HRESULT(value);

        public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

        public static bool operator !=(HRESULT left, HRESULT right) => !(left == right);

        public bool Equals(HRESULT other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HRESULT other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Eight upper-case digits, zero-padded: E_INVALIDARG prints as 0x80070057, S_OK as
        /// 0x00000000.
        /// </summary>
        public override string ToString() => string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "0x{0:X8}", Value);

        /// <summary>
        /// This reinterprets the same bits as unsigned: -2147024809 becomes 0x80070057.
        /// </summary>
        public static implicit operator uint(HRESULT value) => unchecked((uint)value.Value);

        public static explicit operator HRESULT(uint value) => new HRESULT(unchecked((int)value));

        /// <summary>
        /// Only the sign bit decides, so S_FALSE (1) and any other non-negative code succeed.
        /// </summary>
        public bool Succeeded => Value >= 0;

        public bool Failed => Value < 0;

        /// <summary>Throws the exception that matches a failure code; does nothing on success.</summary>
        public HRESULT ThrowOnFailure(nint errorInfo = default)
        {
            // Marshal.ThrowExceptionForHR returns without throwing for a non-negative code.
            global::System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(Value, errorInfo);
            // Returning the code lets a call be wrapped inline and its success value still be
            // read.
            return this;
        }

        public static readonly HRESULT S_OK = new HRESULT(0);
        public static readonly HRESULT S_FALSE = new HRESULT(1);
        /// <summary>
        /// unchecked is required because 0x80070057 exceeds int.MaxValue as a literal.
        /// </summary>
        public static readonly HRESULT E_INVALIDARG = new HRESULT(unchecked((int)0x80070057));
    }
}
