using System;
using System.Xml;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for JabberIQEventArgs.
	/// </summary>
	public class JabberIQEventArgs : EventArgs
	{
		public readonly XmlElement IQMsgQueryXml;
		public readonly string ID;

		/// <summary>
		/// iqMsgText is accepted but not stored.
		/// </summary>
		public JabberIQEventArgs(string iqMsgText, XmlElement iqMsgQueryXml, string id)
		{
			IQMsgQueryXml = iqMsgQueryXml;
			ID = id;
		}
	}
}
