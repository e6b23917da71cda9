/*
 * Exercises the list-box controls with entries of fixed height. Entries stack top to bottom in the
 * order they are added, and a click on an entry selects it and raises SelectionChanged. The
 * custom-scroll variant shifts every entry up by its scroll value, within a range set by the total
 * height. A last test renders a bevelled panel to a bitmap and compares its edge pixels with the
 * fill.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using org.fentetix.lorretix.aum.controls;
using Xunit;

namespace Backend.Tests.controls
{
    /// <summary>A caller's own list entry, clicked as the user would click it.</summary>
    class Entry : SelectableControl
    {
        public Entry(int height) { Height = height; }
        /// <summary>
        /// Calls OnClick directly, so a test can click an entry without mouse input.
        /// </summary>
        public void ClickIt() { OnClick(EventArgs.Empty); }
    }

    public class ControlsListBoxTests
    {
        [Fact]
        public void ClickSelectsOneAndRaisesSelectionChanged()
        {
            using (var form = new Form())
            {
                var box = new ControlsListBox();
                form.Controls.Add(box);
                form.Show();
                var a = new Entry(30); var b = new Entry(40); var c = new Entry(20);
                box.Add(a); box.Add(b); box.Add(c);
                // Tops are running sums of the heights: a at 0, b at 30, c at 30 + 40 = 70.
                Assert.Equal(70, c.Top);
                SelectableControl seen = null; int raised = 0;
                box.SelectionChanged += s => { seen = s; raised++; };

                b.ClickIt();
                Assert.Same(b, seen);
                Assert.Equal(1, box.SelectedIndex);
                a.ClickIt();
                Assert.True(a.Selected);
                Assert.False(b.Selected);
                // Clicking the entry that is already selected raises nothing more, so the count
                // stays at two, from b and then a.
                a.ClickIt();
                Assert.Equal(2, raised);

                // Removing b closes the gap and lifts c to 30, and it raises SelectionChanged with
                // null even though a stays selected; a later click on the removed entry changes
                // nothing.
                box.Remove(b);
                Assert.Equal(30, c.Top);
                Assert.Same(a, box.SelectedControl);
                Assert.Null(seen);
                b.ClickIt();
                Assert.Same(a, box.SelectedControl);
                box.Clear();
                Assert.Equal(0, box.Count);
                Assert.Equal(-1, box.SelectedIndex);
            }
        }

        [Fact]
        public void CustomScrollMovesTheList()
        {
            using (var form = new Form())
            {
                var box = new ControlsListBoxCustomScroll();
                form.Controls.Add(box);
                form.Show();
                int states = 0;
                box.ScrollStateChanged += () => states++;
                var a = new Entry(200); var b = new Entry(200); var c = new Entry(200);
                box.Add(a); box.Add(b); box.Add(c);
                // ScrollStateChanged fires once per Add, and the maximum is the summed height, 3 ×
                // 200 = 600.
                Assert.Equal(3, states);
                Assert.Equal(600, box.ScrollMaximum);

                // Entries move up by the scroll value: a goes to 0 − 150 = −150 and b to 200 − 150
                // = 50. Values outside 0 to ScrollMaximum are clamped, so 10000 becomes 600 and −5
                // becomes 0.
                box.ScrollValue = 150;
                Assert.Equal(150, box.ScrollValue);
                Assert.Equal(-150, a.Top);
                Assert.Equal(50, b.Top);
                box.ScrollValue = 10000;
                Assert.Equal(600, box.ScrollValue);
                box.ScrollValue = -5;
                Assert.Equal(0, a.Top);

                SelectableControl seen = null;
                box.SelectionChanged += s => seen = s;
                c.ClickIt();
                Assert.Same(c, seen);
                // With c selected at index 2, removing a shifts c to index 1, and b moves to the
                // top because the scroll value is 0.
                box.Remove(a);
                Assert.Equal(1, box.SelectedIndex);
                Assert.Equal(0, b.Top);
                box.Clear();
                Assert.Equal(0, box.ScrollMaximum);
            }
        }

        [Fact]
        public void BevelledBorderPanelDrawsARaisedBorder()
        {
            using (var form = new Form())
            {
                var panel = new BevelledBorderPanel();
                panel.BackColor = Color.Gray;
                form.Controls.Add(panel);
                form.Show();
                using (var bmp = new Bitmap(panel.Width, panel.Height))
                {
                    panel.DrawToBitmap(bmp, new Rectangle(0, 0, panel.Width, panel.Height));
                    Color inside = bmp.GetPixel(panel.Width / 2, panel.Height / 2);
                    Color topLeft = bmp.GetPixel(0, panel.Height / 2);
                    Color bottomRight = bmp.GetPixel(panel.Width - 1, panel.Height / 2);
                    // The left and right edges are drawn in two different colours, and neither is
                    // the grey fill.
                    Assert.Equal(Color.Gray.ToArgb(), inside.ToArgb());
                    Assert.NotEqual(inside.ToArgb(), topLeft.ToArgb());
                    Assert.NotEqual(inside.ToArgb(), bottomRight.ToArgb());
                    Assert.NotEqual(topLeft.ToArgb(), bottomRight.ToArgb());
                }
            }
        }
    }
}
