using System;

namespace org.fentetix.lorretix.cmm.netprov
{
  /// <summary>
  ///  This is the information needed to load a specific network provider in a
  ///  seperate thread
  /// </summary>
  public class NetworkProviderConfig
  {
    /// <summary>
    /// Class for configuring the loading of network providers
    /// </summary>
    public NetworkProviderConfig()
    {
    }

    /// <summary>
    /// Just like above, only does it for you
    /// </summary>
    public NetworkProviderConfig(String assembly, String name, String fentetixServerHint,
                                 String updateServerHint)
    {
      // Arguments are stored as given, with no null or format checks, unlike the pipe-parsing
      // constructor.
      myProviderDLL = assembly;
      myConfigName = name;
      myFenteTixServerHint = fentetixServerHint;
      myUpdateServerHint = updateServerHint;
    }

    /// <summary>
    /// Takes the name[|dll] and configures us to load the appropriate DLL
    /// </summary>
    public NetworkProviderConfig(String configSetting)
    {
      // Entries without a pipe keep the whole setting as the name and fall back to the default
      // provider DLL; the error is logged but construction still succeeds.
      if (configSetting.IndexOf("|") == -1)
      {
        myLog.Error("Unsupported config entry requires WECM");
        this.myConfigName = configSetting;
        this.myProviderDLL = "org.fentetix.lorretix.cmm.netprov.wecm.dll";
        return;
      }
      // Only the first two pipe-separated fields are used, so "Office|prov.dll|x" loads "prov.dll"
      // and ignores "x". A trailing pipe gives an empty DLL name.
      this.myConfigName = configSetting.Split('|')[0];
      this.myProviderDLL = configSetting.Split('|')[1];
    }

    #region --> Private Variables <--

    // Our network provider
    private INetworkConnectionProvider myNetworkProviderInterface;

    // The connection provider to load
    private String myProviderDLL;

    // The name of the connection
    private String myConfigName;

    // The FenteTixServer URL
    private String myFenteTixServerHint;

    // The expected URL of the update server
    private String myUpdateServerHint;

    // Logging stuff
    private static readonly log4net.ILog myLog =
      log4net.LogManager.GetLogger(
        System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

    #endregion

    #region --> Public Properties <--

    /// <summary>
    /// Stays null until a caller assigns the loaded provider; nothing here creates it.
    /// </summary>
    public INetworkConnectionProvider NetworkProviderInterface
    {
      get { return myNetworkProviderInterface; }
      set { myNetworkProviderInterface = value; }
    }

    public String ProviderDLL
    {
      get { return myProviderDLL; }
      set { myProviderDLL = value; }
    }

    public String ConfigName
    {
      get { return myConfigName; }
      set { myConfigName = value; }
    }

    public String FenteTixServerHint
    {
      get { return myFenteTixServerHint; }
      set { myFenteTixServerHint = value; }
    }

    public String UpdateServerHint
    {
      get { return myUpdateServerHint; }
      set { myUpdateServerHint = value; }
    }

    #endregion
  }
}
