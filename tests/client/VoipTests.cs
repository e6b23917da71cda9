/*
 * Runs the VoIP pane end to end in a single test: an HTTP file server on port 18465 serves alice's
 * profile, showing the pane starts the engine, and the test then dials, transfers, answers, hangs
 * up, holds a conference, resets and saves a codec. Progress is followed through the engine's
 * VOIPOnText messages, collected in a locked list, and through the states of the line controls,
 * polled by Until while the message loop runs. Controls are found by name, clicks are raised
 * through the protected OnClick, and modal dialogs are answered by a timer that finds them among
 * the open forms. Controls of the configuration tab are reached through the pane's private fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Backend.Tests.support;
using org.fentetix.client.common;
using org.fentetix.client.gui;
using org.fentetix.client.messaging;
using org.fentetix.client.voip;
using org.fentetix.client.voip.controls;
using org.fentetix.lorretix;
using org.fentetix.voip;
using Xunit;

namespace Backend.Tests.client
{
    /// <summary>
    /// The VoIP pane as the client shows it, over the engine stand-in, for user alice, whose
    /// profile the user-search service stand-in (on the port the tests' settings name) holds.
    /// </summary>
    public class VoipTests
    {
        /// <summary>
        /// Checks the condition before the deadline, so a condition that is already true returns
        /// true at once; between checks it runs the message loop and sleeps 20 ms, and after ms (10
        /// seconds by default) it returns false.
        /// </summary>
        static bool Until(Func<bool> condition, int ms = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        static T Find<T>(Control form, string name) where T : Control
        {
            // Searches all nested controls; Single throws unless exactly one control carries the
            // name.
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>A control of the hidden configuration tab, which is not among the form's controls.</summary>
        static T Hidden<T>(frmVOIP pane, string name)
        {
            // Reads a non-public instance field of frmVOIP by name; an unknown name gives a null
            // FieldInfo and the call then throws, and a field of another type fails the cast.
            return (T)typeof(frmVOIP).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(pane);
        }

        static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>Answers the next modal dialog of type T as a user would.</summary>
        static void AnswerDialog<T>(Action<T> answer, Func<T, bool> which = null) where T : Form
        {
            // Must be set up before the click that opens the dialog, because ShowDialog blocks
            // that click in a nested message loop, in which this timer keeps ticking every 100 ms.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // The first open form of type T that passes which, or any form of type T when
                // which is null; until one is found each tick just returns.
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => which == null || which(f));
                if (dialog == null) return;
                // The timer stops before answering, so one call answers exactly one dialog;
                // setting DialogResult on a modal form closes it.
                timer.Stop();
                answer(dialog);
            };
            timer.Start();
        }

        [Fact]
        public void ThePaneConnectsDialsAnswersTransfersAndSavesTheCodec()
        {
            // The configuration file is deleted first, so the codec read at the end is the one
            // this run writes and not one left by an earlier run.
            Directory.CreateDirectory("/tmp/backend-tests");
            File.Delete(Config.FileName);
            using (var service = new HttpFileServer(18465))
            {
                service.Put("users/alice.xml", Encoding.UTF8.GetBytes("<profile><user><userName>alice</userName><firstName>Ada</firstName><lastName>Lovelace</lastName></user></profile>"));
                // The CMM user name is the one whose profile the server holds; the caller ID below
                // is built from that profile as "lastName, firstName <userName>".
                LORRETIXManager.GetInstance().CMM.Username = "alice";
                var log = new List<string>();
                VOIPManager.GetInstance().VOIPOnText += (type, message, callNo) => { lock (log) log.Add(message); };
                // The alert is switched on before the pane opens, so the assertion after
                // connecting shows that connecting clears it.
                WorkPaneManager.GetInstance().TurnOnAlert(ButtonTypes.VOIP);
                using (var pane = new frmVOIP(false, false, false, false))
                {
                    pane.Show();
                    // Connect: the engine starts with the configured server and codec, and the caller ID from the profile.
                    Assert.True(Until(() => { lock (log) return log.Any(m => m.StartsWith("Caller ID")); }));
                    Assert.True(VOIPManager.GetInstance().IsInitialized);
                    Assert.Contains("Registered alice at 127.0.0.1", log);
                    // The preferred codec is logged as the number of its IAX_AudioFormats member,
                    // so the expected text is built from the enum's integer value.
                    Assert.Contains("Preferred codec " + (int)IAX_AudioFormats.IAX_FORMAT_ULAW, log);
                    Assert.Contains("Caller ID Lovelace, Ada <alice>", log);
                    Assert.False(WorkPaneManager.GetInstance().IsAlertOn(ButtonTypes.VOIP));
                    // The pane's log shows each message followed by its text type in brackets.
                    Assert.True(Until(() => Find<ScrollingRichTextBox>(pane, "myScrollingLog").Text.Contains("Registered alice at 127.0.0.1 [TEXT_TYPE_STATUS]")));

                    var lines = pane.Controls.Find("myLinePanel", true).Single().Controls.OfType<PhoneLineControl>().ToList();
                    // The pane is expected to hold five phone lines; the indexes below count from
                    // zero while the labels count from one.
                    Assert.Equal(5, lines.Count);
                    var input = Find<TextBox>(pane, "mytxtCallInput");
                    var call = Find<GlassControl>(pane, "mybtnCall");

                    // An empty number cannot be dialled.
                    Assert.False(call.Enabled);
                    // An extension, then an outside number (dialled with 9 before it).
                    input.Text = "bob";
                    Click(call);
                    Assert.True(Until(() => lines[0].PhoneLineObject.LineState == PhoneLineState.Connected));
                    Assert.True(Until(() => lines[0].TextDisplay.Text == "Line 1: bob"));
                    input.Text = "5551234";
                    Click(call);
                    Assert.True(Until(() => lines[1].PhoneLineObject.LineState == PhoneLineState.Connected));
                    // The seven-digit number becomes "95551234", while the extension "bob" went
                    // out unchanged.
                    Assert.Equal("95551234", lines[1].PhoneLineObject.RemoteName);
                    // The newest call is the selected one, which the transfer below acts on.
                    Assert.True(lines[1].PhoneLineObject.Selected);

                    // A blind transfer of the selected call frees its line.
                    AnswerDialog<frmInputNumberDialog>(d => { d.TransferNumber = "6000"; d.DialogResult = DialogResult.OK; });
                    // The dialog answer was set up on the line before this click; the number 6000
                    // also gets the 9 in front, so the log reads "transferred to 96000".
                    Click(Find<GlassControl>(pane, "mybtnConfTransfer"));
                    Assert.True(Until(() => lines[1].PhoneLineObject.LineState == PhoneLineState.Free));
                    // "Call 1" is the call on line index 1, the outside call, since calls are
                    // numbered from zero like the lines.
                    Assert.True(Until(() => { lock (log) return log.Contains("Call 1 transferred to 96000"); }));

                    // A call rings in; it is picked up, then hung up.
                    int ringing = Module1.RingIn("carol");
                    Assert.True(Until(() => lines[ringing].PhoneLineObject.LineState == PhoneLineState.Ringing));
                    Assert.True(Until(() => lines[ringing].TextDisplay.Text == "Line " + (ringing + 1) + ": call from carol" && lines[ringing].PickUpButton.Enabled));
                    Click(lines[ringing].PickUpButton);
                    Assert.True(Until(() => lines[ringing].PhoneLineObject.LineState == PhoneLineState.Connected && lines[ringing].PhoneLineObject.Selected));
                    // Once picked up, the pick-up button reads "Active".
                    Assert.True(Until(() => lines[ringing].PickUpButton.ControlText == "Active"));
                    Click(lines[ringing].HangUpButton);
                    Assert.True(Until(() => lines[ringing].PhoneLineObject.LineState == PhoneLineState.Free));
                    Assert.True(Until(() => lines[ringing].TextDisplay.Text == "Line " + (ringing + 1) + ": free"));

                    // Conference: with bob's call held and a call to dave selected, adding bob joins both in the conference room.
                    input.Text = "dave";
                    // The new call to dave becomes the selected call, while bob's call on line
                    // index 0 is no longer selected.
                    Click(call);
                    Assert.True(Until(() => lines.Any(l => l.PhoneLineObject.RemoteName == "dave"
                        && l.PhoneLineObject.LineState == PhoneLineState.Connected && l.PhoneLineObject.Selected)));
                    // In conference mode the pick-up button of the other call reads "Add", and
                    // clicking it on line index 0 brings bob's call in.
                    Click(Find<GlassControl>(pane, "mybtnConference"));
                    Assert.True(Until(() => lines[0].PickUpButton.ControlText == "Add"));
                    Click(lines[0].PickUpButton);
                    Assert.True(Until(() => lines.Any(l => l.PhoneLineObject.RemoteName == "thecofalice" && l.PhoneLineObject.IsMyConferenceLine
                        && l.PhoneLineObject.LineState == PhoneLineState.Connected)));
                    // Both calls are transferred to the conference room "thecofalice", which then
                    // takes a line of its own, hence exactly two transfer messages.
                    Assert.True(Until(() => { lock (log) return log.Count(m => m.EndsWith("transferred to thecofalice")) == 2; }));
                    Assert.DoesNotContain(lines, l => l.PhoneLineObject.RemoteName == "bob" || l.PhoneLineObject.RemoteName == "dave");

                    // A reset connects again, and each engine event still arrives once.
                    lock (log) log.Clear();
                    // The log was just cleared, so only messages raised after the reset are
                    // counted.
                    Click(Find<GlassControl>(pane, "mybtnReset"));
                    Assert.True(Until(() => { lock (log) return log.Any(m => m.StartsWith("Caller ID")); }));
                    // The pause gives a handler subscribed twice time to log a second "Registered"
                    // message, which Single would then catch.
                    Thread.Sleep(300);
                    lock (log) Assert.Single(log, m => m.StartsWith("Registered"));

                    // The codec chosen on the configuration tab (shown for it) is written to the configuration.
                    Hidden<C1.Win.C1Command.C1DockingTabPage>(pane, "myDTPConfig").TabVisible = true;
                    var codecs = Hidden<C1.Win.C1List.C1Combo>(pane, "mycboCodecs");
                    // Once filled, the combo holds one item per IAX_AudioFormats member.
                    Assert.True(Until(() => codecs.Items.Count == Enum.GetValues(typeof(IAX_AudioFormats)).Length));
                    codecs.SelectedValue = "GSM";
                    // A message box is expected after accepting; it is found by a type name
                    // containing "MessageBox" and answered with OK.
                    AnswerDialog<Form>(d => d.DialogResult = DialogResult.OK, f => f.GetType().Name.Contains("MessageBox"));
                    Click(Hidden<GraphicalButton>(pane, "mybtnAccept"));
                    // Accepting writes the codec both to ClientConfig and to the configuration
                    // file under voip / preferredCodec.
                    Assert.Equal("GSM", ClientConfig.GetInstance().PreferredCodec);
                    Assert.Equal("GSM", Config.ReadConfigInfo("voip", "preferredCodec"));
                }
            }
        }
    }
}
