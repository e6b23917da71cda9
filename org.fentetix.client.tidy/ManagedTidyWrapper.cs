using System;
using System.IO;
using System.Text;
using System.Xml;
using HtmlAgilityPack;

namespace org.fentetix.client.tidy
{
	/// <summary>
	/// Tidies HTML into well-formed XHTML: an html element in the XHTML namespace holding a body,
	/// with element names in lower case and no DOCTYPE. The parsing is HtmlAgilityPack's.
	/// </summary>
	public class ManagedTidyWrapper
	{
		public const string XHTML_NAMESPACE = "http://www.w3.org/1999/xhtml";

		[ThreadStatic]
		private static string myErrorString;

		private ManagedTidyWrapper() {}

		/// <summary>What the parser found wrong in the last input tidied on this thread; null when nothing.</summary>
		public static string ErrorString
		{
			get { return myErrorString; }
		}

		public static string tidyString(string html)
		{
			HtmlDocument source = new HtmlDocument();
			source.LoadHtml(html == null ? string.Empty : html);
			StringBuilder errors = new StringBuilder();
			foreach (HtmlParseError error in source.ParseErrors)
				errors.AppendLine("line " + error.Line + ": " + error.Reason);
			myErrorString = errors.Length == 0 ? null : errors.ToString();

			XmlDocument xhtml = new XmlDocument();
			XmlElement root = xhtml.CreateElement("html", XHTML_NAMESPACE);
			xhtml.AppendChild(root);
			XmlElement body = xhtml.CreateElement("body", XHTML_NAMESPACE);
			root.AppendChild(body);
			HtmlNode content = source.DocumentNode.SelectSingleNode("//body");
			copyChildren(content == null ? source.DocumentNode : content, body);

			StringWriter output = new StringWriter();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			using (XmlWriter writer = XmlWriter.Create(output, settings))
				xhtml.WriteTo(writer);
			return output.ToString();
		}

		private static void copyChildren(HtmlNode from, XmlElement to)
		{
			foreach (HtmlNode node in from.ChildNodes)
			{
				if (node.NodeType == HtmlNodeType.Text)
				{
					to.AppendChild(to.OwnerDocument.CreateTextNode(HtmlEntity.DeEntitize(node.InnerText)));
				}
				else if (node.NodeType == HtmlNodeType.Element)
				{
					string name = node.Name.ToLowerInvariant();
					if (name == "html" || name == "head" || name == "body" || !isName(name))
					{
						// Only the content of the page body is kept; an element with a name XML
						// cannot hold stands for its content alone.
						if (name != "head")
							copyChildren(node, to);
						continue;
					}
					XmlElement element = to.OwnerDocument.CreateElement(name, XHTML_NAMESPACE);
					foreach (HtmlAttribute attribute in node.Attributes)
					{
						string attributeName = attribute.Name.ToLowerInvariant();
						if (isName(attributeName) && !element.HasAttribute(attributeName))
							element.SetAttribute(attributeName, HtmlEntity.DeEntitize(attribute.Value));
					}
					to.AppendChild(element);
					copyChildren(node, element);
				}
			}
		}

		private static bool isName(string name)
		{
			try
			{
				XmlConvert.VerifyNCName(name);
				return true;
			}
			catch (XmlException)
			{
				return false;
			}
		}
	}
}
