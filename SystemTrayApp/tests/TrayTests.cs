using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SharpRaven.Data;
using SystemTrayApp.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemTrayApp.Tests
{
  /// <summary>
  /// Runs Program.Main and plays the browser on the pipe. Every run takes the same thread, since
  /// Mono's Application.Exit ends only the message loop of the first thread that ran one.
  /// </summary>
  internal sealed class TrayRun : IDisposable
  {
    /// <summary>
    /// Every run queues Main here so that all runs use the one thread that owns the message loop.
    /// </summary>
    private static readonly BlockingCollection<Action> uiThreadWork = new BlockingCollection<Action>();
    private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
    private readonly NamedPipeClientStream pipe = new NamedPipeClientStream(".", BrowserCommunication.PipeName, PipeDirection.InOut);
    public StreamReader Reader { get; }
    private readonly StreamWriter writer;

    public TrayRun(string browserPath)
    {
      // Upgrade would reload the settings and drop the browser path set here.
      Settings.Default.SettingUpdateRequired = false;
      Settings.Default["BrowserPath"] = browserPath;
      uiThreadWork.Add(() =>
      {
        try { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
        finally { ended.Set(); }
      });
      // Waits up to 20 seconds for Main to open the pipe server, then throws TimeoutException.
      pipe.Connect(20000);
      // No byte order mark, so the first line read or sent is not prefixed with one.
      Reader = new StreamReader(pipe, new UTF8Encoding(false));
      // Each line must reach the program at once rather than wait in the writer's buffer.
      writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Send(string line) => writer.WriteLine(line);

    static TrayRun()
    {
      // Background, so a loop that never ends cannot keep the test host alive. The loop blocks
      // until work is queued.
      var thread = new Thread(() => { foreach (var work in uiThreadWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
      // Windows Forms needs a single-threaded apartment for the message loop.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
    }

    public bool Ended() => ended.Wait(10000);

    public void Dispose()
    {
      // Only a Main that is still running needs its message loop ended. Waiting lets it return
      // before the next run starts.
      if (!ended.IsSet)
      {
        Application.Exit();
        ended.Wait(10000);
      }
      pipe.Dispose();
    }

    public static string Log()
    {
      // The program may still hold the log open for appending, so reading must share write and
      // delete access.
      using (var stream = new FileStream(Settings.Default.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        return new StreamReader(stream).ReadToEnd();
    }

    public static void WaitFor(Func<bool> condition)
    {
      var watch = Stopwatch.StartNew();
      // Polls every 50 ms for up to 10 seconds. The assert checks once more, so success right at
      // the deadline still passes.
      while (!condition() && watch.ElapsedMilliseconds < 10000)
        Thread.Sleep(50);
      Assert.True(condition());
    }

    /// <summary>A browser that writes the arguments it was started with beside itself.</summary>
    public static string ScriptBrowser()
    {
      // A random 8-character name keeps one test's ".args" file from being found by another.
      string path = Path.Combine(Path.GetTempPath(), "browser-" + Guid.NewGuid().ToString("N").Substring(0, 8));
      File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
      // Waits for chmod so the script is executable before anything starts it.
      Process.Start("chmod", "+x " + path).WaitForExit();
      return path;
    }

  }

  public class TrayTests
  {
    static Form Toast(string subject)
    {
      Form toast = null;
      // The toast is the open form that has a control whose Text equals the subject.
      TrayRun.WaitFor(() => (toast = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.Cast<Control>().Any(c => c.Text == subject))) != null);
      return toast;
    }

    static void Click(Control control)
    {
      // Raises Click on the control's own UI thread, as a user's click would.
      control.Invoke(new Action(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty })));
    }

    /// <summary>
    /// Values are pasted in without escaping, so they must not contain quotes or backslashes.
    /// </summary>
    static string NewEmail(string id, string from, string subject) =>
      "{\"action\":\"newEmail\",\"emailId\":\"" + id + "\",\"from\":\"" + from + "\",\"subject\":\"" + subject + "\"}";

    [Fact]
    public void NewEmailShowsAToastAndAnUnreadableLineIsSkipped()
    {
      using (var tray = new TrayRun(TrayRun.ScriptBrowser()))
      {
        tray.Send("not json");
        tray.Send("{\"action\":\"dance\"}");
        tray.Send(NewEmail("1", "Jana Nová", "Oběd"));

        var texts = Toast("Oběd").Controls.Cast<Control>().Select(c => c.Text).ToArray();
        Assert.Contains("Nový email", texts);
        Assert.Contains("Jana Nová", texts);
        TrayRun.WaitFor(() => TrayRun.Log().Contains("Reporter: {\"action\":\"agn_notifyEmail\""));
        var log = TrayRun.Log();
        Assert.Contains("Warning: Cannot read browser message not json", log);
        Assert.Contains("Warning: Cannot read browser message {\"action\":\"dance\"}", log);
      }
    }

    [Fact]
    public void ToastClickTellsTheRunningBrowserOnce()
    {
      // a running "sleep" stands for the running browser
      using (var browser = Process.Start("sleep", "30"))
      using (var tray = new TrayRun("/bin/sleep"))
      {
        tray.Send(NewEmail("42", "Petr", "Schůzka"));
        Click(Toast("Schůzka"));

        Assert.Equal("{\"action\":\"showEmail\", \"emailId\": 42}", tray.Reader.ReadLine());
        // the same click arriving through COM within 3 seconds does nothing
        new NotificationActivator().Activate("Norravex.cz", "42", null, 0);
        // Ending the run before counting makes sure every log line from the click is already
        // written.
        tray.Send("{\"action\":\"end\"}");
        Assert.True(tray.Ended());
        // Only one agn_showEmail line shows the second activation was ignored.
        Assert.Single(TrayRun.Log().Split('\n'), l => l.Contains("agn_showEmail"));
        browser.Kill();
      }
    }

    [Fact]
    public void ClicksOnTwoThreadsAtOnceAreSafe()
    {
      // the Activated event and COM deliver clicks on their own threads; no browser runs
      Settings.Default["BrowserPath"] = "/bin/true";
      Exception error = null;
      bool clicking = true;
      var repeats = new Thread(() =>
      {
        try { while (clicking) NotificationActivator.OnActivate(null, null, "60"); }
        catch (Exception e) { error = e; }
      });
      repeats.Start();
      // Stops early once the other thread has failed, so its exception is the one reported.
      for (int i = 61; i < 66 && error == null; i++)
        new NotificationActivator().Activate("Norravex.cz", i.ToString(), null, 0);
      clicking = false;

      // A false result here means the repeating thread hung, for example in a deadlock.
      Assert.True(repeats.Join(10000));
      Assert.Null(error);
    }

    [Fact]
    public void ToastClickWithoutABrowserStartsItOnTheEmail()
    {
      string browser = TrayRun.ScriptBrowser();
      using (var tray = new TrayRun(browser))
      {
        tray.Send(NewEmail("43", "Eva", "Faktura"));
        Click(Toast("Faktura"));

        TrayRun.WaitFor(() => File.Exists(browser + ".args"));
        Assert.Equal("--email-id=43", File.ReadAllText(browser + ".args").Trim());
        Assert.Contains("agn_startBrowserNotification", TrayRun.Log());
      }
    }

    [Fact]
    public void EndLineEndsTheProgramAndSavesTheRun()
    {
      using (var tray = new TrayRun(TrayRun.ScriptBrowser()))
      {
        tray.Send("{\"action\":\"end\"}");

        Assert.True(tray.Ended());
        Assert.Contains("Reporter: {\"action\":\"agn_endByBrowser\"", TrayRun.Log());
        Assert.Equal(Reporter.Start, Settings.Default.LastRun);
      }
    }

    [Fact]
    public void MenuOpensTheBrowserAndExits()
    {
      string browser = TrayRun.ScriptBrowser();
      using (var tray = new TrayRun(browser))
      {
        var menu = ProcessIcon.GetProcessIcon().notifyIcon.ContextMenuStrip;
        menu.Items[0].PerformClick();
        TrayRun.WaitFor(() => File.Exists(browser + ".args"));
        Assert.Contains("agn_startBrowserContext", TrayRun.Log());

        menu.Items[1].PerformClick();
        Assert.True(tray.Ended());
        Assert.Contains("agn_endByUser", TrayRun.Log());
      }
    }

    [Fact]
    public void ReporterLogsTheActionJson()
    {
      Reporter.SendToReporter(Reporter.Action.Startup);

      string version = typeof(Reporter).Assembly.GetName().Version.ToString();
      Assert.Contains("Reporter: {\"action\":\"agn_startup\",\"osbuild\":\"" + Environment.OSVersion.VersionString + "\",\"version\":\"" + version + "\"}", TrayRun.Log());
    }

    [Fact]
    public void LogErrorWritesTheLevel()
    {
      Utils.LogError("disk full").Wait();
      Utils.LogError(new InvalidOperationException("no pipe"), ErrorLevel.Fatal).Wait();

      var log = TrayRun.Log();
      Assert.Contains("Error: disk full", log);
      Assert.Contains("Fatal: System.InvalidOperationException: no pipe", log);
    }
  }
}
