/*
 * Tests of the HTML to RTF conversion, run through the client program in a fresh launcher folder
 * with HTML on standard input. The RTF that comes back is loaded into a RichTextBox and checked by
 * text, font and colour, and some checks look at the raw RTF.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Backend.Tests.support;
using Xunit;

namespace Backend.Tests.htmltortf
{
    /// <summary>HtmlToRtf runs in a client program whose folder holds data/xhtml2rtf.xsl, as it ships.</summary>
    public class HtmlToRtfTests
    {
        /// <summary>
        /// Copies data/xhtml2rtf.xsl into the new folder unless withStylesheet is false. It runs
        /// the client with the argument "rtf" and returns whatever the client wrote to standard
        /// output.
        /// </summary>
        static string Convert(string html, bool withStylesheet = true)
        {
            string folder = ClientHostRun.NewFolder();
            if (withStylesheet)
            {
                Directory.CreateDirectory(Path.Combine(folder, "data"));
                File.Copy(Path.Combine(ClientHostRun.Bin, "data", "xhtml2rtf.xsl"), Path.Combine(folder, "data", "xhtml2rtf.xsl"));
            }
            return ClientHostRun.Run(folder, "rtf", html).output;
        }

        static RichTextBox Load(string rtf)
        {
            var box = new RichTextBox();
            box.Rtf = rtf;
            return box;
        }

        /// <summary>
        /// Selects the first occurrence of text and reads the font there. A phrase that repeats
        /// elsewhere in the box would be checked at its first place only.
        /// </summary>
        static Font FontAt(RichTextBox box, string text)
        {
            box.Select(box.Text.IndexOf(text), text.Length);
            return box.SelectionFont;
        }

        static Color ColorAt(RichTextBox box, string text)
        {
            box.Select(box.Text.IndexOf(text), text.Length);
            return box.SelectionColor;
        }

        [Fact]
        public void FormattedFragmentBecomesRtf()
        {
            string rtf = Convert("<p><b>bold</b> <i>italic</i> <u>under</u><br>" +
                "<font color=\"#FF0000\" face=\"Arial\">red arial</font> <font color=\"green\" face=\"Times New Roman\">green times</font></p>");
            using (var box = Load(rtf))
            {
                Assert.Contains("bold italic under\nred arial green times", box.Text);
                Assert.True(FontAt(box, "bold").Bold);
                Assert.True(FontAt(box, "italic").Italic);
                Assert.True(FontAt(box, "under").Underline);
                Assert.False(FontAt(box, "red arial").Bold);
                // "#FF0000" must give 255,0,0, and the named colour green must give 0,128,0.
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), ColorAt(box, "red arial").ToArgb());
                Assert.Equal(Color.FromArgb(0, 128, 0).ToArgb(), ColorAt(box, "green times").ToArgb());
            }
            // Font faces by the table: this machine may have neither font to show them with.
            Assert.Contains("{\\f1 ARIAL;}{\\f2 TIMES NEW ROMAN;}", rtf);
            // The runs must point at the font table's entries, f1 for Arial and f2 for Times New
            // Roman.
            Assert.Contains("\\f1 red arial}", rtf);
            Assert.Contains("\\f2 green times}", rtf);
        }

        [Fact]
        public void MalformedHtmlAndSpecialCharactersComeThrough()
        {
            // The input has an unclosed p, a b closed across an open i, a bare "<", braces and a
            // backslash. The last three must be escaped in RTF and still read back as plain text.
            string rtf = Convert("<p>fish &amp; chips < 5 {x} \\ <b>unclosed <i>nest</b> end");
            Assert.StartsWith("{\\rtf1", rtf);
            using (var box = Load(rtf))
            {
                Assert.Contains("fish & chips < 5 {x} \\ unclosed nest end", box.Text);
                Assert.True(FontAt(box, "unclosed").Bold);
            }
        }

        [Fact]
        public void NonAsciiTextListItemsAndTableCellsComeThrough()
        {
            string rtf = Convert("<p>caf\u00e9 na\u00efve \u20ac5 \u65e5\u672c</p><ul><li>apples</li><li>pears</li></ul>" +
                "<table><tr><th>A1</th><th>B1</th></tr><tr><td>A2</td><td>B2</td></tr></table>");
            // Every character in the RTF must be 7-bit, so the accented, euro and CJK characters
            // must be written as escapes. List items must come back as lines and table cells as
            // tab-separated rows.
            Assert.DoesNotContain(rtf, c => c > 127);
            using (var box = Load(rtf))
                Assert.Equal("caf\u00e9 na\u00efve \u20ac5 \u65e5\u672c\napples\npears\nA1\tB1\nA2\tB2", box.Text.TrimEnd('\n'));
        }

        [Fact]
        public void MissingStylesheetThrows()
        {
            // Without the stylesheet, the client's entire output must be exactly this message.
            Assert.Equal("myXslt not initialized.", Convert("<p>x</p>", false));
        }
    }
}
