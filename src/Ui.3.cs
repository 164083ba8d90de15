/*
 * Holds the application's shared fonts and colors, plus factory methods that return WinForms
 * controls already sized and styled with them. The fonts and colors are static readonly fields,
 * created once and shared by every caller; these helpers never dispose them. PrimaryBtn and
 * DangerBtn start from Btn and then switch it to a flat, colored look. StyleGrid applies one look
 * to a DataGridView and enables double buffering through the EnableDoubleBuffer extension.
 * FormatBytes turns a byte count into a short size string.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    // Ui.cs — App-wide visual constants and factory helpers (colors, fonts, controls).
    internal static class Ui
    {
        public static readonly Font Normal = new Font("Segoe UI", 9f);
        public static readonly Font Small = new Font("Segoe UI", 8.5f);
        public static readonly Font Bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font Title = new Font("Segoe UI", 13f, FontStyle.Bold);
        public static readonly Font Mono = new Font("Consolas", 9f);
        public static readonly Font MonoSmall = new Font("Consolas", 8.5f);

        public static readonly Color Primary = Color.FromArgb(42, 108, 178);
        public static readonly Color PrimaryLight = Color.FromArgb(232, 241, 252);
        public static readonly Color Success = Color.FromArgb(38, 145, 100);
        public static readonly Color Danger = Color.FromArgb(190, 55, 50);
        public static readonly Color Warning = Color.FromArgb(196, 138, 30);
        public static readonly Color TextMain = Color.FromArgb(38, 46, 58);
        public static readonly Color TextMuted = Color.FromArgb(110, 120, 135);
        public static readonly Color Border = Color.FromArgb(220, 226, 234);
        public static readonly Color Surface = Color.FromArgb(247, 249, 252);
        public static readonly Color Changed = Color.FromArgb(255, 241, 190);

        /// <summary>
        /// Every button gets height 28 and the Small font. A null onClick leaves the button without
        /// a Click handler.
        /// </summary>
        public static Button Btn(string text, int width, EventHandler onClick)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = width;
            b.Height = 28;
            b.FlatStyle = FlatStyle.System;
            b.BackColor = Color.White;
            b.Font = Small;
            if (onClick != null) b.Click += onClick;
            return b;
        }

        public static Button PrimaryBtn(string text, int width, EventHandler onClick)
        {
            Button b = Btn(text, width, onClick);
            // Flat style is needed for the BackColor and border color to show, because
            // FlatStyle.System lets the system draw the button face.
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Primary;
            b.BackColor = Primary;
            b.ForeColor = Color.White;
            return b;
        }

        public static Button DangerBtn(string text, int width, EventHandler onClick)
        {
            Button b = Btn(text, width, onClick);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Danger;
            b.BackColor = Danger;
            b.ForeColor = Color.White;
            return b;
        }

        /// <summary>
        /// Height 23 with middle-left alignment keeps the label's text level with the 24-high
        /// inputs made below.
        /// </summary>
        public static Label Lbl(string text, int width)
        {
            return new Label
            {
                Text = text,
                Width = width,
                Height = 23,
                Font = Normal,
                ForeColor = TextMain,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
        }

        public static TextBox Txt(int width, string text)
        {
            return new TextBox
            {
                Width = width,
                Height = 24,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Normal,
                Text = text ?? ""
            };
        }

        public static ComboBox Combo(int width, string[] items, int selectedIndex)
        {
            ComboBox c = new ComboBox();
            c.Width = width;
            c.Height = 24;
            // DropDownList restricts the choice to the listed items. Null items leaves the list
            // empty.
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.Font = Normal;
            if (items != null) c.Items.AddRange(items);
            // An out-of-range index throws ArgumentOutOfRangeException, which is swallowed,
            // leaving nothing selected: with 3 items and selectedIndex 5, the combo starts blank.
            try { c.SelectedIndex = selectedIndex; } catch { }
            return c;
        }

        public static NumericUpDown Num(int width, int min, int max, int value)
        {
            NumericUpDown n = new NumericUpDown();
            n.Width = width;
            n.Height = 24;
            n.Minimum = min;
            n.Maximum = max;
            // Unlike Combo, a value outside min..max is not caught here; NumericUpDown throws
            // ArgumentOutOfRangeException.
            n.Value = value;
            n.Font = Normal;
            n.BorderStyle = BorderStyle.FixedSingle;
            return n;
        }

        public static CheckBox Chk(string text, bool value)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            // Width is estimated at 8 px per character plus 22 for the box, with a floor of 80: 6
            // characters gives 70, raised to 80, and 10 characters gives 102.
            c.Width = Math.Max(80, text.Length * 8 + 22);
            c.Height = 24;
            c.Checked = value;
            c.Font = Normal;
            return c;
        }

        public static Panel Toolbar(params Control[] controls)
        {
            Panel p = new Panel();
            p.Height = 46;
            p.Dock = DockStyle.Top;
            p.BackColor = Color.White;
            p.BorderStyle = BorderStyle.FixedSingle;
            // The 7 px top and bottom padding leaves 32 px of the 46 px height for the row of 28
            // px buttons.
            p.Padding = new Padding(8, 7, 8, 7);

            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Fill;
            flow.FlowDirection = FlowDirection.LeftToRight;
            // With no wrapping and no scrolling, controls past the panel's width are clipped.
            flow.WrapContents = false;
            flow.AutoScroll = false;
            flow.Padding = new Padding(0);
            if (controls != null) flow.Controls.AddRange(controls);
            p.Controls.Add(flow);
            return p;
        }

        /// <summary>
        /// A 1 px line in the Border color, docked to the top like the toolbar.
        /// </summary>
        public static Panel Separator()
        {
            return new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = Border,
                Margin = new Padding(0)
            };
        }

        public static void StyleGrid(DataGridView g, bool cellSelect)
        {
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.RowHeadersVisible = false;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.AllowUserToResizeColumns = true;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = 28;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            // Header colors only take effect with visual styles turned off for headers.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Surface;
            g.ColumnHeadersDefaultCellStyle.ForeColor = TextMain;
            g.ColumnHeadersDefaultCellStyle.Font = Bold;
            g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            g.DefaultCellStyle.Font = Small;
            g.DefaultCellStyle.ForeColor = TextMain;
            g.DefaultCellStyle.BackColor = Color.White;
            g.DefaultCellStyle.SelectionBackColor = PrimaryLight;
            g.DefaultCellStyle.SelectionForeColor = TextMain;
            g.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            g.GridColor = Border;
            g.RowTemplate.Height = 24;
            g.MultiSelect = true;
            // cellSelect picks single-cell selection, and false picks whole-row selection;
            // multi-select stays on either way.
            g.SelectionMode = cellSelect ? DataGridViewSelectionMode.CellSelect : DataGridViewSelectionMode.FullRowSelect;
            g.EnableDoubleBuffer(true);
        }

        // Enables DoubleBuffered on any Control (the property is protected, so it is set through reflection).
        public static void EnableDoubleBuffer(this Control control, bool enable)
        {
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(control, enable, null);
        }

        /// <summary>
        /// The column binds to the data source member named by dataProperty. MinimumWidth 40 limits
        /// how far the user can shrink it.
        /// </summary>
        public static DataGridViewTextBoxColumn TextColumn(string header, string dataProperty, int width, bool readOnly)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.HeaderText = header;
            c.DataPropertyName = dataProperty;
            c.Width = width;
            c.MinimumWidth = 40;
            c.ReadOnly = readOnly;
            return c;
        }

        public static DataGridViewCheckBoxColumn CheckColumn(string header, string dataProperty, int width)
        {
            DataGridViewCheckBoxColumn c = new DataGridViewCheckBoxColumn();
            c.HeaderText = header;
            c.DataPropertyName = dataProperty;
            c.Width = width;
            // The minimum width equals the initial width, so the check column can be widened but
            // never narrowed.
            c.MinimumWidth = width;
            return c;
        }

        public static Label SectionTitle(string text)
        {
            // With Dock Fill the parent's layout sizes the label, so Width and Height matter only
            // when it is not docked.
            return new Label
            {
                Text = text,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Width = 160,
                Height = 30,
                Font = Bold,
                ForeColor = Primary,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
        }

        public static Panel Card(int width, int height)
        {
            return new Panel
            {
                Width = width,
                Height = height,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
        }

        /// <summary>
        /// Uses binary steps of 1024, with one decimal for KB and MB and two for GB. 1536 gives
        /// "1.5 KB", 5242880 gives "5.0 MB", and 1000 gives "1000 B". The decimal separator follows
        /// the current culture.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F1") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("F1") + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("F2") + " GB";
        }
    }
}
