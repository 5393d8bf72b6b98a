/*
 * Sends usage events to a remote hit collector. Each Action maps to an event name, which is
 * wrapped in JSON with the OS and assembly version. That JSON goes into a GET query together with
 * the version, a random number, the user id and two session timestamps. Start marks this session,
 * and Program saves it as LastRun on exit. On a later run, GetLastRun returns it as the previous
 * session's time.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace SystemTrayApp
{
  class Reporter
  {

    public enum Action
    {
      BrowserStartByNotification,
      BrowserStartByTray,
      BrowserStartByContext,
      EndByBrowser,
      EndByUser,
      NotificationShown,
      NotificationClicked,
      Startup
    }

    /// <summary>
    /// Set once in UTC when the class initializes; sent as lsid and saved by Program as LastRun.
    /// </summary>
    public static DateTime Start = DateTime.UtcNow;

    /// <summary>
    /// Report events to the hit collector
    /// </summary>
    public static void SendToReporter(Action action)
    {
      string actionJSON;
      // Each case only picks the event name; unknown values are logged and nothing is sent.
      switch (action)
      {
        case Action.BrowserStartByNotification:
          actionJSON = "\"action\":\"agn_startBrowserNotification\"";
          break;

        case Action.BrowserStartByTray:
          actionJSON = "\"action\":\"agn_startBrowserTray\"";
          break;

        case Action.BrowserStartByContext:
          actionJSON = "\"action\":\"agn_startBrowserContext\"";
          break;

        case Action.EndByBrowser:
          actionJSON = "\"action\":\"agn_endByBrowser\"";
          break;

        case Action.EndByUser:
          actionJSON = "\"action\":\"agn_endByUser\"";
          break;

        case Action.NotificationShown:
          actionJSON = "\"action\":\"agn_notifyEmail\"";
          break;

        case Action.NotificationClicked:
          actionJSON = "\"action\":\"agn_showEmail\"";
          break;

        case Action.Startup:
          actionJSON = "\"action\":\"agn_startup\"";
          break;

        default:
          Utils.LogError("Wrong parameter?");
          return;
      }
      // For Startup, GetJSON yields
      // {"action":"agn_startup","osbuild":"<OS>","version":"<x.y.z.w>"}.
      SendToReporter(GetJSON(actionJSON));
    }


    /// <summary>
    /// Send parameter (JSON format) to the hit collector
    /// </summary>
    /// <param name="json">JSON string</param>
    private static void SendToReporter(string json)
    {
      try
      {
        // GetAsync is not awaited, so this returns before the request completes, and the catch
        // only sees errors thrown while the request starts. The random r value keeps every URL
        // distinct so cached responses are not reused.
        GetAsync("https://hits.example/hit/?a=event" +
                       "&d=" + json +                                                                     // sada dat
                       "&s=pcbrowser" +                                                                   // id site
                       "&id=1" +                                                                          // id layeru
                       "&v=" + Assembly.GetExecutingAssembly().GetName().Version.ToString() +                               // version
                       "&r=" + (new Random()).Next(0, int.MaxValue) +                                     // random hodnota pro zabránění problémům s caching
                       "&h=" + Utils.GetUserId() +                                                        // hash
                       "&u=http://www.portal.example" +                                                   // url, kvůli které se nic nepočítá; je nutná, protože API nemá hlavní url
                       "&lsid=" + ((DateTimeOffset)Start).ToUnixTimeMilliseconds() +                        // POSIX Epoch time conv to milliseconds (UTC)
                       "&lses=" + ((DateTimeOffset)GetLastRun()).ToUnixTimeMilliseconds());                 // POSIX Epoch time conv to milliseconds (UTC) - atapi4_for_the_entire_life_of_session

        // Logged whether or not the request later succeeds.
        Utils.LogToLogFile("Reporter: " + json);
      }
      catch (Exception ex)
      {
        Utils.LogError(ex);
      }
    }

    private static string GetJSON(string action)
    {
      // The caller passes a bare "key":"value" fragment without braces; this adds the braces and
      // appends the osbuild and version fields.
      return "{" + action +
             ",\"osbuild\":\"" + Environment.OSVersion.VersionString +                          // OS
             "\",\"version\":\"" + Assembly.GetExecutingAssembly().GetName().Version.ToString() +   // version
             "\"}";
    }

    private static DateTime GetLastRun()
    {
      // MinValue means no LastRun was ever saved, as on a first run, so lses then equals lsid.
      return Properties.Settings.Default.LastRun != DateTime.MinValue ? Properties.Settings.Default.LastRun : Start;
    }

    private static string Get(string uri)
    {
      // Blocking variant: it decompresses gzip or deflate responses and returns the whole body as
      // a string.
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
      request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      using (Stream stream = response.GetResponseStream())
      using (StreamReader reader = new StreamReader(stream))
      {
        return reader.ReadToEnd();
      }
    }

    private static async Task<String> GetAsync(string uri)
    {
      // Same steps as Get, but the response and the body are awaited, so the caller is not
      // blocked.
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
      request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
      using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
      using (Stream stream = response.GetResponseStream())
      using (StreamReader reader = new StreamReader(stream))
      {
        return await reader.ReadToEndAsync();
      }
    }
  }
}
