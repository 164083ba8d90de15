/*
 * Builds the ladder editor's 24×24 icons with GDI+ code, and filters watch-table entries down to
 * output-type addresses. Each public LadderIcons method creates a transparent bitmap through New
 * and draws on it with round-capped pens from Pen. It returns the bitmap to the caller, who owns
 * it. Some icons are layered: they start from a finished contact bitmap, then SmallPlus or Glyph
 * opens a second Graphics and paints over it. LadderAddressFilter.Filter keeps items whose
 * category or address prefix marks them as outputs. It can then narrow them further by a
 * case-insensitive keyword.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 类梯形图编辑视图的图标 (24x24)。全部为代码绘制，无需图片文件。
    ///   顶栏       : 行操作（添加行 / 删除行）
    ///   左侧列     : 当前行增删改（删除/上移/下移）
    ///   线路自动导线: HLine(水平直线) / ExtendRight(向右延伸) / DownLinkLeft(向下连接线，左侧拐角) /
    ///                 DelDownLink(删除向下连接线)
    ///   下部图例   : 常开/常闭/上升沿/下降沿触点，输出线圈 / SET / RST
    /// </summary>
    internal static class LadderIcons
    {
        /// <summary>
        /// Shared palette. Line is for neutral wiring and Green for normally open contacts and plus
        /// marks. Red is for delete, normally closed and reset symbols, and Blue is for coils,
        /// compare frames and insert marks.
        /// </summary>
        static readonly Color Line  = Color.FromArgb(70, 82, 98);
        static readonly Color Green = Color.FromArgb(46, 161, 94);
        static readonly Color Red   = Color.FromArgb(206, 74, 62);
        static readonly Color Blue  = Color.FromArgb(46, 110, 220);
        /// <summary>
        /// These fonts and FCenter are created once and shared by every icon call for the life of
        /// the process. They are private and never disposed here, so no caller can release them
        /// while icons are still being drawn.
        /// </summary>
        static readonly Font FLetter = new Font("Segoe UI", 7f, FontStyle.Bold);
        static readonly Font FNot = new Font("Segoe UI", 5.5f, FontStyle.Bold);
        static readonly Font FBox = new Font("Segoe UI", 6.5f, FontStyle.Bold);
        static readonly Font FOp = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        /// <summary>
        /// Centers text on both axes inside the rectangle passed to DrawString; Compare and the Box
        /// icons use it. Glyph does not use it and places text by its top-left corner instead.
        /// </summary>
        static readonly StringFormat FCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        /// <summary>
        /// Every icon starts here. Bitmap(int,int) gives a 32-bit ARGB format, which is what lets
        /// the later Clear(Color.Transparent) leave a see-through background.
        /// </summary>
        static Bitmap New() { return new Bitmap(24, 24); }
        /// <summary>
        /// Returns a new pen with round caps and joins so that short strokes and polygon corners
        /// look soft at this size. The caller owns the pen, which is why every use sits in a using
        /// block.
        /// </summary>
        static Pen Pen(Color c, float w)
        {
            Pen p = new Pen(c, w);
            p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
            return p;
        }

        // ---------------- 行操作：添加行(+) / 删除行(x) ----------------
        public static Bitmap AddRung()
        {
            // A circle whose box spans 2..22, centered at (12,12), with a plus whose arms reach 5
            // pixels each way from the center. The Graphics is disposed before returning, but the
            // bitmap is handed back undisposed.
            Bitmap b = New(); Graphics g = Graphics.FromImage(b); g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
            using (Pen p = Pen(Line, 2f)) { g.DrawEllipse(p, 2f, 2f, 20f, 20f); g.DrawLine(p, 7f, 12f, 17f, 12f); g.DrawLine(p, 12f, 7f, 12f, 17f); }
            g.Dispose(); return b;
        }
        public static Bitmap DeleteRung()
        {
            Bitmap b = New(); Graphics g = Graphics.FromImage(b); g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
            // Same circle as AddRung but red. The × runs from (8,8) to (16,16), keeping it well
            // inside the circle's radius of 10.
            using (Pen p = Pen(Red, 2f)) { g.DrawEllipse(p, 2f, 2f, 20f, 20f); g.DrawLine(p, 8f, 8f, 16f, 16f); g.DrawLine(p, 16f, 8f, 8f, 16f); }
            g.Dispose(); return b;
        }

        // ---------------- 当前行增删改（不含添加行，移至顶栏）：删除行 / 上移 / 下移 ----------------
        /// <summary>删除当前行：方框 × 红色（顶栏删除行的弱化版以示区分）。</summary>
        public static Bitmap DeleteItem()
        {
            // Square counterpart of DeleteRung. The frame spans 2..22 on both axes, and the ×
            // reaches nearer the edges (6..18) than the round version's 8..16.
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Red, 2f))
            {
                g.DrawRectangle(p, 2f, 2f, 20f, 20f);
                g.DrawLine(p, 6f, 6f, 18f, 18f);
                g.DrawLine(p, 18f, 6f, 6f, 18f);
            }
            g.Dispose();
            return b;
        }
        /// <summary>上移：上箭头。</summary>
        public static Bitmap MoveUp()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // Arrow geometry: the apex is at y=3 and the triangle's base is at y=9, spanning cx±6.
            // The shaft runs from the base down to y=20, so it meets the head without crossing it.
            int cx = 12; int top = 3; int mid = 9; int bot = 20;
            using (Pen p = Pen(Color.FromArgb(74, 82, 96), 2.2f))
            using (Brush fill = new SolidBrush(Color.FromArgb(74, 82, 96)))
            {
                g.DrawLine(p, cx, mid, cx, bot);
                PointF[] head = new PointF[] { new PointF(cx, top), new PointF(cx - 6, mid), new PointF(cx + 6, mid) };
                // The triangle is filled before it is outlined so that the round-joined outline
                // ends up on top and rounds the sharp tips. Reversing the order would let the fill
                // cover the inner half of the stroke.
                g.FillPolygon(fill, head);
                g.DrawPolygon(p, head);
            }
            g.Dispose();
            return b;
        }
        /// <summary>下移：下箭头。</summary>
        public static Bitmap MoveDown()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // Vertical mirror of MoveUp about y=12: the apex goes from 3 to 21, the base from 9 to
            // 15 and the shaft end from 20 to 4. Both arrows therefore occupy the same band.
            int cx = 12; int top = 4; int mid = 15; int bot = 21;
            using (Pen p = Pen(Color.FromArgb(74, 82, 96), 2.2f))
            using (Brush fill = new SolidBrush(Color.FromArgb(74, 82, 96)))
            {
                g.DrawLine(p, cx, top, cx, mid);
                PointF[] head = new PointF[] { new PointF(cx - 6, mid), new PointF(cx + 6, mid), new PointF(cx, bot) };
                g.FillPolygon(fill, head);
                g.DrawPolygon(p, head);
            }
            g.Dispose();
            return b;
        }

        /// <summary>插入常开触头：触头模板 + 右下角小 +（通用插入常闭同理）。</summary>
        public static Bitmap InsertNo()
        {
            // Order matters here. ContactNo has already cleared and drawn the contact, and
            // SmallPlus paints on top without clearing, so the plus lands over the finished
            // contact.
            Bitmap b = ContactNo();
            SmallPlus(b);
            return b;
        }
        /// <summary>插入常闭触头。</summary>
        public static Bitmap InsertNc()
        {
            // Same layering as InsertNo, applied to the red normally closed contact with its
            // chevron.
            Bitmap b = ContactNc();
            SmallPlus(b);
            return b;
        }
        /// <summary>
        /// Draws a green plus centered at (16,17) onto a bitmap that already holds its base icon,
        /// and never clears it. The horizontal arm (x 13..19) crosses the right contact bar at
        /// x=17.
        /// </summary>
        static void SmallPlus(Bitmap b)
        {
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = Pen(Green, 1.8f))
            {
                g.DrawLine(p, 16f, 20f, 16f, 15f);
                g.DrawLine(p, 13f, 17f, 19f, 17f);
            }
            g.Dispose();
        }
        // ---------------- 分支 / 插入列 / 插入行 / 删除行 ----------------
        /// <summary>分支：竖线 (12,2)→(12,22)。</summary>
        public static Bitmap BranchOpen()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // A single stroke down the middle column, x=12, from y=2 to y=22.
            using (Pen p = Pen(Line, 2f))
                g.DrawLine(p, 12f, 2f, 12f, 22f);
            g.Dispose();
            return b;
        }
        /// <summary>列头「插入」：向下箭头 + 蓝色插入标记。</summary>
        public static Bitmap InsCol()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Line, 2f))
            using (Brush fill = new SolidBrush(Color.FromArgb(74, 82, 96)))
            {
                // The shaft ends at y=17, below the head's base at y=15, so shaft and head overlap
                // by two pixels and leave no gap.
                g.DrawLine(p, 12f, 3f, 12f, 17f);
                PointF[] head = new PointF[] { new PointF(12f, 23f), new PointF(6f, 15f), new PointF(18f, 15f) };
                g.FillPolygon(fill, head);
                g.DrawPolygon(p, head);
            }
            // The blue plus is drawn after the arrow so it stays on top. It sits in the
            // lower-right corner beside the arrow head.
            using (Pen pb = Pen(Blue, 1.6f))
            {
                g.DrawLine(pb, 16f, 18f, 23f, 18f);
                g.DrawLine(pb, 19.5f, 15f, 19.5f, 22f);
            }
            g.Dispose();
            return b;
        }
        /// <summary>向下内插(显式拆横链)：链入侧 = 目标行下梯，底部导出 + 该行下方新建空行。</summary>
        public static Bitmap InsRowDown()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
            // All four strokes share one pen. The x=6 vertical and the short x=18 drop are joined
            // by the rung at y=8, while the y=12 rung touches only the x=6 vertical.
            using (Pen p = Pen(Line, 2f))
            {
                g.DrawLine(p, 6f, 2f, 6f, 22f);   // 左侧链入(连向原行下梯)
                g.DrawLine(p, 18f, 2f, 18f, 8f);  // 顶部来自原行的导出
                g.DrawLine(p, 18f, 8f, 6f, 8f);
                g.DrawLine(p, 18f, 12f, 6f, 12f); // 新建空行(顶梯)
            }
            g.Dispose();
            return b;
        }
        /// <summary>向上内插(显式拆横链)：链入侧 = 原梯底部，顶部导出进原行，目标行下方空行。</summary>
        public static Bitmap InsRowUp()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
            using (Pen p = Pen(Line, 2f))
            {
                g.DrawLine(p, 6f, 2f, 6f, 22f);   // 左侧内插竖线
                g.DrawLine(p, 18f, 1f, 18f, 8f);  // 顶部箭头
                // A downward triangle with its apex at (18,16) and its base at y=8, exactly where
                // the shaft from y=1 stops. The fill brush is scoped to this polygon alone.
                PointF[] head = new PointF[] { new PointF(18f, 16f), new PointF(14f, 8f), new PointF(22f, 8f) };
                using (Brush fill = new SolidBrush(Color.FromArgb(74, 82, 96)))
                {
                    g.FillPolygon(fill, head);
                    g.DrawPolygon(p, head);
                }
                g.DrawLine(p, 18f, 14f, 6f, 14f); // 左侧横链(原梯底部)
                g.DrawLine(p, 18f, 18f, 6f, 18f); // 左侧新建空行(底梯)
            }
            g.Dispose();
            return b;
        }
        /// <summary>删除向下内插(显式拆横链)：底梯空行下移，上层垂直链恢复直连。</summary>
        public static Bitmap DelRow()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
            // Reuses InsRowDown's layout (x=6 and x=18 verticals, rungs at y=8 and y=12), drawn
            // all in red. Here the left vertical stops at y=12 instead of running to 22.
            using (Pen p = Pen(Red, 2f))
            {
                g.DrawLine(p, 6f, 2f, 6f, 12f);   // 左侧链上层
                g.DrawLine(p, 18f, 2f, 18f, 8f);  // 内插行顶部竖线
                g.DrawLine(p, 18f, 8f, 6f, 8f);   // 顶梯
                g.DrawLine(p, 18f, 12f, 6f, 12f); // 空行梯
                // A second x=18 segment continues below the y=12 rung and is crossed by the short
                // bar at y=18.
                g.DrawLine(p, 18f, 12f, 18f, 21f);
                g.DrawLine(p, 15f, 18f, 21f, 18f); // × 删除行
            }
            g.Dispose();
            return b;
        }

        // ---------------- 触头：常开 / 常闭 / 取反 ----------------
        public static Bitmap ContactNo()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // Just the shared bracket in green. ContactRTrig, ContactFTrig and InsertNo all start
            // from this bitmap, so any change here shows up in them too.
            using (Pen p = Pen(Green, 2f))
                ContactBars(g, p);
            g.Dispose();
            return b;
        }
        public static Bitmap ContactNc()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Red, 2f))
            using (Pen chev = Pen(Red, 2.2f))
            {
                // The chevron uses a slightly thicker pen (2.2 against 2). It runs from (12,11)
                // out to (16,14) and back to (12,17), pointing at the right bar at x=17.
                ContactBars(g, p);
                g.DrawLine(chev, 12f, 11f, 16f, 14f);   // 左下：从左杆到右杆中点
                g.DrawLine(chev, 16f, 14f, 12f, 17f);   // 右侧：从中点回到右杆
            }
            g.Dispose();
            return b;
        }
        public static Bitmap ContactNot()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // Unlike the other contacts there are no bars. A neutral line at y=15 matches the
            // contact lead height, and a red diagonal crosses it, with two short strokes at (16,8)
            // forming the arrowhead.
            using (Pen p = Pen(Color.FromArgb(74, 82, 96), 2f))
                g.DrawLine(p, 4f, 15f, 20f, 15f);   // 中心直触头
            using (Pen arrow = Pen(Red, 2.2f))
            {
                g.DrawLine(arrow, 8f, 16f, 16f, 8f);    // 斜线
                g.DrawLine(arrow, 16f, 8f, 13f, 8f);    // 顶部箭头
                g.DrawLine(arrow, 16f, 8f, 16f, 11f);
            }
            g.Dispose();
            return b;
        }
        /// <summary>输出线圈。</summary>
        public static Bitmap Coil()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // Same coil outline as CoilSet, which is also blue, and CoilRst, which is red. Only
            // those two add a letter.
            using (Pen p = Pen(Blue, 2f))
                CoilShape(g, p);
            g.Dispose();
            return b;
        }

        // ---------------- 线路(自动导线)：横线 / 向右延伸 / 向下连接线左侧 / 删除向下连接线 ----------------
        /// <summary>横线：水平直线。</summary>
        public static Bitmap HLine()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Line, 2f))
                g.DrawLine(p, 1f, 12f, 23f, 12f);
            g.Dispose();
            return b;
        }
        /// <summary>向右延伸：横线 + 右箭头。</summary>
        public static Bitmap ExtendRight()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Line, 2f))
            using (Brush fill = new SolidBrush(Color.FromArgb(74, 82, 96)))
            {
                // The shaft stops at x=15, where the triangle's base begins, and the apex reaches
                // x=22.
                g.DrawLine(p, 2f, 12f, 15f, 12f);
                PointF[] head = new PointF[] { new PointF(22f, 12f), new PointF(15f, 7f), new PointF(15f, 17f) };
                g.FillPolygon(fill, head);
                g.DrawPolygon(p, head);
            }
            g.Dispose();
            return b;
        }
        /// <summary>向下连接线：左侧拐角。</summary>
        public static Bitmap DownLinkLeft()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Line, 2f))
            {
                // An L shape: down the left side at x=6 from y=3 to y=19, then right along y=19 to
                // x=21.
                g.DrawLine(p, 6f, 3f, 6f, 19f);
                g.DrawLine(p, 6f, 19f, 21f, 19f);
            }
            g.Dispose();
            return b;
        }
        /// <summary>删除向下连接线：竖线 + 红色 ×。</summary>
        public static Bitmap DelDownLink()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // A neutral vertical at x=8 on the left. A red × sits to its right in x 13..21 and y
            // 8..16, so the two shapes do not touch.
            using (Pen p = Pen(Line, 2f))
                g.DrawLine(p, 8f, 3f, 8f, 21f);
            using (Pen p = Pen(Red, 2f))
            {
                g.DrawLine(p, 13f, 8f, 21f, 16f);
                g.DrawLine(p, 21f, 8f, 13f, 16f);
            }
            g.Dispose();
            return b;
        }
        /// <summary>触头括号：两根直立竖杆 + 两端小短杆(bars)，左右侧为标记预留空位。</summary>
        static void ContactBars(Graphics g, Pen p)
        {
            // Shared contact coordinates. The leads sit at y=15 and reach from the edges to bars
            // at x=7 and x=17, each bar spanning y 10..20. The columns x 8..16 stay free for
            // chevrons, letters and plus marks.
            g.DrawLine(p, 1f, 15f, 7f, 15f);          // 左侧短杆
            g.DrawLine(p, 7f, 10f, 7f, 20f);          // 左竖杆
            g.DrawLine(p, 17f, 10f, 17f, 20f);        // 右竖杆
            g.DrawLine(p, 17f, 15f, 23f, 15f);        // 右侧短杆
        }
        /// <summary>
        /// Opens its own Graphics on an existing bitmap and draws text with its top-left at (9,5),
        /// without centering or clearing. Every call uses that same origin, so text from several
        /// calls on one bitmap starts at one point.
        /// </summary>
        static void Glyph(Bitmap b, Font f, string text, Color c)
        {
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Brush br = new SolidBrush(c))
                g.DrawString(text, f, br, 9f, 5f);
            g.Dispose();
        }
        public static Bitmap ContactRTrig()
        {
            Bitmap b = ContactNo();   // 常开触头括号
            // The P lands inside the bracket because Glyph's origin, x=9, falls between the bars
            // at x=7 and x=17.
            Glyph(b, FLetter, "P", Green);   // P(上升沿)
            return b;
        }
        public static Bitmap ContactFTrig()
        {
            Bitmap b = ContactNo();
            // Both the N and the smaller ¬ start at Glyph's fixed origin. The gray ¬ is drawn
            // second, so it sits over the green N.
            Glyph(b, FLetter, "N", Green);
            Glyph(b, FNot, "¬", Color.FromArgb(74, 82, 96));   // 取反符
            return b;
        }
        /// <summary>导线：贯穿触头高度的水平线。</summary>
        public static Bitmap Wire()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Line, 2f))
                g.DrawLine(p, 1f, 15f, 23f, 15f);
            g.Dispose();
            return b;
        }
        /// <summary>比较：方框内写比较符号。</summary>
        public static Bitmap Compare(string op)
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Blue, 1.8f))
                BoxFrame(g, p);
            using (Brush br = new SolidBrush(Color.FromArgb(60, 60, 60)))
                g.DrawString(op == null ? string.Empty : op, FOp, br, new RectangleF(2f, 4f, 20f, 14f), FCenter);
            g.Dispose();
            return b;
        }

        // ---------------- 功能块：方块名称 + 侧边端口标签（指令块 BoxDef.Code，非拖曳图标） ----------------
        /// <summary>统一方块边框：方形、深色细边。</summary>
        static void BoxFrame(Graphics g, Pen p)
        {
            // The frame covers x 1..23 and y 2..20, so the bottom rows stay empty. Compare, Box
            // and the Box operator icons use it; BoxBistable and BoxArrow draw the same rectangle
            // with their own gray pen.
            g.DrawRectangle(p, 1f, 2f, 22f, 18f);
        }
        /// <summary>置位 / 复位（双稳态，双输出）。</summary>
        public static Bitmap BoxBistable(bool setDominant)
        {
            // setDominant only changes which strings reach Glyph: CLR and QN in one branch, RST
            // and Q in the other. The frame is identical in both. The local g stays open while
            // each Glyph call opens and disposes a second Graphics.
            Bitmap b = New(); Graphics g = Graphics.FromImage(b); g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
            using (Pen p = Pen(Color.FromArgb(74, 82, 96), 1.5f))
                g.DrawRectangle(p, 1, 2, 22, 18);
            if (setDominant)
            {
                Glyph(b, FBox, "BOOL", Color.FromArgb(60, 60, 60));
                Glyph(b, FOp, "SET", Color.FromArgb(60, 60, 60));
                Glyph(b, FOp, "CLR", Color.FromArgb(60, 60, 60));
                Glyph(b, FBox, "QN", Color.FromArgb(186, 90, 10));
                Glyph(b, FBox, "BOOL", Color.FromArgb(60, 60, 60));
            }
            else
            {
                Glyph(b, FBox, "BOOL", Color.FromArgb(60, 60, 60));
                Glyph(b, FOp, "SET", Color.FromArgb(60, 60, 60));
                Glyph(b, FOp, "RST", Color.FromArgb(60, 60, 60));
                Glyph(b, FBox, "Q", Color.FromArgb(186, 90, 10));
                Glyph(b, FBox, "BOOL", Color.FromArgb(60, 60, 60));
            }
            g.Dispose();
            return b;
        }
        /// <summary>数学运算 OUT = IN1 OP IN2（乘除优先）。</summary>
        public static Bitmap BoxArrow()
        {
            // A gray frame, a blue line across it at y=12 and a green plus centered at (14,14).
            // The labels that follow all go through Glyph at its fixed origin.
            Bitmap b = New(); Graphics g = Graphics.FromImage(b); g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
            using (Pen p = Pen(Color.FromArgb(74, 82, 96), 1.5f))
                g.DrawRectangle(p, 1f, 2f, 22f, 18f);
            using (Pen p = Pen(Blue, 1.6f))
                g.DrawLine(p, 2f, 12f, 20f, 12f);
            using (Pen p = Pen(Green, 1.8f))
            {
                g.DrawLine(p, 14f, 10f, 14f, 18f);
                g.DrawLine(p, 10f, 14f, 18f, 14f);
            }
            Glyph(b, FBox, "IN", Color.FromArgb(60, 60, 60));
            Glyph(b, FBox, "IN", Color.FromArgb(60, 60, 60));
            Glyph(b, FOp, "OUT", Color.FromArgb(186, 90, 10));
            Glyph(b, FBox, "BOOL", Color.FromArgb(60, 60, 60));
            g.Dispose();
            return b;
        }
        /// <summary>
        /// Two 16×16 arcs, the second drawn 6 pixels lower than the first. Each sweeps 270 degrees
        /// and so leaves a 90-degree opening. One starts at 225 degrees and the other at 45, so the
        /// openings face opposite sides.
        /// </summary>
        static void CoilShape(Graphics g, Pen p)
        {
            g.DrawArc(p, 4f, 3f, 16f, 16f, 225f, 270f);
            g.DrawArc(p, 4f, 9f, 16f, 16f, 45f, 270f);
        }
        public static Bitmap CoilSet()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Blue, 2f))
                CoilShape(g, p);
            // The letter is painted after the arcs so it sits on top. g is still open here while
            // Glyph works through its own Graphics.
            Glyph(b, FOp, "S", Color.Black);   // 线圈中 C 形缺口处
            g.Dispose();
            return b;
        }
        public static Bitmap CoilRst()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Red, 2f))
                CoilShape(g, p);
            Glyph(b, FOp, "R", Color.Black);
            g.Dispose();
            return b;
        }
        /// <summary>
        /// 功能块：方框内写运算/功能块名称(如 ADD / SQRT / SEL / LIMIT / R_TRIG)，
        /// 超过 4 个字符时截取前 4 个。
        /// </summary>
        public static Bitmap Box(string label)
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Color.FromArgb(186, 90, 10), 1.8f))
                BoxFrame(g, p);
            using (Brush br = new SolidBrush(Color.FromArgb(60, 60, 60)))
                g.DrawString(
                    (label == null || label.Length <= 4) ? (label == null ? string.Empty : label) : label.Substring(0, 4),
                    FOp, br, new RectangleF(2f, 4f, 20f, 14f), FCenter);
            g.Dispose();
            return b;
        }

        // 运算块：方框 + 运算符号。
        public static Bitmap BoxPlus() { Bitmap b = New(); Graphics g = Graphics.FromImage(b); g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent); using (Pen p = Pen(Color.FromArgb(186, 90, 10), 1.8f)) BoxFrame(g, p); g.DrawString("+", FOp, new SolidBrush(Color.FromArgb(130, 65, 5)), new RectangleF(4f, 4f, 16f, 14f), FCenter); g.Dispose(); return b; }
        /// <summary>
        /// These one-line icons share Box's orange frame and differ only in the symbol, drawn in
        /// darker brown. The symbol is centered in a 16×14 area from (4,4), narrower than the
        /// 20-wide area used by Box and Compare.
        /// </summary>
        public static Bitmap BoxMinus() { Bitmap b = New(); Graphics g = Graphics.FromImage(b); g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent); using (Pen p = Pen(Color.FromArgb(186, 90, 10), 1.8f)) BoxFrame(g, p); g.DrawString("-", FOp, new SolidBrush(Color.FromArgb(130, 65, 5)), new RectangleF(4f, 4f, 16f, 14f), FCenter); g.Dispose(); return b; }
        public static Bitmap BoxTimes() { Bitmap b = New(); Graphics g = Graphics.FromImage(b); g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent); using (Pen p = Pen(Color.FromArgb(186, 90, 10), 1.8f)) BoxFrame(g, p); g.DrawString("×", FOp, new SolidBrush(Color.FromArgb(130, 65, 5)), new RectangleF(4f, 4f, 16f, 14f), FCenter); g.Dispose(); return b; }
        public static Bitmap BoxDivide() { Bitmap b = New(); Graphics g = Graphics.FromImage(b); g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent); using (Pen p = Pen(Color.FromArgb(186, 90, 10), 1.8f)) BoxFrame(g, p); g.DrawString("÷", FOp, new SolidBrush(Color.FromArgb(130, 65, 5)), new RectangleF(4f, 4f, 16f, 14f), FCenter); g.Dispose(); return b; }

        // ---------------- 菜单：功能块二级子菜单 ▾ 标记 ----------------
        public static Bitmap CaretDown()
        {
            Bitmap b = New();
            Graphics g = Graphics.FromImage(b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (Pen p = Pen(Color.FromArgb(90, 99, 113), 1.6f))
                g.DrawLines(p, new PointF[] { new PointF(9f, 9f), new PointF(12f, 12f), new PointF(15f, 9f) });
            g.Dispose();
            return b;
        }
    }

    /// <summary>监视表的输出地址过滤：把条目限制在 Q/O 区，并可按关键字筛选。</summary>
    internal static class LadderAddressFilter
    {
        /// <summary>
        /// src must not be null, because FindAll is called on it directly. keyword may be null or
        /// blank, and then only the output-area rule applies.
        /// </summary>
        public static List<WatchItem> Filter(List<WatchItem> src, string keyword)
        {
            // Candidates come from src, and the result is a new list.
            List<WatchItem> all = src;
            // Q/O 区(离散输出 DQ / 模拟输出 AQ 与 PLC 内部线圈 / PLC 马达 / 自定义马达), 排除 DB 块。
            List<WatchItem> outs = all.FindAll(delegate(WatchItem it)
            {
                // The DB check comes first, so a data-block item is dropped even if its address
                // starts with Q or M. The category whitelist comes before the null-address check,
                // so a listed category is kept even when Addr is null.
                if (it.Category == "DB" || it.Category == "数据块(DB)")
                    return false;
                if (it.Category == "DQ" || it.Category == "AQ" ||
                    it.Category == "PLC内部线圈" || it.Category == "PLC马达" || it.Category == "自定义马达")
                    return true;
                if (it.Addr == null)
                    return false;
                // This first-character test is case-sensitive, so "q0.0" does not match here,
                // while the prefix tests below ignore case. An empty address fails every test and
                // falls through to false.
                if (it.Addr.Length > 0 && (it.Addr[0] == 'Q' || it.Addr[0] == 'O'))
                    return true;
                // Prefixes are compared ignoring case. For example, "mw10" and "DQ0.1" both pass,
                // while "I0.0" reaches the final return false.
                if (it.Addr.StartsWith("DQ", StringComparison.OrdinalIgnoreCase) ||
                    it.Addr.StartsWith("AQ", StringComparison.OrdinalIgnoreCase) ||
                    it.Addr.StartsWith("M", StringComparison.OrdinalIgnoreCase) ||
                    it.Addr.StartsWith("MD", StringComparison.OrdinalIgnoreCase))
                    return true;
                return false;
            });
            if (keyword != null && keyword.Length > 0)
            {
                // The keyword is trimmed and upper-cased once, and each field is upper-cased
                // before Contains, which makes the match case-insensitive. A keyword of only
                // spaces trims to empty and leaves the output list unchanged.
                string word = keyword.Trim().ToUpper();
                if (word.Length > 0)
                {
                    outs = outs.FindAll(delegate(WatchItem it)
                    {
                        // Items also match on their one-based position. Index 4 gives "5", so
                        // keyword "5" keeps that item along with any item whose text contains 5.
                        // Null text fields are skipped rather than treated as matches.
                        string num = (it.Index + 1).ToString();
                        return (it.Addr != null && it.Addr.ToUpper().Contains(word)) ||
                               (it.Name != null && it.Name.ToUpper().Contains(word)) ||
                               (it.Category != null && it.Category.ToUpper().Contains(word)) ||
                               (it.DBFile != null && it.DBFile.ToUpper().Contains(word)) ||
                               (it.DataType != null && it.DataType.ToUpper().Contains(word)) ||
                               (it.Value != null && it.Value.ToUpper().Contains(word)) ||
                               num.Contains(word);
                    });
                }
            }
            // Returns the first FindAll result, or the second one when a non-blank keyword was
            // given.
            return outs;
        }
    }
}
