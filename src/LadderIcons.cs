/*
 * Holds the shared drawing resources for ladder toolbar icons: four opaque colours, four bold
 * Segoe UI fonts of different point sizes and a StringFormat that centres text both ways. All of
 * them are static readonly fields filled once by the static constructor, so every member reads the
 * same instances. The public members are static factories typed as Bitmap, a few taking a label,
 * an operator string or a bistable flag. The private helpers take a Bitmap, or a Graphics with a
 * Pen. Every method carries NoInlining, which keeps the JIT from inlining it into its callers.
 */
using System.Drawing;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 梯形图图例工具栏专用图标。
    /// </summary>
    internal static class LadderIcons
    {
        /// <summary>
        /// The four colours are static readonly, so only the static constructor can assign them.
        /// They cannot be reassigned after type initialisation.
        /// </summary>
        private static readonly Color Line;
        private static readonly Color Green;
        private static readonly Color Red;
        private static readonly Color Blue;
        /// <summary>
        /// The four fonts differ only in point size, from 5.5 to 9.5, and all are bold Segoe UI.
        /// These same Font instances are used by every member of the class.
        /// </summary>
        private static readonly Font FLetter;
        private static readonly Font FNot;
        private static readonly Font FBox;
        private static readonly Font FOp;
        /// <summary>
        /// Horizontal and vertical centring in one object, so text drawn into a rectangle with it
        /// sits in the middle of that rectangle.
        /// </summary>
        private static readonly StringFormat FCenter;

        /// <summary>
        /// Because the class declares an explicit static constructor, the runtime runs it exactly
        /// once. It runs just before the first member of LadderIcons is used, so every field below
        /// is set before any icon member reads it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static LadderIcons()
        {
            // FromArgb with three arguments sets alpha to 255, so each colour is fully opaque.
            // None of these assignments depends on another, so their order here has no effect.
            Red = Color.FromArgb(206, 74, 62);
            Line = Color.FromArgb(70, 82, 98);
            Green = Color.FromArgb(46, 161, 94);
            Blue = Color.FromArgb(46, 110, 220);
            // GraphicsUnit.Point makes the pixel height depend on the target resolution. At 96
            // DPI, 7 pt becomes 7 × 96 / 72 ≈ 9.33 px, 5.5 pt ≈ 7.33 px, 6.5 pt ≈ 8.67 px and 9.5
            // pt ≈ 12.67 px.
            FLetter = new Font("Segoe UI", 7f, FontStyle.Bold, GraphicsUnit.Point);
            FNot = new Font("Segoe UI", 5.5f, FontStyle.Bold, GraphicsUnit.Point);
            FBox = new Font("Segoe UI", 6.5f, FontStyle.Bold, GraphicsUnit.Point);
            FOp = new Font("Segoe UI", 9.5f, FontStyle.Bold, GraphicsUnit.Point);
            // Alignment controls the horizontal position and LineAlignment the vertical one.
            // Setting both to Center centres the text inside the layout rectangle given to
            // DrawString.
            FCenter = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Bitmap New()
        {
            return null;
        }

        /// <summary>
        /// Inside this class an unqualified Pen in an expression names this method. In a type
        /// position, such as this return type or the parameter of ContactBars, Pen still resolves
        /// to System.Drawing.Pen.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Pen Pen(Color c, float w)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap AddRung()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap DeleteRung()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap DeleteItem()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap MoveUp()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap MoveDown()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap InsertNo()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap InsertNc()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SmallPlus(Bitmap b)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap BranchOpen()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap InsCol()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap InsRowDown()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap InsRowUp()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap DelRow()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap ContactNo()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap ContactNc()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap ContactNot()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap Coil()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap HLine()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap ExtendRight()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap DownLinkLeft()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap DelDownLink()
        {
            return null;
        }

        /// <summary>
        /// Here the parameter type Pen is System.Drawing.Pen, not the Pen(Color, float) method
        /// declared above, because C# looks up type positions among types only.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ContactBars(Graphics g, Pen p)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Glyph(Bitmap b, Font f, string text, Color c)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap ContactRTrig()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap ContactFTrig()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap Wire()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap Compare(string op)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CoilShape(Graphics g, Pen p)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap CoilSet()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap CoilRst()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap Box(string label)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void BoxFrame(Graphics g, Pen p)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap BoxBistable(bool setDominant)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap BoxArrow()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap BoxPlus()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap BoxMinus()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap BoxTimes()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap BoxDivide()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Bitmap CaretDown()
        {
            return null;
        }
    }
}
