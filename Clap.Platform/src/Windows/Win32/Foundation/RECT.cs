using System.Drawing;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A rectangle by its edges. right and bottom are exclusive, so the width is right - left.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct RECT
    {
        public int left;

        public int top;

        public int right;

        public int bottom;

        public RECT(Rectangle value)
            : this(value.Left, value.Top, value.Right, value.Bottom)
        {
        }

        /// <summary>
        /// unchecked wraps instead of throwing: X = int.MaxValue with width 1 gives right =
        /// int.MinValue.
        /// </summary>
        public RECT(Point location, Size size)
            : this(location.X, location.Y, unchecked(location.X + size.Width), unchecked(location.Y + size.Height))
        {
        }

        public RECT(int left, int top, int right, int bottom)
        {
            this.left = left;
            this.top = top;
            this.right = right;
            this.bottom = bottom;
        }

        /// <summary>
        /// For example, left 10 and right 30 give width 20. unchecked lets extreme edges wrap
        /// rather than throw.
        /// </summary>
        public readonly int Width => unchecked(right - left);

        public readonly int Height => unchecked(bottom - top);

        /// <summary>
        /// Zero or negative extent counts as empty, so RECT(0, 0, 0, 5) is empty.
        /// </summary>
        public readonly bool IsEmpty => left >= right || top >= bottom;

        public readonly int X => left;

        public readonly int Y => top;

        public readonly Size Size => new Size(Width, Height);

        /// <summary>
        /// Edges become location plus size: RECT(10, 20, 30, 60) becomes Rectangle(10, 20, 20, 40).
        /// </summary>
        public static implicit operator Rectangle(RECT value) => new Rectangle(value.left, value.top, value.Width, value.Height);

        public static implicit operator RectangleF(RECT value) => new RectangleF(value.left, value.top, value.Width, value.Height);

        public static implicit operator RECT(Rectangle value) => new RECT(value);
    }
}
