/*
 * Starts a single-instance tray application. A named mutex blocks a second copy. Initialization
 * then clears the old log, hooks fatal error logging, upgrades settings and fixes the Start menu
 * shortcut. The tray icon is shown, and the activator class is registered as a COM local server so
 * that toast clicks can reach this process. The message loop then runs, and after it ends this
 * session's start time is saved for the next run's reports.
 */
using System;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using SharpRaven.Data;
using Windows.UI.Notifications;

namespace SystemTrayApp
{
  internal static class Program
  {

    /// <summary>
    ///  The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      // The mutex is created already owned, so if this process created it, the WaitOne below also
      // succeeds.
      using (var mutex = new System.Threading.Mutex(true, "AFD9DFEE-E0FE-4970-AE6C-F1412A3F8BFE"))
      {
        // A zero timeout makes this return at once: false means another process holds the mutex.
        if (!mutex.WaitOne(TimeSpan.Zero, true))
        {
          // Wait blocks until the log task finishes, because returning from Main would end the
          // process first.
          Utils.LogError("Cannot lock mutex", ErrorLevel.Warning).Wait();
          return;
        }

        Initialization();

        using (var processIcon = ProcessIcon.GetProcessIcon())
        {
          processIcon.Display();

          try
          {
            string exe = Utils.GetExePath();
            // Writes a per-user LocalServer32 entry pointing at this exe with -ToastActivated, so
            // Windows can launch the app for a toast click while it is not running.
            NotificationActivator.RegisterComServer<NotificationActivator>(exe);
            // Registers the class object for this running process; MultipleUse lets every
            // activation share one registration.
            NotificationActivator.RegisterActivator<NotificationActivator>();
          }
          catch (Exception ex)
          {
            Utils.LogError(ex);
          }
          // Runs with no main form, so the loop continues until something calls Application.Exit.
          Application.Run();
        }

        // Reporter.GetLastRun reads this value on the next start and sends it as lses.
        Properties.Settings.Default.LastRun = Reporter.Start;
        Properties.Settings.Default.Save();
      }
    }

    private static void Initialization()
    {
      // Delete old log file
      try
      {
        // Deleted before the first log write below, so each run starts a fresh log.
        if (File.Exists(Properties.Settings.Default.LogFile))
        {
          File.Delete(Properties.Settings.Default.LogFile);
        }
      }
      catch (Exception ex)
      {
        // Goes to the console because the log file itself is what could not be removed.
        Console.Error.WriteLine("Cannot delete old log file: " + ex.ToString());
      }

      Utils.LogToLogFile("start\n");

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      // Register global unhandled exception logging
      AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
      SettingsUpdate();
      EnsureStartMenuShortcutProperties();
    }

    private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
    {
      System.Threading.Tasks.Task lerr;
      if (args.ExceptionObject is Exception e)
        lerr = Utils.LogError(e, ErrorLevel.Fatal);
      else
        lerr = Utils.LogError("Unhandled exception", ErrorLevel.Fatal);

      // Waits at most 5 seconds for the log to be sent, then exits with code 1.
      lerr.Wait(TimeSpan.FromSeconds(5));

      Environment.Exit(1);
    }

    /// <summary>
    /// Update config settings from old version
    /// and remove settings folders of other versions
    /// </summary>
    private static void SettingsUpdate()
    {
      try
      {
        // After Upgrade copies the previous version's values, the flag is cleared and saved, so
        // this runs once per new settings file.
        if (Properties.Settings.Default.SettingUpdateRequired)
        {
          Properties.Settings.Default.Upgrade();
          Properties.Settings.Default.SettingUpdateRequired = false;
          Properties.Settings.Default.Save();

          DeleteOldSettings();
        }
      }
      catch (Exception ex)
      {
        Utils.LogError(ex);
      }
    }

    private static void DeleteOldSettings()
    {
      // Old folders are only deleted when the config sits under LocalApplicationData, so an
      // unexpected path never triggers recursive deletes.
      if (!IsSettingInAppData())
      {
        Utils.LogError("Unexpected location of settings: " + ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
        return;
      }

      var currentFolder = Directory.GetParent(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath).ToString();


      // Every sibling of the current version folder is deleted with all its contents.
      string[] dirs = Directory.GetDirectories(Directory.GetParent(currentFolder).ToString());
      foreach (string dir in dirs)
      {
        // Trailing backslashes are trimmed and case is ignored, so the same folder written
        // differently is still kept.
        if (string.Compare(currentFolder.TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) != 0)
        {
          Directory.Delete(dir, true);
        }
      }
    }



    /// <summary>
    /// Detect if setting are saved in appdata folder
    /// </summary>
    private static bool IsSettingInAppData()
    {
      //  local
      string appLocalPath = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).TrimEnd('\\');
      //  snapshot file - if changed correctly through settings
      string settingFilePath = Directory.GetParent(Directory.GetParent(Directory.GetParent(Directory.GetParent(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath).ToString()).ToString()).ToString()).ToString().TrimEnd('\\');

      // Four parents up from user.config is config file, version folder, hash folder, company
      // folder, then the expected LocalApplicationData root.
      return string.Compare(appLocalPath, settingFilePath, StringComparison.InvariantCultureIgnoreCase) == 0;
    }

    /// <summary>
    /// Ensure that all properties of TrayApp are set on correct shortcut
    /// </summary>
    private static bool EnsureStartMenuShortcutProperties()
    {
      try
      {
        using (var link = new ShellLink(Utils.GetPathToStartMenuShortcut(), ShellLink.STGM.READWRITE))
        {
          // Toast activation needs both values on the shortcut, so the link is saved only when
          // either one differs.
          if (link.AppUserModelID != "Norravex.cz" || !link.AppUserModelCLSID.Equals(typeof(NotificationActivator).GUID.ToString(), StringComparison.OrdinalIgnoreCase))
          {
            link.AppUserModelID = "Norravex.cz";
            link.AppUserModelCLSID = typeof(NotificationActivator).GUID.ToString();
            link.Save();
          }
        }
        return true;
      }
      catch (FileNotFoundException ex)
      {
        Utils.LogError(ex);
      }
      catch (Exception ex)
      {
        Utils.LogError(ex);
      }

      return false;
    }


  }
}
