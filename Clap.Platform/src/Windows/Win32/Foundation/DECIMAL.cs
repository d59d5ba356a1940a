/*
 * Mirrors the native 16-byte decimal layout: a reserved word, a sign-and-scale word, then the high
 * 32 and low 64 bits of a 96-bit integer. Conversion to and from System.Decimal is a raw bit copy
 * through pointers with no field-by-field translation, so it relies on both types holding the same
 * bytes in the same order.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct DECIMAL
    {
        public ushort wReserved;
        public _Anonymous1_e__Union Anonymous1;
        public uint Hi32;
        public _Anonymous2_e__Union Anonymous2;

        public unsafe DECIMAL(decimal value)
        {
            // Both types share the same memory layout.
            this = *(DECIMAL*)&value;
        }

        public static unsafe implicit operator decimal(DECIMAL value) => *(decimal*)&value;

        public static implicit operator DECIMAL(decimal value) => new DECIMAL(value);

        /// <summary>
        /// Sign and scale can be read as two separate bytes or as one 16-bit word at the same
        /// offset.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
        public struct _Anonymous1_e__Union
        {
            [FieldOffset(0)]
            public _Anonymous_e__Struct Anonymous;

            [FieldOffset(0)]
            public ushort signscale;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
            public struct _Anonymous_e__Struct
            {
                /// <summary>
                /// Power of ten that divides the 96-bit integer, so the integer 12345 with scale 2
                /// means 123.45.
                /// </summary>
                public byte scale;
                public byte sign;
            }
        }

        [StructLayout(LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
        public struct _Anonymous2_e__Union
        {
            /// <summary>
            /// Lo64 shares its bytes with Lo32 followed by Mid32, so either view reads the same low
            /// 64 bits.
            /// </summary>
            [FieldOffset(0)]
            public _Anonymous_e__Struct Anonymous;

            [FieldOffset(0)]
            public ulong Lo64;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
            public struct _Anonymous_e__Struct
            {
                public uint Lo32;
                public uint Mid32;
            }
        }
    }
}
