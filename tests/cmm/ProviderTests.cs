/*
 * Runs the CMM with the WECM provider plug-in in a separate client program and checks the lines
 * that program prints. Each run builds a fresh folder holding the plug-in, its native library and
 * a radio configuration, then starts the program with a user, a password and options. The tests
 * assert which radios were configured, that the provider connects before the Jabber login, and
 * what state follows logon, logoff and shutdown, including when the logon is rejected.
 */
using System.IO;
using System.Linq;
using Backend.Tests.support;
using Xunit;

namespace Backend.Tests.cmm
{
    /// <summary>
    /// The CMM with the WECM provider plug-in over the artapi stand-in, in a client program whose
    /// folder holds the plug-in and its native library, as the CMM loads it (under Xvfb).
    /// </summary>
    public class ProviderTests
    {
        static string[] Run(string user, string password, string more = "")
        {
            string folder = ClientHostRun.NewFolder();
            foreach (string name in new[] { "org.fentetix.lorretix.cmm.netprov.wecm.dll", "libartapi.so" })
                File.Copy(Path.Combine(ClientHostRun.Bin, name), Path.Combine(folder, name));
            // The configuration names Radio1 to Radio3; the first line pairs the user and password
            // that the passing tests log on with, and no line carries the user of the unknown-user
            // case.
            File.WriteAllText(Path.Combine(folder, "artapi.conf"),
                "Radio1|if0,if1|alice|radio-pw\nRadio2|if2|bob|other\nRadio3|if3|admin|tok-admin\n");
            var (code, output) = ClientHostRun.Run(folder, "cmm-wecm " + user + " " + password + " " + more);
            // Lines are trimmed and blank ones dropped, so the assertions can match whole lines
            // such as "logon Connected" exactly.
            return output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        [Fact]
        public void LogsOnThroughTheWecmProviderThenIntoXmppAndLogsOff()
        {
            string[] lines = Run("alice", "radio-pw");
            string all = string.Join(" / ", lines);
            foreach (string name in new[] { "Radio1", "Radio2", "Radio3" })
                Assert.Contains("config " + name + " org.fentetix.lorretix.cmm.netprov.wecm.dll", lines);
            // If "jabber Connected" is missing, IndexOf gives -1 and the comparison fails, so this
            // assertion also proves the XMPP login happened after the provider connected; the
            // joined lines serve as the failure message.
            int connected = System.Array.IndexOf(lines, "provider Connected");
            Assert.True(connected >= 0 && connected < System.Array.IndexOf(lines, "jabber Connected"), all);
            Assert.Contains("logon Connected", lines);
            Assert.Contains("state after logon Connected", lines);
            Assert.Contains("logoff True", lines);
            Assert.Contains("state after logoff Disconnected", lines);
            Assert.Contains("shutdown True", lines);
            Assert.Contains("state after shutdown Disconnected", lines);
        }

        [Fact]
        public void AShutdownWithoutLogoffLeavesTheProviderDisconnected()
        {
            // The option makes the program go from logon straight to shutdown, with no logoff in
            // between.
            string[] lines = Run("alice", "radio-pw", "--no-logoff");
            Assert.True(lines.Contains("state after logon Connected"), string.Join(" / ", lines));
            Assert.Contains("state after shutdown Disconnected", lines);
        }

        [Fact]
        public void ARejectedLogonLeavesTheProviderDisconnectedWithNoXmppLogin()
        {
            string[] wrongPassword = Run("alice", "wrong");
            Assert.True(wrongPassword.Contains("logon InvalidPasswordException"), string.Join(" / ", wrongPassword));
            Assert.Contains("state after logon Disconnected", wrongPassword);
            Assert.DoesNotContain("jabber Connected", wrongPassword);
            // The provider refuses the logoff of a session it never logged on.
            Assert.Contains("logoff False", wrongPassword);

            string[] unknownUser = Run("mallory", "radio-pw");
            Assert.True(unknownUser.Contains("logon InvalidUsernameException"), string.Join(" / ", unknownUser));
            Assert.Contains("state after logon Disconnected", unknownUser);
            Assert.DoesNotContain("jabber Connected", unknownUser);
        }
    }
}
