using System;
using System.Collections.Generic;
using System.Threading;
using org.fentetix.lorretix.cmm;

namespace Backend.Tests.support
{
    /// <summary>
    /// A CMM session as the client program sets one up against the prosody of stubs/prosody
    /// (started by .ci/run, or stubs/prosody/start.sh): accounts alice, bob and admin, each with
    /// the password tok-NAME as security token.
    /// </summary>
    public sealed class CmmSession : IDisposable
    {
        public readonly CMMController Cmm = new CMMController();
        public readonly List<string> Events = new List<string>();

        public CmmSession(string user, string resource = "test")
        {
            Cmm.Username = user;
            Cmm.SecurityToken = "tok-" + user.ToLower();
            Cmm.ResourceName = resource;
            Cmm.JabberServerIp = "127.0.0.1";
            Cmm.JabberServerName = "localhost";
            Cmm.JabberPort = 5222;
            Cmm.ServerIp = "127.0.0.1";
            Cmm.SlowConnectionThreshold = 1000;
            Cmm.ConnectionProviderConnectionType = ConnProviderConnectionType.Manual;
            Cmm.IsUserAuthenticated = true;
            Cmm.OnJabberConnectionStatusChanged += (s, e) => Add("jabber " + e.Status);
            Cmm.OnRoster += s => Add("roster");
        }

        public void Add(string e) { lock (Events) { Events.Add(e); Monitor.PulseAll(Events); } }

        public bool WaitFor(string e, int ms = 15000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            lock (Events)
                while (!Events.Contains(e))
                {
                    var left = until - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(Events, left)) return Events.Contains(e);
                }
            return true;
        }

        /// <summary>Network check (which connects the provider in Manual mode), then XMPP login.</summary>
        public CmmSession LogIn()
        {
            Cmm.GetNetConnectionSpeed();
            Cmm.LoginJabber();
            if (!WaitFor("jabber Connected") || !WaitFor("roster"))
                throw new Exception(Cmm.Username + " did not log in: " + string.Join(", ", Events));
            return this;
        }

        public void Dispose()
        {
            try { Cmm.LogoffJabber(); } catch (Exception) { }
        }
    }
}
