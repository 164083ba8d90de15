/*
 * A floating completion list that sits over the editor, drawing each row itself with a colour
 * square for the item's kind, a label and an optional right-aligned detail. The host passes items
 * and the caret point to ShowItems, moves the highlight with MoveSelection, reads SelectedItem,
 * and hides the popup with CloseTip. Hovering the mouse moves the selection, so a click raises
 * Accepted with the row under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// STEP7 风格自动补全弹窗：浮动 Panel 列表，紧贴光标下方显示。
    /// 键盘导航与点击，代码字体，按类型着色。
    /// </summary>
    internal sealed class SclCompletionPopup : Panel
    {
        private readonly ListBox _list;
        private readonly Label _footer;
        private List<SclCompletionItem> _items;

        /// <summary>
        /// Raised from a mouse click with the current selection; subscribers do the actual
        /// insertion.
        /// </summary>
        public event Action<SclCompletionItem> Accepted;

        public SclCompletionPopup()
        {
            BackColor = Color.FromArgb(45, 45, 48);
            BorderStyle = BorderStyle.FixedSingle;
            Padding = new Padding(1);
            Visible = false;
            TabStop = false;
            Cursor = Cursors.Default;

            _list = new ListBox();
            _list.Dock = DockStyle.Fill;
            _list.BorderStyle = BorderStyle.None;
            _list.BackColor = Color.FromArgb(37, 37, 38);
            _list.DrawMode = DrawMode.OwnerDrawFixed;
            _list.ItemHeight = 20;
            _list.Font = new Font("Consolas", 11f, FontStyle.Regular);
            _list.IntegralHeight = false;
            _list.TabStop = false;
            _list.MouseMove += List_MouseMove;
            _list.MouseClick += List_MouseClick;
            _list.DrawItem += List_DrawItem;
            Controls.Add(_list);

            // Added after the Fill-docked list, so layout docks it first and gives it the top 18
            // pixels, with the list filling the rest.
            _footer = new Label();
            _footer.Dock = DockStyle.Top;
            _footer.Height = 18;
            _footer.TextAlign = ContentAlignment.MiddleLeft;
            _footer.Padding = new Padding(6, 0, 0, 0);
            _footer.BackColor = Color.FromArgb(37, 37, 38);
            _footer.ForeColor = Color.FromArgb(130, 130, 130);
            _footer.Font = new Font("Consolas", 8f, FontStyle.Regular);
            _footer.Text = "↑↓ 选择 · Enter 插入 · Esc 关闭";
            Controls.Add(_footer);
        }

        public SclCompletionItem SelectedItem
        {
            // Returns null when nothing is selected; otherwise the list holds the completion items
            // themselves, so the cast is direct.
            get { return _list.SelectedIndex >= 0 ? (SclCompletionItem)_list.SelectedItem : null; }
        }

        public bool IsShowing { get { return Visible; } }

        public void ShowItems(List<SclCompletionItem> items, Point at, Size limit, int lineHeight)
        {
            _items = items;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var item in items) _list.Items.Add(item);
            _list.EndUpdate();
            _list.SelectedIndex = 0;

            // Shows at most ten rows. The extra 20 pixels cover the 18-pixel footer plus the
            // one-pixel padding on each side, so three items give 3*20+20 = 80 and twelve give
            // 220.
            int rows = Math.Min(10, items.Count);
            Width = 400;
            Height = rows * _list.ItemHeight + 20;

            // `at` is the top of the caret line, so adding lineHeight places the popup just below
            // that line.
            Point loc = new Point(at.X, at.Y + lineHeight);
            // 若空间不足，改为显示在光标上方
            if (loc.Y + Height > limit.Height) loc.Y = at.Y - Height;
            Location = loc;
            Visible = true;
            // Raises it above sibling controls such as the editor so it paints on top.
            BringToFront();
        }

        public void MoveSelection(int delta)
        {
            if (_list.Items.Count <= 0) return;
            // Clamps to the list bounds, so selection 3 with delta -10 gives 0, and -1 with delta
            // 1 gives 0.
            int index = Math.Max(0, Math.Min(_list.SelectedIndex + delta, _list.Items.Count - 1));
            _list.SelectedIndex = index;
            // Scrolls so the selection sits about five rows below the top edge, keeping some rows
            // above it visible.
            _list.TopIndex = Math.Max(0, _list.SelectedIndex - 5);
        }

        public void CloseTip()
        {
            Visible = false;
            _items = null;
        }

        private void List_MouseMove(object sender, MouseEventArgs e)
        {
            int index = _list.IndexFromPoint(e.Location);
            // IndexFromPoint gives -1 away from any item. Skipping the current index avoids
            // reassigning the same selection on every mouse move.
            if (index >= 0 && index < _list.Items.Count && index != _list.SelectedIndex)
                _list.SelectedIndex = index;
        }

        private void List_MouseClick(object sender, MouseEventArgs e)
        {
            // Relies on MouseMove having already selected the row under the pointer.
            var item = SelectedItem;
            if (item != null && Accepted != null) Accepted(item);
        }

        private void List_DrawItem(object sender, DrawItemEventArgs e)
        {
            // DrawItem can arrive with index -1, for example when the list is empty.
            if (e.Index < 0 || e.Index >= _list.Items.Count) return;
            var item = (SclCompletionItem)_list.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;

            Color bg = selected ? Color.FromArgb(9, 71, 113) : _list.BackColor;
            using (var bgBrush = new SolidBrush(bg))
                e.Graphics.FillRectangle(bgBrush, e.Bounds);

            // 图标区
            var iconRect = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 3, 14, 14);
            using (var iconBrush = new SolidBrush(KindColor(item.Kind)))
                e.Graphics.FillRectangle(iconBrush, iconRect);

            var textRect = new Rectangle(e.Bounds.X + 24, e.Bounds.Y + 2, e.Bounds.Width - 50, e.Bounds.Height - 4);
            TextRenderer.DrawText(e.Graphics, item.Label, _list.Font, textRect, Color.FromArgb(212, 212, 212), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            if (!string.IsNullOrEmpty(item.Detail))
            {
                // The detail is right-aligned so it ends 28 pixels before the row edge. It is
                // drawn after the label in the same row.
                var detailRect = new Rectangle(e.Bounds.X, e.Bounds.Y + 2, e.Bounds.Width - 28, e.Bounds.Height - 4);
                // A smaller font is created for each row and disposed once drawing ends.
                using (var detailFont = new Font("Consolas", 9f))
                    TextRenderer.DrawText(e.Graphics, item.Detail, detailFont, detailRect, Color.FromArgb(140, 140, 140), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Groups the kinds into shared colours; any kind not listed falls through to the default
        /// light grey.
        /// </summary>
        private static Color KindColor(SclCompletionKind kind)
        {
            switch (kind)
            {
                case SclCompletionKind.LiteralBool:
                case SclCompletionKind.LiteralInt:
                case SclCompletionKind.LiteralReal:
                    return Color.FromArgb(215, 186, 125); // 橙黄 常数
                case SclCompletionKind.Keyword:
                case SclCompletionKind.DataType:
                    return Color.FromArgb(86, 156, 214);  // 蓝色
                case SclCompletionKind.Function:
                case SclCompletionKind.FunctionBlock:
                    return Color.FromArgb(197, 134, 192); // 紫色
                case SclCompletionKind.Local:
                case SclCompletionKind.Input:
                case SclCompletionKind.Output:
                case SclCompletionKind.InOut:
                case SclCompletionKind.Static:
                case SclCompletionKind.Temp:
                    return Color.FromArgb(156, 220, 254); // 浅蓝
                case SclCompletionKind.Global:
                    return Color.FromArgb(255, 213, 0);   // 黄
                case SclCompletionKind.Snippet:
                    return Color.FromArgb(206, 145, 120); // 橙红
                default:
                    return Color.FromArgb(212, 212, 212); // 白
            }
        }
    }
}
