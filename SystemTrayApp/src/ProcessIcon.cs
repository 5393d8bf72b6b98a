/*
 * Keeps a single, lazily created instance that owns the tray icon and the browser link. Display
 * sets up the icon, the click handler and the menu, then starts the pipe listener and reports
 * startup. A left click or the first menu item reports its action and opens the browser, while the
 * exit item reports and ends the application. Dispose hides and releases the icon, disposes the
 * browser link and clears the instance, so the next GetProcessIcon creates a new one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SystemTrayApp
{
  /// <summary>
  /// The tray icon with its menu, and the link to the browser.
  /// </summary>
  internal class ProcessIcon : IDisposable
  {
    private static ProcessIcon instance;

    internal readonly NotifyIcon notifyIcon = new NotifyIcon();

    public BrowserCommunication BrowserCommunication { get; } = new BrowserCommunication();

    public static ProcessIcon GetProcessIcon()
    {
      return instance ?? (instance = new ProcessIcon());
    }

    public void Display()
    {
      // The icon is read from an embedded resource whose name must match exactly.
      notifyIcon.Icon = new Icon(typeof(ProcessIcon).Assembly.GetManifestResourceStream("SystemTrayApp.trayIcon.ico"));
      notifyIcon.Text = "SystemTrayApp";
      // Only a left click opens the browser; a right click is left to the context menu.
      notifyIcon.MouseClick += (sender, e) =>
      {
        if (e.Button == MouseButtons.Left)
        {
          StartBrowser(Reporter.Action.BrowserStartByTray);
        }
      };

      var menu = new ContextMenuStrip();
      menu.Items.Add("Otevřít prohlížeč", null, (sender, e) => StartBrowser(Reporter.Action.BrowserStartByContext));
      menu.Items.Add("Ukončit", null, (sender, e) =>
      {
        Reporter.SendToReporter(Reporter.Action.EndByUser);
        Application.Exit();
      });
      notifyIcon.ContextMenuStrip = menu;
      notifyIcon.Visible = true;

      BrowserCommunication.Start();
      Reporter.SendToReporter(Reporter.Action.Startup);
    }

    private static void StartBrowser(Reporter.Action action)
    {
      Reporter.SendToReporter(action);
      Utils.OpenBrowser(string.Empty);
    }

    public void Dispose()
    {
      notifyIcon.Visible = false;
      notifyIcon.Dispose();
      BrowserCommunication.Dispose();
      // Clearing the static lets a later GetProcessIcon build a fresh instance instead of
      // returning this disposed one.
      instance = null;
    }
  }
}
