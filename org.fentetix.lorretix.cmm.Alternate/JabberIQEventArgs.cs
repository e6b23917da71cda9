using System;
using System.Xml;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Happens when incident archive [cache] becomes available.
	/// </summary>
	public class JabberIQEventArgs : EventArgs
	{
		/// <summary>
		/// Xml IQ query message
		/// </summary>
		public readonly XmlElement IQMsgQueryXml;

		/// <summary>
		/// id
		/// ID attribute from IQ element
		/// </summary>
		public readonly string ID;

		/// <summary>
		/// iqMsgText is accepted but not stored; only the query element and the ID are kept.
		/// </summary>
		public JabberIQEventArgs(string iqMsgText, XmlElement iqMsgQueryXml, string id)
		{
			this.IQMsgQueryXml = iqMsgQueryXml;
			this.ID = id;
		}
	}
}
