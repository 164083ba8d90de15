/*
 * Shared fonts, colors and factory methods give every form the same look. Forms build controls
 * through these helpers and then place them, while StyleGrid and EnableDoubleBuffer restyle
 * controls that already exist. Fonts and colors are static readonly instances shared by all
 * controls and are created once. Factories that take a width treat zero or less as keeping the
 * control's default or automatic size. A click handler is attached only when it is not null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Flat minimal theme applied consistently across the simulator UI:
    /// one font, light surface, neutral palette with restrained status
    /// colors, flat secondary buttons and a distinctly styled primary
    /// action button.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Each control built here holds the same Font instance, so changing one of these restyles
        /// the whole UI.
        /// </summary>
        public static readonly Font Normal = new Font("Segoe UI", 9f);
        public static readonly Font Small = new Font("Segoe UI", 8.5f);
        public static readonly Font Bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font Title = new Font("Segoe UI", 13f, FontStyle.Bold);
        public static readonly Font Mono = new Font("Consolas", 9f);
        public static readonly Font MonoSmall = new Font("Consolas", 8.5f);

        /// <summary>
        /// Primary fills PrimaryBtn, and Danger colors the text of DangerBtn.
        /// </summary>
        public static readonly Color Primary = Color.FromArgb(42, 108, 178);
        public static readonly Color PrimaryLight = Color.FromArgb(232, 241, 252);
        public static readonly Color Success = Color.FromArgb(38, 145, 100);
        public static readonly Color Danger = Color.FromArgb(190, 55, 50);
        public static readonly Color Warning = Color.FromArgb(196, 138, 30);

        /// <summary>
        /// TextMain is the foreground for almost every control; Border outlines buttons and colors
        /// separators and grid lines.
        /// </summary>
        public static readonly Color TextMain = Color.FromArgb(38, 46, 58);
        public static readonly Color TextMuted = Color.FromArgb(110, 120, 135);
        public static readonly Color Border = Color.FromArgb(220, 226, 234);
        public static readonly Color Surface = Color.FromArgb(247, 249, 252);
        public static readonly Color Changed = Color.FromArgb(255, 241, 190);

        /// <summary>
        /// A secondary button with a white flat face, a thin Border outline and a faint blue hover.
        /// Its height is fixed at 28 px whatever the width.
        /// </summary>
        public static Button Btn(string text, int width, EventHandler onClick)
        {
            var b = new Button();
            b.Text = text;
            // A width of zero or less keeps the Button's default width.
            if (width > 0)
            {
                b.Width = width;
            }

            b.Height = 28;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.White;
            b.ForeColor = TextMain;
            b.FlatAppearance.BorderColor = Border;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 244, 250);
            b.Cursor = Cursors.Hand;
            b.Font = Normal;
            if (onClick != null)
            {
                b.Click += onClick;
            }

            return b;
        }

        /// <summary>
        /// A filled action button with white bold text and no border; hover and press darken the
        /// fill in two steps, first (30,90,155) and then (22,70,125).
        /// </summary>
        public static Button PrimaryBtn(string text, int width, EventHandler onClick)
        {
            var b = new Button();
            b.Text = text;
            if (width > 0)
            {
                b.Width = width;
            }

            b.Height = 28;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Primary;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 90, 155);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(22, 70, 125);
            b.Font = Bold;
            b.Cursor = Cursors.Hand;
            if (onClick != null)
            {
                b.Click += onClick;
            }

            return b;
        }

        /// <summary>
        /// Built on Btn, so it keeps the secondary outline and hover; only the text color changes
        /// to Danger.
        /// </summary>
        public static Button DangerBtn(string text, int width, EventHandler onClick)
        {
            Button b = Btn(text, width, onClick);
            b.ForeColor = Danger;
            return b;
        }

        public static Label Lbl(string text, int width)
        {
            var l = new Label();
            l.Text = text;
            // With a width, the label has a fixed size and its text is centred vertically on the
            // left; without one, it grows to fit its text.
            if (width > 0)
            {
                l.Width = width;
                l.AutoSize = false;
                l.TextAlign = ContentAlignment.MiddleLeft;
            }
            else
            {
                l.AutoSize = true;
            }

            l.ForeColor = TextMain;
            l.Font = Normal;
            return l;
        }

        public static TextBox Txt(int width, string text)
        {
            var t = new TextBox();
            if (width > 0) t.Width = width;
            // A null text becomes an empty box.
            t.Text = text ?? "";
            t.BorderStyle = BorderStyle.FixedSingle;
            t.BackColor = Color.White;
            t.Font = Normal;
            t.ForeColor = TextMain;
            return t;
        }

        public static ComboBox Combo(int width, string[] items, int selectedIndex)
        {
            var c = new ComboBox();
            if (width > 0) c.Width = width;
            // DropDownList lets the user pick only from the listed items, with no free text.
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Color.White;
            c.ForeColor = TextMain;
            c.Font = Normal;
            if (items != null)
            {
                c.Items.AddRange(items);
            }

            // An index outside the list falls back to the first item: -1 with three items selects
            // index 0. With no items, nothing is selected.
            if (selectedIndex >= 0 && selectedIndex < c.Items.Count)
            {
                c.SelectedIndex = selectedIndex;
            }
            else if (c.Items.Count > 0)
            {
                c.SelectedIndex = 0;
            }

            return c;
        }

        public static NumericUpDown Num(int width, int min, int max, int value)
        {
            var n = new NumericUpDown();
            if (width > 0) n.Width = width;
            // The bounds are set before Value because NumericUpDown throws
            // ArgumentOutOfRangeException when Value lies outside Minimum..Maximum, so value must
            // be within min..max.
            n.Minimum = min;
            n.Maximum = max;
            n.Value = value;
            n.BackColor = Color.White;
            n.ForeColor = TextMain;
            n.Font = Normal;
            return n;
        }

        public static CheckBox Chk(string text, bool value)
        {
            var k = new CheckBox();
            k.Text = text;
            k.Checked = value;
            k.AutoSize = true;
            k.ForeColor = TextMain;
            k.Font = Normal;
            return k;
        }

        /// <summary>
        /// Wraps a row of related controls for broader vertical spacing
        /// and flat background separation.
        /// </summary>
        public static Panel Toolbar(params Control[] controls)
        {
            var p = new Panel();
            p.Height = 42;
            p.BackColor = Color.White;
            p.Padding = new Padding(12, 8, 12, 8);
            // Top docking stacks several toolbars in the order they are added. Panel does not
            // arrange its children, so each control keeps the Location the caller gives it.
            p.Dock = DockStyle.Top;
            foreach (Control c in controls)
            {
                p.Controls.Add(c);
            }

            return p;
        }

        public static Panel Separator()
        {
            var sp = new Panel();
            // A one-pixel line in the Border color; the caller sets its width or docking.
            sp.Height = 1;
            sp.BackColor = Border;
            return sp;
        }

        public static void StyleGrid(DataGridView g, bool cellSelect)
        {
            // The result is a flat grid with only single horizontal lines between rows, no row
            // headers, a 34 px tinted header, 32 px rows and a lightly tinted alternate row.
            // cellSelect chooses between cell selection and full-row selection.
            g.BorderStyle = BorderStyle.None;
            g.BackgroundColor = Color.White;
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            g.GridColor = Border;
            g.RowHeadersVisible = false;
            // While visual styles are on, header colors and fonts are ignored, so this must be
            // false for the header style below to show.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 242, 248);
            g.ColumnHeadersDefaultCellStyle.ForeColor = TextMain;
            g.ColumnHeadersDefaultCellStyle.Font = Bold;
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            g.ColumnHeadersHeight = 34;
            g.RowTemplate.Height = 32;
            g.DefaultCellStyle.Font = Normal;
            g.DefaultCellStyle.BackColor = Color.White;
            g.DefaultCellStyle.ForeColor = TextMain;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(225, 238, 252);
            g.DefaultCellStyle.SelectionForeColor = TextMain;
            g.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 254);
            g.AdvancedCellBorderStyle.Left = DataGridViewAdvancedCellBorderStyle.None;
            g.AdvancedCellBorderStyle.Right = DataGridViewAdvancedCellBorderStyle.None;
            g.AdvancedCellBorderStyle.Top = DataGridViewAdvancedCellBorderStyle.None;
            g.AdvancedCellBorderStyle.Bottom = DataGridViewAdvancedCellBorderStyle.Single;
            g.AllowUserToResizeColumns = false;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            g.SelectionMode = cellSelect
                ? DataGridViewSelectionMode.CellSelect
                : DataGridViewSelectionMode.FullRowSelect;
        }

        public static void EnableDoubleBuffer(this Control control, bool enable)
        {
            // DoubleBuffered is protected on Control, so it is reached through reflection with
            // NonPublic binding; if the property is not found, the call does nothing. Use it as
            // grid.EnableDoubleBuffer(true).
            var prop = control.GetType().GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (prop != null)
            {
                prop.SetValue(control, enable, null);
            }
        }

        public static DataGridViewTextBoxColumn TextColumn(
            string header, string dataProperty, int width, bool readOnly)
        {
            var c = new DataGridViewTextBoxColumn();
            c.HeaderText = header;
            c.DataPropertyName = dataProperty;
            c.Width = width;
            c.ReadOnly = readOnly;
            return c;
        }

        public static DataGridViewCheckBoxColumn CheckColumn(
            string header, string dataProperty, int width)
        {
            var c = new DataGridViewCheckBoxColumn();
            c.HeaderText = header;
            c.DataPropertyName = dataProperty;
            c.Width = width;
            // The column is read-only and maps its values to true and false; the indeterminate
            // state is drawn as unchecked.
            c.ReadOnly = true;
            c.TrueValue = true;
            c.FalseValue = false;
            c.IndeterminateValue = false;
            return c;
        }

        public static Label SectionTitle(string text)
        {
            var l = new Label();
            l.Text = text;
            l.Font = Title;
            l.ForeColor = TextMain;
            l.AutoSize = true;
            l.Padding = new Padding(0, 2, 0, 2);
            return l;
        }

        /// <summary>
        /// A white card panel with a single-line border.
        /// </summary>
        public static Panel Card(int width, int height)
        {
            var p = new Panel();
            p.Width = width;
            p.Height = height;
            p.BackColor = Color.White;
            p.BorderStyle = BorderStyle.FixedSingle;
            return p;
        }

        /// <summary>
        /// A rectangle with its four corners rounded by radius, for drawing or filling; a radius
        /// larger than half the shorter side is cut down to it.
        /// </summary>
        public static GraphicsPath RoundRect(Rectangle r, int radius)
        {
            int d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            var path = new GraphicsPath();
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        public static string FormatBytes(long bytes)
        {
            // Integer division truncates the KB figure: 1500 gives "1500 bytes (1 KB)", and 2048
            // gives "2048 bytes (2 KB)".
            return bytes + " bytes (" + (bytes / 1024) + " KB)";
        }
    }
}
