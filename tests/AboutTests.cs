/*
 * Opens the about dialog and the quick-start dialog for real and lets pending window messages run
 * so their layout is settled, then checks geometry: every part lies inside its parent, named parts
 * of a card do not overlap, and each dialog's close button sits clear of the other controls. The
 * Name filter is what separates the designer's parts from controls added at run time.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace zenrelin.S7Simulator.Tests
{
    public class AboutTests
    {
        [Fact]
        public void AboutDialogShowsEveryPartInsideAndApart()
        {
            using (var d = new AboutDialog())
            {
                d.Show();
                Application.DoEvents();
                foreach (Control card in d.Controls)
                {
                    Assert.True(d.ClientRectangle.Contains(card.Bounds), card.Name);
                    // The designer's parts (the number badges added at run time have no name).
                    var parts = card.Controls.Cast<Control>().Where(c => c.Name != "").ToList();
                    foreach (Control a in parts)
                    {
                        Assert.True(card.ClientRectangle.Contains(a.Bounds), a.Name + " " + a.Text);
                        // Each pair of named parts is checked from both sides, since the outer
                        // loop visits every part in turn as a.
                        Assert.DoesNotContain(parts, b => b != a && b.Bounds.IntersectsWith(a.Bounds));
                        if (a is Button) Assert.NotEqual(a.ForeColor.ToArgb(), a.BackColor.ToArgb());
                    }
                }
                Control close = d.AcceptButton as Control;
                Assert.DoesNotContain(d.Controls.Cast<Control>(), c => c != close && c.Bounds.IntersectsWith(close.Bounds));
            }
        }

        [Fact]
        public void QuickStartShowsItsStepsInsideTheirCardsAndCloseBelowThem()
        {
            using (var d = new QuickStartDialog())
            {
                d.Show();
                Application.DoEvents();
                Control close = (Control)d.CancelButton;
                Assert.True(d.ClientRectangle.Contains(close.Bounds));
                // Pairs each named label with the panel that holds it; exactly ten such step
                // labels are expected across all panels.
                var steps = d.Controls.OfType<Panel>().SelectMany(card => card.Controls.OfType<Label>().Where(l => l.Name != "").Select(l => new { card, l })).ToList();
                Assert.Equal(10, steps.Count);
                foreach (var s in steps)
                {
                    // A label shorter than its font's height would clip its text.
                    Assert.True(s.card.ClientRectangle.Contains(s.l.Bounds) && s.l.Height >= s.l.Font.Height, s.l.Name);
                    Assert.True(d.ClientRectangle.Contains(s.card.Bounds) && close.Top >= s.card.Bottom, s.l.Name);
                }
            }
        }
    }
}
