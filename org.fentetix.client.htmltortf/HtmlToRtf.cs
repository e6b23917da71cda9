/*
 * Converts an HTML string to RTF in one static call. HTML Tidy turns the input into XHTML, and the
 * font elements are scanned to build color and font tables. A compiled XSLT stylesheet, loaded
 * once per process, then produces the RTF, with those tables passed in as extension objects, and
 * non-ASCII characters in the result are escaped. Every call shares the one stylesheet but builds
 * its own tables.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using org.fentetix.client.tidy;

namespace org.fentetix.client.htmltortf
{
    public class HtmlToRtf
    {
        private static readonly ILog myLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Stays null when loading fails, which makes every later convertToRTF call throw rather
        /// than return null.
        /// </summary>
        private static XslCompiledTransform myXslt = null;
        private static XmlUrlResolver myResolver = null;
        
        /// <summary>
        /// Runs once before first use. The stylesheet path is resolved under the application's
        /// startup folder, and the settings let it use document() and embedded script.
        /// </summary>
        static HtmlToRtf()
        {
            try
            {
                string xslPath = Path.Combine(Application.StartupPath,@"data\xhtml2rtf.xsl");
                XsltSettings settings = new XsltSettings();
                settings.EnableDocumentFunction = true;
                settings.EnableScript = true;
                myXslt = new XslCompiledTransform();                
                myXslt.Load(xslPath,settings,null);
            }
            catch (Exception ex)
            {
                myLog.Error("Failed to load XHTML to RTF xslt file.");
                myLog.Error(ex.ToString());
                myXslt = null;
            }
        }


        private HtmlToRtf()
        {}

        /// <summary>
        /// Throws only when the stylesheet never loaded; any failure in tidying, parsing or
        /// transforming is logged and returned as null. Each stage is timed by resetting startTime
        /// before it.
        /// </summary>
        public static string convertToRTF(string htmlInput)
        {
            if (myXslt == null)
            {
                throw new System.Exception("myXslt not initialized.");
            }
            try
            {
                DateTime startTime = DateTime.Now;
                String xhtmlInput = ManagedTidyWrapper.tidyString(htmlInput);
                myLog.Debug("Tidy took " + (DateTime.Now - startTime).TotalMilliseconds + " ms");


                startTime = DateTime.Now;
                string tidyErrors = ManagedTidyWrapper.ErrorString;
                // A non-null error string only adds a debug line; conversion goes on with whatever
                // tidy produced.
                if (tidyErrors != null)
                {
                    myLog.Debug("HTML Tidy returned an error with input:");
                }
                myLog.Debug("Error retrieve and print took " + (DateTime.Now - startTime).TotalMilliseconds + " ms");

                startTime = DateTime.Now;
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, LoadXml fetches no external DTD or entity that the tidied text
                // references.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(xhtmlInput);
                myLog.Debug("Xml document load took " + (DateTime.Now - startTime).TotalMilliseconds + " ms");

                startTime = DateTime.Now;
                HtmlColorTable colors = new HtmlColorTable();
                FontFaceTable faces = new FontFaceTable();
                System.Xml.XPath.XPathNavigator nav = xDoc.CreateNavigator();
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                nsmgr.AddNamespace("xhtml","http://www.w3.org/1999/xhtml");
                System.Xml.XPath.XPathExpression exp = nav.Compile("//xhtml:font");
                exp.SetContext(nsmgr);
                System.Xml.XPath.XPathNodeIterator it = nav.Select(exp);
                if (0 != it.Count)
                {
                    while (it.MoveNext())
                    {
                        // On a font element without attributes this call fails and leaves the
                        // navigator on the element itself, whose name is neither color nor face,
                        // so the body does nothing and the loop ends.
                        it.Current.MoveToFirstAttribute();
                        do
                        {

                            if (it.Current.Name == "color")
                            {
                                string colorCode = it.Current.Value;
                                // Only hex codes are offered to the table, so names such as "red"
                                // are not added here, and a short code like "#f00" is still
                                // dropped by AddColor.
                                if (colorCode.StartsWith("#"))
                                {
                                    colors.AddColor(colorCode);
                                }
                            }

                            if (it.Current.Name == "face")
                            {
                                string fontFace = it.Current.Value;
                                faces.AddFont(fontFace);
                            }
                        }
                        while (it.Current.MoveToNextAttribute());
                    }
                }
                XsltArgumentList args = new XsltArgumentList();
                // The stylesheet reaches the tables through these namespace URIs and calls their
                // public methods by name.
                args.AddExtensionObject("fentetix:color-table",colors);
                args.AddExtensionObject("fentetix:font-table",faces);
                myLog.Debug("Building font and color tables took " + (DateTime.Now - startTime).TotalMilliseconds + " ms");

                startTime = DateTime.Now;
                StringWriter sw = new StringWriter();
                XmlWriterSettings writerSettings = new XmlWriterSettings();
                writerSettings.ConformanceLevel = ConformanceLevel.Auto;
                
                // The transform reads the tidied string again rather than xDoc, which served only
                // to collect the tables. Its text output goes straight to the string, unescaped.
                myXslt.Transform(XmlReader.Create(new StringReader(xhtmlInput)),args,sw);                
                myLog.Debug("Xslt translation load took " + (DateTime.Now - startTime).TotalMilliseconds + " ms");
                // RTF under \ansi takes characters above 127 only as Unicode escapes (\uN?, N signed 16-bit).
                string result = System.Text.RegularExpressions.Regex.Replace(sw.ToString(), "[^\\x00-\\x7F]", m => "\\u" + (short)m.Value[0] + "?");
                return result;

            }
            catch (Exception ex)
            {
                myLog.Error("HTML Parse Error:  Failed to turn html input into RTF.");
                myLog.Error(ex);
                return null;
            }
        }
    }
}
