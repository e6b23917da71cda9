/*
 * Logs a CMM session in, checks that the Jabber and connection-provider links both report
 * Connected and that the roster is ready, then logs off Jabber and expects Disconnected.
 */
using Backend.Tests.support;
using org.fentetix.lorretix.cmm;
using Xunit;

namespace Backend.Tests.cmm
{
    public class LoginTests
    {
        [Fact]
        public void LogsInGetsTheRosterAndLogsOff()
        {
            // The using block disposes the session even when an assertion throws.
            using (var session = new CmmSession("alice"))
            {
                session.LogIn();
                Assert.Equal(ConnectionStatus.Connected, session.Cmm.IsJabberConnected);
                Assert.Equal(ConnectionStatus.Connected, session.Cmm.IsConnectionProviderConnected);
                Assert.True(session.Cmm.IsRosterInitialized);
                session.Cmm.LogoffJabber();
                Assert.Equal(ConnectionStatus.Disconnected, session.Cmm.IsJabberConnected);
            }
        }
    }
}
