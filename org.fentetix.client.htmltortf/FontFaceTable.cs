/*
 * Numbers distinct font faces from zero in order of first addition, matched case-insensitively,
 * and looks them up in both directions; Courier New always holds number 0.
 */
using System;
using System.Collections;


namespace org.fentetix.client.htmltortf
{
	public class FontFaceTable
	{
		private Hashtable faceTable = new Hashtable();
		private ArrayList indexedList = new ArrayList();
		
		
		public FontFaceTable()
		{
			AddFont("Courier New");
		}

		/// <summary>
		/// Names are stored upper-cased, so "Arial" then "arial" gives one entry, and GetFont
		/// returns "ARIAL".
		/// </summary>
		public void AddFont(string fontFace)
		{
			string fontTableKey = fontFace.ToUpper();
			if (!faceTable.Contains(fontTableKey))
			{
				faceTable.Add(fontTableKey,indexedList.Count);
				indexedList.Add(fontTableKey);
			}
		}

		public int GetFontIndex(string fontFace)
		{
			string fontTableKey = fontFace.ToUpper();
			if(faceTable.Contains(fontTableKey))
			{
				return (int)faceTable[fontTableKey];
			}
			return -1;
		}

		public string GetFont(int index)
		{
			if ((index >= 0) && (index < indexedList.Count))
			{
				return indexedList[index] as String;
			}
			else
			{
				return String.Empty;
			}
		}

	}
}
