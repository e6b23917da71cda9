using System.IO;
using System.Linq;
using Backend.Tests.support;
using Xunit;

namespace Backend.Tests.cmm
{
    /// <summary>
    /// The CMM with the WECM provider plug-in over the artapi stand-in, in a client program whose
    /// folder holds the plug-in, as the CMM loads it (under Xvfb, with MONO_IOMAP for its path).
    /// </summary>
    public class ProviderTests
    {
        static string[] Run(string password)
        {
            string folder = ClientHostRun.NewFolder();
            foreach (string name in new[] { "org.fentetix.lorretix.cmm.netprov.wecm.dll", "libartapi.so" })
                File.Copy(Path.Combine(ClientHostRun.Bin, name), Path.Combine(folder, name));
            File.WriteAllText(Path.Combine(folder, "artapi.conf"), "Radio1|if0,if1|alice|radio-pw\nRadio2|if2|bob|other\n");
            var (code, output) = ClientHostRun.Run(folder, "cmm-wecm " + password, "", ("MONO_IOMAP", "all"));
            return output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        [Fact]
        public void LogsOnThroughTheWecmProviderThenIntoXmpp()
        {
            string[] lines = Run("radio-pw");
            Assert.Contains("config Radio1 org.fentetix.lorretix.cmm.netprov.wecm.dll", lines);
            Assert.Contains("config Radio2 org.fentetix.lorretix.cmm.netprov.wecm.dll", lines);
            Assert.Contains("provider Connected", lines);
            Assert.Contains("jabber Connected", lines);
            Assert.Contains("logon Connected", lines);
            Assert.Contains("logoff True", lines);
            Assert.Contains("shutdown True", lines);
        }

        [Fact]
        public void AWrongPasswordIsAnInvalidPassword()
        {
            string[] lines = Run("wrong");
            Assert.True(lines.Contains("logon InvalidPasswordException"), string.Join(" / ", lines));
        }
    }
}
