using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Windows.UI.Notifications;
using System.IO;
using SharpRaven.Data;

namespace SystemTrayApp
{
  /// <summary>
  /// This GUID is used both for the LocalServer32 registry key and for the shortcut's CLSID. Both
  /// follow the attribute, because each is read via typeof().GUID.
  /// </summary>
  [ClassInterface(ClassInterfaceType.None)]
  [ComSourceInterfaces(typeof(INotificationActivationCallback))]
  [Guid("9D7602E2-51FA-4133-8D8B-5277272DD0A2"), ComVisible(true)]
  public class NotificationActivator : NotificationActivator.INotificationActivationCallback
  {
    private static Dictionary<string, DateTime> _notifications = new Dictionary<string, DateTime>();

    /// <summary>
    /// This is the COM path for a click. invokedArgs carries the toast's launch attribute, which is
    /// the email ID. User input data is ignored.
    /// </summary>
    public void Activate(string appUserModelId, string invokedArgs, NOTIFICATION_USER_INPUT_DATA[] data, uint dataCount) // arg2 - notificatin args ... arg3 & arg4 - user inputs from toast notifications
    {
      OnActivate(null, null, invokedArgs);
    }

    public static void OnActivate(ToastNotification toast, ToastActivatedEventArgs args, string emailId)
    {
      // One click can arrive through both the Activated event and COM, on different threads, so
      // the table is locked. Entries older than 3 seconds are dropped first, so only repeats within
      // that window are suppressed.
      lock (_notifications)
      {
        CleanNotifications();

        // Toast notification may be activated more than once - if has been activated, do nothing
        if (_notifications.ContainsKey(emailId ?? string.Empty)) return;
        // A null ID is stored as an empty string, so null and empty share one entry.
        _notifications.Add(emailId ?? string.Empty, DateTime.Now);
      }

      Reporter.SendToReporter(Reporter.Action.NotificationClicked);
      if (Utils.IsBrowserRunning())
      {
        Utils.LogToLogFile("In OnActivate - IsBrowserRunning");
        // The ID is inserted as is, so ID 42 produces {"action":"showEmail", "emailId": 42}.
        string message = string.Format("{{\"action\":\"showEmail\", \"emailId\": {0}}}", emailId ?? string.Empty);
        ProcessIcon.GetProcessIcon().BrowserCommunication.Send(message);
      }
      else
      {
        Reporter.SendToReporter(Reporter.Action.BrowserStartByNotification);
        // For ID 42 the browser starts with --email-id=42. A null ID yields just --email-id=.
        Utils.OpenBrowser("--email-id=" + emailId);
      }
    }


    public static void ShowNewEmailNotification(Utils.Email email)
    {
      try
      {
        // Get a toast XML template
        Windows.Data.Xml.Dom.XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastImageAndText04);

        // Fill in the text elements
        toastXml.DocumentElement.SetAttribute("launch", email.EmailId); // run activator
        Windows.Data.Xml.Dom.XmlNodeList stringElements = toastXml.GetElementsByTagName("text");
        // ToastImageAndText04 provides three text elements and one image. Indexes 0–2 and 0 assume
        // that layout.
        stringElements[0].AppendChild(toastXml.CreateTextNode("Nový email"));
        stringElements[1].AppendChild(toastXml.CreateTextNode(email.From));
        stringElements[2].AppendChild(toastXml.CreateTextNode(email.Subject));

        // Specify the absolute path to an image
        string imagePath = new Uri(Path.Combine(Path.GetDirectoryName(Utils.GetExePath()), "notificationIcon.png")).ToString();
        Windows.Data.Xml.Dom.XmlNodeList imageElement = toastXml.GetElementsByTagName("image");
        imageElement[0].Attributes.GetNamedItem("src").InnerText = imagePath;

        // Create the toast and attach event listeners
        ToastNotification replyToast = new ToastNotification(toastXml);
        replyToast.Tag = email.EmailId;
        replyToast.Failed += (o, args) =>
        {
          Utils.LogError(args.ToString(), ErrorLevel.Warning);
        };
        replyToast.Activated += (o, args) =>
        {
          OnActivate(o, args as ToastActivatedEventArgs, email.EmailId);
        };

        // Show the toast. Be sure to specify the AppUserModelId on your application's shortcut! ApplicationID="Norravex.cz" app id is set up in Program.cs on every app start
        ToastNotificationManager.CreateToastNotifier("Norravex.cz").Show(replyToast);
        Reporter.SendToReporter(Reporter.Action.NotificationShown);
      }
      catch (Exception ex)
      {
        Utils.LogError(ex);
      }
    }

    #region COM Server registration
    public static void RegisterComServer<T>(string exePath) where T : NotificationActivator
    {
      // Writing under HKCU needs no elevation. COM later launches the executable as "<exePath>"
      // -ToastActivated when it needs the server.
      var subkey = string.Format(@"SOFTWARE\Classes\CLSID\{{{0}}}\LocalServer32", typeof(T).GUID);
      using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subkey))
        key.SetValue(null, '\"' + exePath + "\" -ToastActivated");
    }

    public static void RegisterActivator<T>() where T : NotificationActivator
    {
      var factory = new RegistrationServices();
      // With MultipleUse, the single registration serves every activation for the rest of the
      // process lifetime.
      factory.RegisterTypeForComClients(
                typeof(T),
                RegistrationClassContext.LocalServer,
                RegistrationConnectionType.MultipleUse);
    }
    #endregion

    [ComImport, Guid("53E31837-6600-4A81-9395-75CFFE746F94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface INotificationActivationCallback
    {
      void Activate(
          [In, MarshalAs(UnmanagedType.LPWStr)] String appUserModelId,
          [In, MarshalAs(UnmanagedType.LPWStr)] String invokedArgs,
          [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] NOTIFICATION_USER_INPUT_DATA[] data,
          [In, MarshalAs(UnmanagedType.U4)] UInt32 dataCount);
    }

    [Serializable]
    public struct NOTIFICATION_USER_INPUT_DATA
    {
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Key;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Value;
    }

    private static void CleanNotifications()
    {
      var toRemove = new List<string>();
      foreach (var notification in _notifications)
      {
        if ((DateTime.Now - notification.Value).TotalSeconds > 3)
        {
          toRemove.Add(notification.Key);
        }
      }

      foreach (var itemToRemove in toRemove)
      {
        _notifications.Remove(itemToRemove);
      }
    }

  }
}
