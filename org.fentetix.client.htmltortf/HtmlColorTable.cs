/*
 * Keeps an ordered, case-insensitive list of named colors, preloaded with ten entries, and grows
 * it with #RRGGBB codes that parse to a color. Positions follow insertion order and never shift,
 * so the per-channel getters address colors by zero-based position, while GetColorIndex reports
 * that position plus one. Duplicate keys are ignored, but distinct keys may share a value, as
 * FOREGROUNDCOLOR and BLACK both do.
 */
using System;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Collections;


namespace org.fentetix.client.htmltortf
{
    public class HtmlColorTable
    {
        /// <summary>
        /// Maps each key to its Color; indexedList holds the same keys in insertion order, and the
        /// two are always updated together.
        /// </summary>
        private Hashtable colorTable = new Hashtable();
        private ArrayList indexedList = new ArrayList();
        public HtmlColorTable()
        {
            AddColor("FOREGROUNDCOLOR",Color.FromArgb(0,0,0));
            AddColor("BLACK",Color.FromArgb(0,0,0));
            AddColor("BLUE",Color.FromArgb(0,0,255));
            AddColor("GREEN",Color.FromArgb(0,128,0));
            AddColor("RED",Color.FromArgb(255,0,0));
            AddColor("WHITE",Color.FromArgb(255,255,255));
            AddColor("YELLOW",Color.FromArgb(255,255,0));
            AddColor("PURPLE",Color.FromArgb(128,0,128));
            AddColor("ORANGE",Color.FromArgb(255,128,0));
            AddColor("GREY",Color.FromArgb(128,128,128));
        }

        /// <summary>
        /// Only exact six-digit hex codes are added; "#f00", "red" or "#GG0000" parse to
        /// Color.Empty and are silently dropped. Upper-casing first lets the regex, which accepts
        /// only A-F, match lowercase input such as "#ff8000".
        /// </summary>
        public void AddColor(string colorCode)
        {
            string colorTableKey = colorCode.Trim().ToUpper();
            Color c = ParseColor(colorTableKey);
            if (c != Color.Empty)
            {
                if (!colorTable.Contains(colorTableKey))
                {
                    colorTable.Add(colorTableKey,c);
                    indexedList.Add(colorTableKey);
                }
            }
            
        }

        public void AddColor(string colorCode, Color colorValue)
        {
            string colorTableKey = colorCode.Trim().ToUpper();
            if (!colorTable.Contains(colorTableKey))
            {
                colorTable.Add(colorTableKey,colorValue);
                indexedList.Add(colorTableKey);
            }
        }

        private static Color ParseColor(string colorCode)
        {
            // Each group is two hex digits, so every channel lands in 0..255; "#FF8000" yields
            // 255, 128, 0.
            Regex r = new Regex(@"^#([A-F\d][A-F\d])([A-F\d][A-F\d])([A-F\d][A-F\d])$");
            Match m = r.Match(colorCode);            
            if(!m.Success)
            {
                return Color.Empty;
            }
            try
            {
                int red = int.Parse(m.Groups[1].Value,System.Globalization.NumberStyles.AllowHexSpecifier);
                int green = int.Parse(m.Groups[2].Value,System.Globalization.NumberStyles.AllowHexSpecifier);
                int blue = int.Parse(m.Groups[3].Value,System.Globalization.NumberStyles.AllowHexSpecifier);
                return Color.FromArgb(red,green,blue);
            }
            catch(Exception )
            {
                return Color.Empty;
            }   
        }
        /// <summary>
        /// Returns -1 for a position outside the list instead of throwing; the green and blue
        /// getters below follow the same rule.
        /// </summary>
        public int GetColorRed(int index)
        {
            if ((index >= 0) && (index < indexedList.Count))
            {
                Color c = (Color)(colorTable[indexedList[index]]);
                return c.R;
            }
            return -1;
        }

        public int GetColorGreen(int index)
        {
            if ((index >= 0) && (index < indexedList.Count))
            {
                Color c = (Color)(colorTable[indexedList[index]]);
                return c.G;
            }
            return -1;
        }

        public int GetColorBlue(int index)
        {
            if ((index >= 0) && (index < indexedList.Count))
            {
                Color c = (Color)(colorTable[indexedList[index]]);
                return c.B;
            }
            return -1;
        }

        /// <summary>
        /// Example: with the ten preset colors, "black" is found at position 1 and returns 2; an
        /// unknown code returns -1.
        /// </summary>
        public int GetColorIndex(string colorCode)
        {
            string colorTableKey = colorCode.Trim().ToUpper();
           
            if (colorTable.Contains(colorTableKey))
            {
                int i = indexedList.IndexOf(colorTableKey);
                return (i + 1);
            }
            return -1;
        }

        public string GetColorCodeAtIndex(int index)
        {
            return indexedList[index] as String;
        }
    }
}
