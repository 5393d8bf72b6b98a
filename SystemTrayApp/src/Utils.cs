using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SharpRaven.Data;

namespace SystemTrayApp
{
  public static class Utils
  {
    private static readonly object logLock = new object();

    public class Email
    {
      public string EmailId { get; set; }
      public string From { get; set; }
      public string Subject { get; set; }
    }

    /// <summary>
    /// Appends the text with the local time to the log file.
    /// </summary>
    public static void LogToLogFile(string text)
    {
      // Log calls arrive from thread-pool tasks, so lines would interleave or collide on the file
      // without this lock.
      lock (logLock)
      {
        File.AppendAllText(Properties.Settings.Default.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
      }
    }

    public static Task LogError(string message, ErrorLevel level = ErrorLevel.Error)
    {
      // Writes on a pool thread. Wait on the task before reading the log, or the line may not be
      // there yet.
      return Task.Run(() => LogToLogFile(level + ": " + message));
    }

    public static Task LogError(Exception exception, ErrorLevel level = ErrorLevel.Error)
    {
      return Task.Run(() => LogToLogFile(level + ": " + exception));
    }

    public static string GetExePath()
    {
      return Assembly.GetExecutingAssembly().Location;
    }

    /// <summary>
    /// A stable hash of this user and machine.
    /// </summary>
    public static string GetUserId()
    {
      using (var sha = SHA256.Create())
      {
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName + "@" + Environment.MachineName));
        // SHA-256 gives 32 bytes, so this is always 64 lowercase hex characters with no dashes.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
      }
    }

    public static bool IsBrowserRunning()
    {
      // Matches by file name only, so "/bin/sleep" counts any running "sleep" process.
      return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Properties.Settings.Default.BrowserPath)).Length > 0;
    }

    public static void OpenBrowser(string args)
    {
      Process.Start(new ProcessStartInfo(Properties.Settings.Default.BrowserPath, args) { UseShellExecute = false });
    }

    public static string GetPathToStartMenuShortcut()
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SystemTrayApp.lnk");
    }
  }
}
