// A client program for the tests of code that reads the folder of the program it runs in
// (Application.StartupPath, the entry assembly): the diagnostic dump and HTML to RTF.
//   ClientHost dump ROOT CONFIG   the diagnostic dump of the application in ROOT, as XML
//   ClientHost rtf                the RTF of the HTML read from standard input
using System;
using System.Xml.Serialization;
using org.fentetix.client.htmltortf;
using org.fentetix.lorretix.aum;
using org.fentetix.lorretix.aum.diagnostics;

class ClientHost
{
    static int Main(string[] args)
    {
        if (args[0] == "dump")
        {
            DiagnosticDump dump = DiagnosticFactory.generateDump(new AUM(args[1], args[2]), null);
            new XmlSerializer(typeof(DiagnosticDump)).Serialize(Console.Out, dump);
            return 0;
        }
        try
        {
            string rtf = HtmlToRtf.convertToRTF(Console.In.ReadToEnd());
            Console.Write(rtf == null ? "(null)" : rtf);
            return 0;
        }
        catch (Exception e)
        {
            Console.Write(e.Message);
            return 1;
        }
    }
}
