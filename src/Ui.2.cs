/*
 * Builds pre-styled Windows Forms controls around one shared set of fonts and colors, so every
 * screen gets the same light look. Most factory methods return a new control with no parent, and
 * the caller places it and owns it. Only Toolbar lays out controls itself, while StyleGrid and
 * EnableDoubleBuffer change an existing control in place. SclCompletionPopup and the grid styling
 * read the same palette fields, so changing one color changes it everywhere it is read.
 * FormatBytes is a separate formatter for sizes shown on screen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    // 统一的浅色工程风格：细边框 + 浅灰背景 + 适度圆角
    internal static class Ui
    {
        /// <summary>
        /// The fonts are created once and shared by every control built here, and nothing here
        /// disposes them. A caller that disposed one would leave every control sharing it holding a
        /// disposed font.
        /// </summary>
        public static readonly Font Normal = new Font("Microsoft YaHei UI", 9f);
        public static readonly Font Small = new Font("Microsoft YaHei UI", 8.5f);
        public static readonly Font Bold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        public static readonly Font Title = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
        public static readonly Font Mono = new Font("Consolas", 9f);
        public static readonly Font MonoSmall = new Font("Consolas", 8.5f);

        /// <summary>
        /// The palette used by all the factories below. Primary and PrimaryLight pair up as the
        /// selected foreground and background in both the grids and the completion list.
        /// </summary>
        public static readonly Color Primary = Color.FromArgb(42, 108, 178);
        public static readonly Color PrimaryLight = Color.FromArgb(232, 241, 252);
        public static readonly Color Success = Color.FromArgb(38, 145, 100);
        public static readonly Color Danger = Color.FromArgb(190, 55, 50);
        public static readonly Color Warning = Color.FromArgb(196, 138, 30);
        // Deep grayish-blue text.
        public static readonly Color TextMain = Color.FromArgb(38, 46, 58);
        public static readonly Color TextMuted = Color.FromArgb(110, 120, 135);
        public static readonly Color Border = Color.FromArgb(220, 226, 234);
        public static readonly Color Surface = Color.FromArgb(247, 249, 252);
        public static readonly Color Changed = Color.FromArgb(255, 241, 190);

        // 主按钮
        public static Button Btn(string text, int width, EventHandler onClick)
        {
            // All three button factories use the same 32-pixel height. Toolbar places each child
            // at y 12 in a 56-pixel bar, so buttons sit centred there with 12 pixels above and
            // below.
            var b = new Button
            {
                Text = text,
                Size = new Size(width, 32),
                Font = Normal,
                Cursor = Cursors.Hand,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = TextMain
            };
            b.FlatAppearance.BorderColor = Border;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = PrimaryLight;
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(210, 230, 249);
            b.RoundCorners(8);
            // A null handler is allowed and simply leaves the button with no Click subscriber.
            if (onClick != null) b.Click += onClick;
            return b;
        }

        // 强调按钮（蓝底白字）
        public static Button PrimaryBtn(string text, int width, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                Size = new Size(width, 32),
                Font = Bold,
                Cursor = Cursors.Hand,
                FlatStyle = FlatStyle.Flat,
                BackColor = Primary,
                ForeColor = Color.White
            };
            // Unlike Btn and DangerBtn there is no border, so the filled blue body alone marks the
            // main action. The hover and press colors are darker shades of Primary.
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(33, 94, 158);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(27, 80, 138);
            b.RoundCorners(8);
            if (onClick != null) b.Click += onClick;
            return b;
        }

        public static Button DangerBtn(string text, int width, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                Size = new Size(width, 32),
                Font = Bold,
                Cursor = Cursors.Hand,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Danger
            };
            // A pale red border and pale red hover and press fills keep the destructive button
            // white at rest and tint it only when touched.
            b.FlatAppearance.BorderColor = Color.FromArgb(232, 200, 197);
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(253, 238, 236);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(251, 227, 224);
            b.RoundCorners(8);
            if (onClick != null) b.Click += onClick;
            return b;
        }

        public static Label Lbl(string text, int width)
        {
            // The fixed 28-pixel height with middle-left alignment keeps the text vertically
            // centred inside the label whatever the text length.
            return new Label
            {
                Text = text,
                Width = width,
                Height = 28,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Normal,
                ForeColor = TextMain
            };
        }

        public static TextBox Txt(int width, string text)
        {
            return new TextBox
            {
                Width = width,
                Text = text,
                Font = Normal,
                ForeColor = TextMain,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        public static ComboBox Combo(int width, string[] items, int selectedIndex)
        {
            var c = new ComboBox
            {
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Normal,
                ForeColor = TextMain,
                BackColor = Color.White
            };
            // A null items array gives an empty list. An out-of-range selectedIndex, including -1,
            // leaves nothing selected instead of throwing, so index 3 with two items leaves
            // SelectedIndex at -1.
            if (items != null) c.Items.AddRange(items);
            if (selectedIndex >= 0 && selectedIndex < c.Items.Count) c.SelectedIndex = selectedIndex;
            return c;
        }

        public static NumericUpDown Num(int width, int min, int max, int value)
        {
            // value must lie between min and max. The initializer sets Minimum, then Maximum, then
            // Value, and the Value setter rejects anything outside the range just assigned.
            return new NumericUpDown
            {
                Width = width,
                Minimum = min,
                Maximum = max,
                Value = value,
                Font = Normal,
                ForeColor = TextMain,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        public static CheckBox Chk(string text, bool value)
        {
            return new CheckBox
            {
                Text = text,
                Font = Normal,
                ForeColor = TextMain,
                Checked = value,
                AutoSize = true
            };
        }

        // 顶部工具条：统一左对齐的控件区
        public static Panel Toolbar(params Control[] controls)
        {
            var p = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                BackColor = Color.White
            };

            // Controls are placed left to right from x 14 at their current Width, with a 10-pixel
            // gap. Widths 100 and 80 put them at x 14 and x 124, and a third would start at 214.
            // Nothing wraps, so the layout ignores the bar's width.
            int x = 14;
            foreach (var c in controls)
            {
                c.Location = new Point(x, 12);
                p.Controls.Add(c);
                x += c.Width + 10;
            }
            // A 1-pixel strip docked to the bottom in the Border color draws the divider. It is
            // added after the loop, so it takes no part in the x layout.
            var line = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Border };
            p.Controls.Add(line);
            return p;
        }

        public static Panel Separator()
        {
            // The separator is 24 pixels tall, shorter than the 32-pixel buttons beside it in
            // Toolbar. Its 1-pixel width still moves the next control along by 11.
            return new Panel
            {
                Width = 1,
                Height = 24,
                BackColor = Border
            };
        }

        public static void StyleGrid(DataGridView g, bool cellSelect)
        {
            // Restyles a grid the caller already built. cellSelect chooses cell-by-cell selection;
            // otherwise a click selects whole rows. At the end, the protected DoubleBuffered
            // property is switched on through reflection to reduce redraw flicker.
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.GridColor = Color.FromArgb(238, 242, 246);
            g.SelectionMode = cellSelect ? DataGridViewSelectionMode.CellSelect : DataGridViewSelectionMode.FullRowSelect;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.RowTemplate.Height = 26;
            g.RowHeadersVisible = false;

            DataGridViewCellStyle hs = new DataGridViewCellStyle();
            hs.BackColor = Color.FromArgb(240, 244, 250);
            hs.ForeColor = TextMain;
            hs.Font = Bold;
            hs.Padding = new Padding(4, 0, 4, 0);
            // The header selection colors match the normal ones, so a header never looks
            // highlighted when its column is selected.
            hs.SelectionBackColor = hs.BackColor;
            hs.SelectionForeColor = TextMain;
            g.ColumnHeadersDefaultCellStyle = hs;
            // This must stay false, or the system visual style draws the headers and the custom
            // back color and font above are ignored.
            g.EnableHeadersVisualStyles = false;

            DataGridViewCellStyle ds = new DataGridViewCellStyle();
            ds.BackColor = Color.White;
            ds.ForeColor = TextMain;
            ds.Font = Normal;
            ds.SelectionBackColor = PrimaryLight;
            ds.SelectionForeColor = Primary;
            ds.Padding = new Padding(2, 0, 2, 0);
            g.DefaultCellStyle = ds;
            // Alternate rows get a barely blue tint, while selected cells still use the
            // PrimaryLight and Primary pair set just above.
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 252, 255);

            // 双缓冲
            typeof(DataGridView).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(g, true, null);
        }

        public static void EnableDoubleBuffer(this Control control, bool enable)
        {
            // Looks up DoubleBuffered on the control's runtime type, where the protected member
            // inherited from Control is found with NonPublic. It is set by reflection because it
            // is not public. If no such property is found, the call does nothing.
            var type = control.GetType();
            var pi = type.GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (pi != null) pi.SetValue(control, enable, null);
        }

        public static DataGridViewTextBoxColumn TextColumn(string header, string dataProperty, int width, bool readOnly)
        {
            var c = new DataGridViewTextBoxColumn();
            c.HeaderText = header;
            // The column binds through dataProperty, so the name must match a property of the
            // bound data source.
            c.DataPropertyName = dataProperty;
            c.Width = width;
            c.ReadOnly = readOnly;
            // Sorting is turned off, so clicking a header never reorders rows.
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            return c;
        }

        public static DataGridViewCheckBoxColumn CheckColumn(string header, string dataProperty, int width)
        {
            var c = new DataGridViewCheckBoxColumn();
            c.HeaderText = header;
            c.DataPropertyName = dataProperty;
            c.Width = width;
            c.ReadOnly = false;
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            // FillWeight only counts when the grid sizes columns in Fill mode. There, 45 against
            // the default 100 makes this column about half as wide as a default column.
            c.FillWeight = 45;
            return c;
        }

        // 区域标题
        public static Label SectionTitle(string text)
        {
            // Docked to the top, with bold muted text that sets it apart from the TextMain content
            // labels built by Lbl.
            return new Label
            {
                Text = text,
                Dock = DockStyle.Top,
                Height = 34,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Bold,
                ForeColor = TextMuted,
                Padding = new Padding(2, 0, 0, 0)
            };
        }

        // 卡片式容器
        public static Panel Card(int width, int height)
        {
            // The 16-pixel padding shrinks the area docked children can use, keeping them clear of
            // the single-line border.
            return new Panel
            {
                Width = width,
                Height = height,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(16)
            };
        }

        public static string FormatBytes(long bytes)
        {
            // The thresholds are binary. 1023 gives "1023 B", 1536 gives "1.5 KB", 1048576 gives
            // "1.0 MB", and 1610612736 gives "1.50 GB", with two decimals only in the last branch.
            // Negative input takes the first branch. ToString follows the current culture, so the
            // decimal separator can be a comma.
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1048576) return (bytes / 1024.0).ToString("F1") + " KB";
            if (bytes < 1073741824L) return (bytes / 1048576.0).ToString("F1") + " MB";
            return (bytes / 1073741824.0).ToString("F2") + " GB";
        }
    }
}
