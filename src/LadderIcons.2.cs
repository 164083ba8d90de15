/*
 * Builds small toolbar icons in code: each public method gets a fresh transparent 16x16 bitmap
 * from New, draws lines, arcs, ellipses or text on it with GDI+, and returns it, so the caller
 * owns every bitmap it receives. Shared helpers draw the recurring parts: ContactBars for the
 * contact symbol, CoilShape for a coil and BoxFrame for a block outline. Glyph and SmallPlus paint
 * overlays through their own Graphics after the base drawing's Graphics is disposed, so they
 * always land on top. The static colours, fonts and centred StringFormat are created once and
 * reused by every call.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace zenrelin.S7Simulator
{
    // Programmatically-drawn 16x16 icons for the LD toolbars.
    internal static class LadderIcons
    {
        /// <summary>
        /// Line is the neutral stroke for wires, bars and frames; Green, Red and Blue are accent
        /// colours for the action or variant each icon shows.
        /// </summary>
        private static readonly Color Line = Color.FromArgb(70, 82, 98);
        private static readonly Color Green = Color.FromArgb(46, 161, 94);
        private static readonly Color Red = Color.FromArgb(206, 74, 62);
        private static readonly Color Blue = Color.FromArgb(46, 110, 220);
        /// <summary>
        /// Created once and shared by every call; point sizes from 5.5 to 9.5 keep a single
        /// character inside the 16-pixel cell.
        /// </summary>
        private static readonly Font FLetter = new Font("Arial", 7F, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font FNot = new Font("Arial", 5.5F, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font FBox = new Font("Arial", 6.5F, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font FOp = new Font("Consolas", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
        /// <summary>
        /// Centres text both ways inside the rectangle given to DrawString, which is how Glyph and
        /// the Box operator icons place single characters.
        /// </summary>
        private static readonly StringFormat FCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        private static Bitmap New()
        {
            // Every icon starts here; a new Bitmap defaults to a 32-bit ARGB format, so clearing
            // to transparent leaves only the drawn strokes visible on the toolbar.
            Bitmap b = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.Clear(Color.Transparent);
            }
            return b;
        }

        /// <summary>
        /// Round joins soften the corners where arrow and cross strokes meet; the caller owns and
        /// disposes the returned pen.
        /// </summary>
        private static Pen Pen(Color c, float w) { return new Pen(c, w) { LineJoin = LineJoin.Round }; }

        // ---- rung / cell editing ----
        public static Bitmap AddRung()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                ContactBars(g, p);
            // The base and the overlay use separate Graphics objects on the same bitmap, and
            // drawing order decides what lies on top.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Green, 2.5f))
            {
                // Green plus crossing at (8,8), the centre of the contact gap.
                g.DrawLine(p, 0, 8, 16, 8);
                g.DrawLine(p, 8, 4, 8, 12);
            }
            return b;
        }
        public static Bitmap DeleteRung()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                ContactBars(g, p);
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Red, 2f))
            {
                // Red circle of diameter 10 around the contact, with a diagonal from (5,10) to
                // (11,5) through it.
                g.DrawEllipse(p, 3, 3, 10, 10);
                g.DrawLine(p, 5, 10, 11, 5);
            }
            return b;
        }

        // a red X through a diagonal, clearly "clear/delete current cell"
        public static Bitmap DeleteItem()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                ContactBars(g, p);
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Red, 2.2f))
            {
                // Diagonals from (2,2) to (13,13) and from (13,2) to (2,13) cross over the middle
                // of the contact.
                g.DrawLine(p, 2, 2, 13, 13);
                g.DrawLine(p, 13, 2, 2, 13);
            }
            return b;
        }

        public static Bitmap MoveUp()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Green, 2.2f))
            {
                // Shaft from y=12 up to y=2, then two strokes back down to x=3 and x=13 form the
                // head; MoveDown mirrors this with the tip at y=14.
                g.DrawLine(p, 8, 12, 8, 2);
                g.DrawLine(p, 8, 2, 3, 7);
                g.DrawLine(p, 8, 2, 13, 7);
            }
            return b;
        }

        public static Bitmap MoveDown()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Green, 2.2f))
            {
                g.DrawLine(p, 8, 4, 8, 14);
                g.DrawLine(p, 8, 14, 3, 9);
                g.DrawLine(p, 8, 14, 13, 9);
            }
            return b;
        }

        // ---- contacts (insert) ----
        public static Bitmap InsertNo()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                ContactBars(g, p);
            // The badge is painted last so it covers the lower right of the contact bars.
            SmallPlus(b);
            return b;
        }
        public static Bitmap InsertNc()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                ContactBars(g, p);
            // Same diagonal as ContactNc, but in red, drawn before the badge so the badge stays on
            // top.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Red, 1.8f))
                g.DrawLine(p, 4, 13, 12, 3);
            SmallPlus(b);
            return b;
        }
        // a small blue "+" disc in the corner, read as an Insert/Add action
        private static void SmallPlus(Bitmap b)
        {
            // The light fill first hides whatever lies under the 6x6 disc at (9,9); the blue
            // outline and a plus crossing at (12,12) then go on top, so this must run after the
            // base drawing.
            using (Graphics g = Graphics.FromImage(b))
            using (Brush bg = new SolidBrush(Color.FromArgb(240, 245, 252)))
            using (Pen p = Pen(Blue, 1.5f))
            {
                g.FillEllipse(bg, 9, 9, 6, 6);
                g.DrawEllipse(p, 9, 9, 6, 6);
                g.DrawLine(p, 12, 10, 12, 14);
                g.DrawLine(p, 10, 12, 14, 12);
            }
        }
        public static Bitmap BranchOpen()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Blue, 2.2f))
            {
                // The arc on a 9x9 ellipse at (2,5) sweeps clockwise from 220 to 80 degrees
                // (220+220-360), leaving an opening, and a line then runs from (8,8) to the right
                // edge.
                g.DrawArc(p, 2, 5, 9, 9, 220, 220);
                g.DrawLine(p, 8, 8, 16, 8);
            }
            return b;
        }
        public static Bitmap InsCol()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                ContactBars(g, p);
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Blue, 2.2f))
            {
                // A blue vertical at x=14 with a crossbar from x=12 to 16, drawn over the
                // contact's right lead.
                g.DrawLine(p, 14, 3, 14, 13);
                g.DrawLine(p, 12, 8, 16, 8);
            }
            return b;
        }
        public static Bitmap InsRowDown()
        {
            Bitmap b = New();
            // Both pens sit in one using chain, so ContactBars and the blue stroke share one
            // Graphics.
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
            using (Pen g2 = Pen(Blue, 2f))
            {
                ContactBars(g, p);
                // The blue vertical at x=8 runs through the gap between the contact bars at x=5
                // and x=11.
                g.DrawLine(g2, 8, 3, 8, 13);
            }
            return b;
        }
        public static Bitmap InsRowUp()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
            using (Pen g2 = Pen(Blue, 2f))
            {
                ContactBars(g, p);
                g.DrawLine(g2, 8, 13, 8, 3);
            }
            return b;
        }
        public static Bitmap DelRow()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                ContactBars(g, p);
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Red, 2f))
            {
                // A smaller red cross than DeleteItem's, spanning 4 to 12, so it stays inside the
                // bar height of 3 to 13.
                g.DrawLine(p, 4, 4, 12, 12);
                g.DrawLine(p, 12, 4, 4, 12);
            }
            return b;
        }
        public static Bitmap ContactNo()
        {
            // The bare contact symbol, which most other contact icons draw first.
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                ContactBars(g, p);
            return b;
        }
        public static Bitmap ContactNc()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                ContactBars(g, p);
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Blue, 1.8f))
                g.DrawLine(p, 4, 13, 12, 3);
            return b;
        }
        public static Bitmap ContactNot()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
            {
                // Uses its own stubs and bars at x=4 and x=12 instead of ContactBars, making room
                // for a 5-pixel circle at (5.5,5.5), which is centred on (8,8).
                g.DrawLine(p, 0, 8, 3, 8);
                g.DrawLine(p, 4, 5, 4, 11);
                g.DrawLine(p, 12, 5, 12, 11);
                g.DrawLine(p, 13, 8, 16, 8);
                g.DrawEllipse(p, 5.5f, 5.5f, 5, 5);
            }
            return b;
        }
        public static Bitmap Coil()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
            {
                // The leads stop at x=3 and resume at x=13, matching the 10-pixel bounds that
                // CoilShape draws between.
                g.DrawLine(p, 0, 8, 3, 8);
                g.DrawLine(p, 13, 8, 16, 8);
                CoilShape(g, p);
            }
            return b;
        }
        public static Bitmap HLine()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                g.DrawLine(p, 2, 8, 14, 8);
            return b;
        }
        public static Bitmap ExtendRight()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Blue, 2.2f))
            {
                // Arrow pointing right: a shaft to x=11 and two head strokes meeting at (11,8).
                g.DrawLine(p, 2, 8, 11, 8);
                g.DrawLine(p, 7, 4, 11, 8);
                g.DrawLine(p, 7, 12, 11, 8);
            }
            return b;
        }
        public static Bitmap DownLinkLeft()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Blue, 2.2f))
            {
                // A drop from the top to a horizontal at y=9, a second drop at x=4 to a lower
                // horizontal at y=15, and a small hook at the left edge through (0,12) and (3,12).
                g.DrawLine(p, 8, 2, 8, 9);
                g.DrawLine(p, 3, 9, 14, 9);
                g.DrawLine(p, 4, 9, 4, 15);
                g.DrawLine(p, 0, 15, 11, 15);
                g.DrawLine(p, 0, 12, 0, 15);
                g.DrawLine(p, 0, 12, 3, 12);
            }
            return b;
        }
        public static Bitmap DelDownLink()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.6f))
            using (Pen d = new Pen(Red, 2f) { DashStyle = DashStyle.Dot })
            {
                // The same lower link lines as DownLinkLeft in the neutral colour, without the
                // hook's top stroke.
                g.DrawLine(p, 3, 9, 14, 9);
                g.DrawLine(p, 4, 9, 4, 15);
                g.DrawLine(p, 0, 15, 11, 15);
                g.DrawLine(p, 0, 12, 0, 15);
                // The vertical at x=8 from y=2 to 9, which DownLinkLeft draws solid blue, is drawn
                // dotted red here.
                g.DrawLine(d, 8, 2, 8, 9);
            }
            return b;
        }
        private static void ContactBars(Graphics g, Pen p)
        {
            // Leads at y=8 run from x=0 to 5 and from 11 to 16, and the bars at x=5 and x=11 span
            // y=3 to 13; overlays elsewhere are placed relative to this 6-pixel gap.
            g.DrawLine(p, 0, 8, 5, 8);
            g.DrawLine(p, 11, 8, 16, 8);
            g.DrawLine(p, 5, 3, 5, 13);
            g.DrawLine(p, 11, 3, 11, 13);
        }
        private static void Glyph(Bitmap b, Font f, string text, Color c)
        {
            // Centres the text in a 16x6 band from y=6 to 12 using FCenter, so one character sits
            // over the middle of the contact, coil or box.
            using (Graphics g = Graphics.FromImage(b))
            using (Brush br = new SolidBrush(c))
                g.DrawString(text, f, br, new RectangleF(0, 6f, 16f, 6f), FCenter);
        }
        public static Bitmap ContactRTrig()
        {
            Bitmap b = New(); using (Graphics g = Graphics.FromImage(b)) using (Pen p = Pen(Line, 1.5f)) ContactBars(g, p);
            // A green up arrow in the contact gap; ContactFTrig uses a red down arrow.
            Glyph(b, FLetter, "↑", Green); return b;
        }
        public static Bitmap ContactFTrig()
        {
            Bitmap b = New(); using (Graphics g = Graphics.FromImage(b)) using (Pen p = Pen(Line, 1.5f)) ContactBars(g, p);
            Glyph(b, FLetter, "↓", Red); return b;
        }

        public static Bitmap Wire()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
                g.DrawLine(p, 2, 8, 14, 8);
            return b;
        }

        public static Bitmap Compare(string op)
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Blue, 1.6f))
            {
                g.DrawLine(p, 0, 8, 6, 8);
                // A narrow blue 4x12 ellipse between the leads, with the op text drawn over it in
                // black.
                g.DrawEllipse(p, 6, 2, 4, 12);
                g.DrawLine(p, 10, 8, 16, 8);
            }
            // Same settings as FLetter, but this font is created and disposed on each call.
            using (Font f = new Font("Arial", 7F, FontStyle.Bold, GraphicsUnit.Point))
                Glyph(b, f, op, Color.Black);
            return b;
        }

        private static void CoilShape(Graphics g, Pen p)
        {
            // Both arcs use the same 10x10 bounds at (3,3). The first sweeps clockwise from 90 to
            // 270 degrees. The second runs from 290 through 360 to 150 degrees (290+220-360).
            // Together they leave only a 20-degree opening near the top.
            g.DrawArc(p, 3, 3, 10, 10, 90, 180);
            g.DrawArc(p, 3, 3, 10, 10, 290, 220);
        }
        public static Bitmap CoilSet()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
            {
                g.DrawLine(p, 0, 8, 3, 8);
                g.DrawLine(p, 13, 8, 16, 8);
                CoilShape(g, p);
            }
            // Same drawing as Coil plus a green S glyph; CoilRst uses a red R.
            Glyph(b, FLetter, "S", Green);
            return b;
        }
        public static Bitmap CoilRst()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.5f))
            {
                g.DrawLine(p, 0, 8, 3, 8);
                g.DrawLine(p, 13, 8, 16, 8);
                CoilShape(g, p);
            }
            Glyph(b, FLetter, "R", Red);
            return b;
        }

        // ---- function-block box (compare / block actions) with optional label ----
        public static Bitmap Box(string label)
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Pen p = Pen(Line, 1.1f))
            {
                g.DrawLine(p, 0, 8, 3, 8);
                g.DrawLine(p, 13, 8, 16, 8);
                BoxFrame(g, p);
            }
            // With a null or empty label the icon is a bare frame.
            if (!String.IsNullOrEmpty(label))
                Glyph(b, FBox, label, Color.Black);
            return b;
        }
        private static void BoxFrame(Graphics g, Pen p)
        {
            // The rectangle spans (3,4) to (13,12), so the leads ending at x=3 and starting at
            // x=13 meet its left and right edges.
            g.DrawRectangle(p, 3, 4, 10, 8);
        }
        public static Bitmap BoxBistable(bool setDominant)
        {
            // true gives the SR label and false gives RS.
            return Box(setDominant ? "SR" : "RS");
        }

        // ---- BLOCK group: universal function-block / op icons ----
        public static Bitmap BoxArrow()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            {
                using (Pen p = Pen(Line, 1.1f))
                    g.DrawLine(p, 0, 8, 3, 8);
                using (Pen p = Pen(Line, 1.1f))
                    g.DrawLine(p, 13, 8, 16, 8);
                // There is no frame here; a green arrow from x=3 with its head at (11,8) sits
                // between the grey leads.
                using (Pen p = Pen(Green, 2.2f))
                {
                    g.DrawLine(p, 3, 8, 11, 8);
                    g.DrawLine(p, 8, 5, 11, 8);
                    g.DrawLine(p, 8, 11, 11, 8);
                }
            }
            return b;
        }
        public static Bitmap BoxPlus()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            {
                using (Pen p = Pen(Line, 1.1f))
                {
                    g.DrawLine(p, 0, 8, 3, 8);
                    g.DrawLine(p, 13, 8, 16, 8);
                }
                using (Pen p = Pen(Line, 1.1f)) BoxFrame(g, p);
                // Operator characters use the larger FOp in a 12-pixel band from y=2 and are drawn
                // directly rather than through Glyph; BoxMinus, BoxTimes and BoxDivide follow the
                // same pattern with -, x and /.
                g.DrawString("+", FOp, Brushes.Black, new RectangleF(0, 2, 16, 12), FCenter);
            }
            return b;
        }
        public static Bitmap BoxMinus()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            {
                using (Pen p = Pen(Line, 1.1f))
                {
                    g.DrawLine(p, 0, 8, 3, 8);
                    g.DrawLine(p, 13, 8, 16, 8);
                }
                BoxFrame(g, Pen(Line, 1.1f));
                g.DrawString("-", FOp, Brushes.Black, new RectangleF(0, 2, 16, 12), FCenter);
            }
            return b;
        }
        public static Bitmap BoxTimes()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            {
                using (Pen p = Pen(Line, 1.1f))
                {
                    g.DrawLine(p, 0, 8, 3, 8);
                    g.DrawLine(p, 13, 8, 16, 8);
                }
                BoxFrame(g, Pen(Line, 1.1f));
                g.DrawString("x", FOp, Brushes.Black, new RectangleF(0, 2, 16, 12), FCenter);
            }
            return b;
        }
        public static Bitmap BoxDivide()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            {
                using (Pen p = Pen(Line, 1.1f))
                {
                    g.DrawLine(p, 0, 8, 3, 8);
                    g.DrawLine(p, 13, 8, 16, 8);
                }
                BoxFrame(g, Pen(Line, 1.1f));
                g.DrawString("/", FOp, Brushes.Black, new RectangleF(0, 2, 16, 12), FCenter);
            }
            return b;
        }

        public static Bitmap CaretDown()
        {
            Bitmap b = New();
            using (Graphics g = Graphics.FromImage(b))
            using (Brush br = new SolidBrush(Color.FromArgb(46, 90, 160)))
            {
                // A filled triangle with its flat top at y=6 from x=3 to 13 and its point at
                // (8,13), in a darker blue than Blue.
                g.FillPolygon(br, new[] { new PointF(3, 6), new PointF(13, 6), new PointF(8, 13) });
            }
            return b;
        }
    }
}
