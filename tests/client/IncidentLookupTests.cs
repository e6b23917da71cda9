/*
 * Drives the incident lookup control the way a user does: hosts it in a form, raises Click on its
 * first child control and runs the message loop until the incident list form opens. Choosing an
 * item in the list's combo must raise IncidentSelected once, fill the control's selected ID and
 * text with the same values, and close the list form.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using C1.Win.C1List;
using org.fentetix.client.gui.controls.incident;
using Xunit;

namespace Backend.Tests.client
{
    public class IncidentLookupTests
    {
        /// <summary>
        /// Runs the message loop for ms milliseconds, 200 by default, so that window messages
        /// queued by each step are handled before the next; sleeping alone would not handle them.
        /// </summary>
        static void Pump(int ms = 200)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>A click on a control, as the user's click raises it.</summary>
        static void Click(Control control)
        {
            // OnClick is protected, so reflection calls it to raise Click exactly as the framework
            // does for a real click.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void ClickingTheIconOpensTheListAndChoosingRaisesIncidentSelected()
        {
            using (var host = new Form())
            {
                var lookup = new IncidentLookup();
                host.Controls.Add(lookup);
                IncidentEventArgs selected = null;
                lookup.IncidentSelected += (s, e) => selected = e;
                host.Show();
                Pump();

                host.Location = new System.Drawing.Point(300, 50);
                Pump();
                // The cursor is moved over the control, 18 pixels in from its top-left corner, in
                // screen coordinates, before the click.
                Cursor.Position = lookup.PointToScreen(new System.Drawing.Point(18, 18));
                Click(lookup.Controls[0]);
                Pump();
                // Single fails unless exactly one incident list form is open, so a second click
                // opening another list would show up here.
                var list = Application.OpenForms.OfType<frmIncidentsList>().Single();
                Assert.True(list.Visible);
                var combo = list.Controls.OfType<C1Combo>().Single();
                // Nine incidents are listed; index 2 below is the third of them, "Incident three".
                Assert.Equal(9, combo.Items.Count);
                Assert.Null(selected);

                combo.SelectedIndex = 2;
                Pump();
                Assert.NotNull(selected);
                Assert.Equal("Incident three", selected.SelectedIncidentText);
                Assert.True(Guid.TryParse(selected.SelectedIncidentId, out _));
                Assert.Equal(selected.SelectedIncidentId, lookup.SelectedIncidentId);
                Assert.Equal("Incident three", lookup.SelectedIncidentText);
                // After the choice, no list form is left open.
                Assert.Empty(Application.OpenForms.OfType<frmIncidentsList>());
            }
        }
    }
}
