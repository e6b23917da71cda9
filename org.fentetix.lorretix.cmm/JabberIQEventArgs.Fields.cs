using System;
using System.Xml;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for JabberIQEventArgs.
	/// </summary>
	public partial class JabberIQEventArgs : EventArgs
	{
		public readonly XmlElement IQMsgQueryXml;
		public readonly string ID;
	}
}
