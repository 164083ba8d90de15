/*
 * Shows a floating, owner-drawn list of completion items over the editor and reports the item the
 * user picks. ShowItems fills and places the list. MoveSelection and SelectedItem let the owner
 * drive keyboard choice, while a mouse click raises Accepted instead. The rows of _list and the
 * _items list stay aligned by index, and _items becomes null on CloseTip, so SelectedItem returns
 * null and drawing paints nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    // SCL 代码补全弹窗
    internal sealed class SclCompletionPopup : Panel
    {
        private readonly ListBox _list;
        private readonly Label _footer;
        /// <summary>
        /// Holds the same objects as _list.Items in the same order. Every list index is checked
        /// against it before use.
        /// </summary>
        private List<SclCompletionItem> _items;

        /// <summary>
        /// Raised only by a mouse click on a row. The popup does not hide itself afterwards; that
        /// is left to the subscriber.
        /// </summary>
        public event Action<SclCompletionItem> Accepted;

        public SclCompletionPopup()
        {
            // A 1-pixel padding over a Border-colored background shows as a thin frame around the
            // white inner panel.
            BackColor = Ui.Border;
            Visible = false;
            Padding = new Padding(1);

            var inner = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            Controls.Add(inner);

            // Rows are a fixed 24 pixels, the same figure ShowItems uses for the popup height.
            // IntegralHeight is off so the list fills any height without snapping to whole rows.
            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 24,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false
            };
            _list.DrawItem += List_DrawItem;
            _list.MouseMove += List_MouseMove;
            _list.MouseClick += List_MouseClick;
            inner.Controls.Add(_list);

            _footer = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Ui.TextMuted,
                Font = Ui.Small,
                Padding = new Padding(10, 0, 0, 0),
                Text = "↑↓ 切换  ·  Enter / Tab 插入  ·  Esc 关闭",
                BackColor = Color.FromArgb(248, 250, 252)
            };
            inner.Controls.Add(_footer);
        }

        public SclCompletionItem SelectedItem
        {
            // Checks the index against _items, not against the list, so a list that still holds
            // rows after CloseTip yields null.
            get { return _list.SelectedIndex >= 0 && _list.SelectedIndex < (_items == null ? 0 : _items.Count) ? _items[_list.SelectedIndex] : null; }
        }

        public bool IsShowing { get { return Visible; } }

        public void ShowItems(List<SclCompletionItem> items, Point at, Size limit, int lineHeight)
        {
            // A null or empty list hides the popup instead of showing an empty box.
            if (items == null || items.Count == 0) { CloseTip(); return; }
            _items = items;
            _list.Items.Clear();
            for (int i = 0; i < items.Count; i++) _list.Items.Add(items[i]);

            int w = 248;
            // At most 8 rows are sized, plus a fixed 27. Three items give a height of 99, and
            // twenty give 219 with the rest scrolled.
            int rows = Math.Min(8, items.Count);
            int h = rows * 24 + 27;

            // Opens just below the caret line. With limit width 600 and at.X 500, x is 504, which
            // overflows, so x becomes 348. If the popup would run past the bottom, it flips above
            // the line. Both positions are clamped to 4.
            int x = at.X + 4;
            int y = at.Y + lineHeight + 4;
            if (x + w > limit.Width) x = Math.Max(4, limit.Width - w - 4);
            if (y + h > limit.Height) y = Math.Max(4, at.Y - h - 4);
            Location = new Point(x, y);
            Size = new Size(w, h);
            // Always starts on the first item, so SelectedItem has a value right after showing.
            _list.SelectedIndex = 0;
            Visible = true;
            BringToFront();
        }

        public void MoveSelection(int delta)
        {
            if (_list.Items.Count == 0) return;
            // Wraps at both ends. Moving up from the first row, or from no selection at -1, lands
            // on the last row.
            int next = _list.SelectedIndex + delta;
            if (next < 0) next = _list.Items.Count - 1;
            if (next >= _list.Items.Count) next = 0;
            _list.SelectedIndex = next;
        }

        public void CloseTip()
        {
            Visible = false;
            _items = null;
        }

        private void List_MouseMove(object sender, MouseEventArgs e)
        {
            // Hovering moves the selection, so a click always accepts the row already highlighted.
            int i = _list.IndexFromPoint(e.Location);
            if (i >= 0 && i < _list.Items.Count) _list.SelectedIndex = i;
        }

        private void List_MouseClick(object sender, MouseEventArgs e)
        {
            int i = _list.IndexFromPoint(e.Location);
            if (i >= 0 && i < (_items == null ? 0 : _items.Count) && Accepted != null) Accepted(_items[i]);
        }

        private void List_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Skips indexes outside _items. Each row gets a colored badge by kind, the name in
            // Primary or TextMain, and the kind in upper case right-aligned 6 pixels from the
            // edge.
            if (e.Index < 0 || e.Index >= (_items == null ? 0 : _items.Count)) return;
            var item = _items[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (var bg = new SolidBrush(sel ? Ui.PrimaryLight : Color.White))
                e.Graphics.FillRectangle(bg, e.Bounds);

            using (var b = new SolidBrush(KindColor(item.Kind)))
            {
                var badge = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 7, 18, 13);
                e.Graphics.FillRectangle(b, badge);
            }
            using (var font = new Font("Microsoft YaHei UI", 9.0f))
            using (var b = new SolidBrush(sel ? Ui.Primary : Ui.TextMain))
                e.Graphics.DrawString(item.Display, font, b, e.Bounds.X + 36, e.Bounds.Y + 6);
            using (var font = new Font("Microsoft YaHei UI", 9.0f))
            using (var b = new SolidBrush(Ui.TextMuted))
            {
                var sf = new StringFormat();
                sf.FormatFlags = StringFormatFlags.NoClip;
                sf.Alignment = StringAlignment.Far;
                e.Graphics.DrawString(item.Kind.ToString().ToUpperInvariant(), font, b, e.Bounds.Right - 6, e.Bounds.Y + 7, sf);
            }
        }

        private static Color KindColor(SclCompletionKind kind)
        {
            // Any kind not listed, including values added later, falls back to the muted color.
            switch (kind)
            {
                case SclCompletionKind.Keyword: return Ui.Primary;
                case SclCompletionKind.Function: return Ui.Success;
                case SclCompletionKind.Variable: return Ui.Warning;
                default: return Ui.TextMuted;
            }
        }
    }
}
