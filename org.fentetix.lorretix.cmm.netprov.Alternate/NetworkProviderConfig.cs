/*
 * Holds one network provider configuration: a display name, the provider assembly file name, two
 * server hint strings and a provider object that no constructor sets. Values arrive either field
 * by field or by parsing a single pipe-separated setting string.
 */
using System;

namespace org.fentetix.lorretix.cmm.netprov
{
    public class NetworkProviderConfig
    {
  		private static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private INetworkConnectionProvider myNetworkProviderInterface;
        private string myProviderDLL;
        private string myConfigName;
        private string myFenteTixServerHint;
        private string myUpdateServerHint;

        /// <summary>
        /// Leaves every field null so callers can fill them through the properties.
        /// </summary>
        public NetworkProviderConfig()
        {
        }

        public NetworkProviderConfig(string assembly, string name,
            string fentetixServerHint, string updateServerHint)
        {
            myProviderDLL = assembly;
            myConfigName = name;
            myFenteTixServerHint = fentetixServerHint;
            myUpdateServerHint = updateServerHint;
        }
        
        /// <summary>
        /// Parses "Name|Dll": "Office|net.dll" gives name Office and DLL net.dll, and any later
        /// segments are ignored. Both server hints stay null, and a null setting throws.
        /// </summary>
        public NetworkProviderConfig(string configSetting)
        {
            // Without a pipe, the whole string becomes the name and the WECM assembly is assumed,
            // with an error logged.
            if (configSetting.IndexOf("|") == -1) {
                myLog.Error("Unsupported config entry requires WECM");
                myConfigName = configSetting;
                myProviderDLL = "org.fentetix.lorretix.cmm.netprov.wecm.dll";
            } else {
                myConfigName = configSetting.Split('|')[0];
                myProviderDLL = configSetting.Split('|')[1];
            }
        }

        public INetworkConnectionProvider NetworkProviderInterface
        {
            get { return myNetworkProviderInterface; }
            set { myNetworkProviderInterface = value; }
        }

        public string ProviderDLL
        {
            get { return myProviderDLL; }
            set { myProviderDLL = value; }
        }

        public string ConfigName
        {
            get { return myConfigName; }
            set { myConfigName = value; }
        }

        public string FenteTixServerHint
        {
            get { return myFenteTixServerHint; }
            set { myFenteTixServerHint = value; }
        }

        public string UpdateServerHint
        {
            get { return myUpdateServerHint; }
            set { myUpdateServerHint = value; }
        }        
    }
}
