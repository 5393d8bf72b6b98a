namespace SystemTrayApp.Properties
{
  [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
  {
    private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

    public static Settings Default
    {
      get { return defaultInstance; }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("True")]
    public bool SettingUpdateRequired
    {
      get { return ((bool)(this["SettingUpdateRequired"])); }
      set { this["SettingUpdateRequired"] = value; }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("0001-01-01")]
    public global::System.DateTime LastRun
    {
      get { return ((global::System.DateTime)(this["LastRun"])); }
      set { this["LastRun"] = value; }
    }

    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("SystemTrayApp.log")]
    public string LogFile
    {
      get { return ((string)(this["LogFile"])); }
    }

    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("browser")]
    public string BrowserPath
    {
      get { return ((string)(this["BrowserPath"])); }
    }
  }
}
