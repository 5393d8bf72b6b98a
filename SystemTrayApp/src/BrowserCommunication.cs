/*
 * Runs a named-pipe server on a background thread. Listen creates a single-instance pipe, waits
 * for the browser and hands each received line to Receive until the browser disconnects. After a
 * disconnect or an error it disposes the pipe and starts over, until Dispose sets the flag. Send
 * runs on other threads and uses the writer that Listen sets while a browser is connected. The
 * sync lock guards the pipe and writer shared between these threads, and the flag stops errors
 * raised after Dispose from being logged.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SharpRaven.Data;

namespace SystemTrayApp
{
  /// <summary>
  /// The link to the running browser: a named-pipe server that the browser connects to, again after
  /// each disconnect, with one JSON object a line in UTF-8 each way.
  /// </summary>
  internal class BrowserCommunication : IDisposable
  {
    public const string PipeName = "SystemTrayApp";

    private readonly object sync = new object();
    private NamedPipeServerStream pipe;
    private StreamWriter writer;
    private bool disposed;

    public void Start()
    {
      // A background thread does not keep the process alive when the application exits.
      new Thread(Listen) { IsBackground = true, Name = "BrowserCommunication" }.Start();
    }

    /// <summary>
    /// Writes the message as a line to the connected browser; without one it is logged and dropped.
    /// </summary>
    public void Send(string message)
    {
      // The lock keeps a send from racing with Listen replacing or clearing the writer.
      lock (sync)
      {
        if (writer == null)
        {
          Utils.LogError("No browser connected, message dropped: " + message, ErrorLevel.Warning);
          return;
        }
        writer.WriteLine(message);
      }
    }

    private void Listen()
    {
      // false means no byte order mark is written, so the browser's first line has no prefix.
      var utf8 = new UTF8Encoding(false);
      while (!disposed)
      {
        try
        {
          lock (sync)
          {
            // The 1 allows only one server instance, so only one browser is connected at a time.
            pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1);
          }
          pipe.WaitForConnection();
          var reader = new StreamReader(pipe, utf8);
          lock (sync)
          {
            // AutoFlush makes each WriteLine reach the browser at once.
            writer = new StreamWriter(pipe, utf8) { AutoFlush = true };
          }

          string line;
          // ReadLine returns null when the browser closes its end. The loop then ends, and the
          // finally resets for the next connection.
          while ((line = reader.ReadLine()) != null)
          {
            Receive(line);
          }
        }
        catch (Exception ex)
        {
          if (!disposed)
          {
            Utils.LogError(ex, ErrorLevel.Warning);
          }
        }
        finally
        {
          // Clearing the writer makes Send drop messages until the next browser connects.
          lock (sync)
          {
            writer = null;
            pipe?.Dispose();
          }
        }
      }
    }

    private void Receive(string line)
    {
      try
      {
        JObject message = JObject.Parse(line);
        // A missing action casts to null and falls to the default case.
        switch ((string)message["action"])
        {
          case "newEmail":
            NotificationActivator.ShowNewEmailNotification(new Utils.Email
            {
              EmailId = (string)message["emailId"],
              From = (string)message["from"],
              Subject = (string)message["subject"]
            });
            break;
          case "end":
            Reporter.SendToReporter(Reporter.Action.EndByBrowser);
            Application.Exit();
            break;
          default:
            // The throw goes to the catch below, so an unknown action is logged with its line
            // rather than ending the listener.
            throw new InvalidDataException("Unknown action");
        }
      }
      catch (Exception ex)
      {
        Utils.LogError("Cannot read browser message " + line + ": " + ex.Message, ErrorLevel.Warning);
      }
    }

    public void Dispose()
    {
      lock (sync)
      {
        disposed = true;
        pipe?.Dispose();
      }
    }
  }
}
