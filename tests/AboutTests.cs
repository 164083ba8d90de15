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
                        Assert.DoesNotContain(parts, b => b != a && b.Bounds.IntersectsWith(a.Bounds));
                        if (a is Button) Assert.NotEqual(a.ForeColor.ToArgb(), a.BackColor.ToArgb());
                    }
                }
                Control close = d.AcceptButton as Control;
                Assert.DoesNotContain(d.Controls.Cast<Control>(), c => c != close && c.Bounds.IntersectsWith(close.Bounds));
            }
        }
    }
}
