// A launcher for the diagnostic dump tests: DiagnosticFactory reads the bootstrap files from the
// folder of the program it runs in, so it runs here. Arguments: the application root and its
// update configuration file; the dump is written as XML to standard output.
using System;
using System.Xml.Serialization;
using org.fentetix.lorretix.aum;
using org.fentetix.lorretix.aum.diagnostics;

class DumpHost
{
    static void Main(string[] args)
    {
        var aum = new AUM(args[0], args[1]);
        DiagnosticDump dump = DiagnosticFactory.generateDump(aum, null);
        new XmlSerializer(typeof(DiagnosticDump)).Serialize(Console.Out, dump);
    }
}
