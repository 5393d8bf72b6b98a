// Stand-in for the Windows toast API (Windows.UI.Notifications, Windows.Data.Xml.Dom,
// Windows.Foundation), which neither NuGet nor Mono gives: only the members that the tray program
// uses. A toast is a small window at the bottom right of the screen with the template's image and
// text lines; a click on it raises Activated and closes it.
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Windows.Foundation
{
  public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
  public class XmlDocument : System.Xml.XmlDocument
  {
    public new XmlNodeList GetElementsByTagName(string name)
    {
      return new XmlNodeList(base.GetElementsByTagName(name));
    }
  }

  public class XmlNodeList
  {
    private readonly System.Xml.XmlNodeList nodes;

    internal XmlNodeList(System.Xml.XmlNodeList nodes)
    {
      this.nodes = nodes;
    }

    public System.Xml.XmlNode this[int index] => nodes[index];
  }
}

namespace Windows.UI.Notifications
{
  using Windows.Data.Xml.Dom;
  using Windows.Foundation;

  public enum ToastTemplateType
  {
    ToastImageAndText04
  }

  public class ToastActivatedEventArgs
  {
  }

  public class ToastFailedEventArgs
  {
  }

  public class ToastNotification
  {
    public ToastNotification(XmlDocument content)
    {
      Content = content;
    }

    public XmlDocument Content { get; }
    public string Tag { get; set; }
    public event TypedEventHandler<ToastNotification, object> Activated;
    public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

    internal void OnActivated()
    {
      Activated?.Invoke(this, new ToastActivatedEventArgs());
    }
  }

  public static class ToastNotificationManager
  {
    public static XmlDocument GetTemplateContent(ToastTemplateType type)
    {
      var xml = new XmlDocument();
      xml.LoadXml("<toast><visual><binding template=\"" + type + "\"><image id=\"1\" src=\"\"/>" +
                  "<text id=\"1\"></text><text id=\"2\"></text><text id=\"3\"></text></binding></visual></toast>");
      return xml;
    }

    public static ToastNotifier CreateToastNotifier(string applicationId)
    {
      return new ToastNotifier();
    }
  }

  public class ToastNotifier
  {
    /// <summary>
    /// Shows the toast on a thread of its own with its own message loop, so any thread may call it.
    /// </summary>
    public void Show(ToastNotification toast)
    {
      var thread = new Thread(() => Application.Run(new ToastWindow(toast))) { IsBackground = true };
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
    }
  }

  internal class ToastWindow : Form
  {
    private readonly ToastNotification toast;

    public ToastWindow(ToastNotification toast)
    {
      this.toast = toast;
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      TopMost = true;
      StartPosition = FormStartPosition.Manual;
      Size = new Size(360, 96);
      Rectangle area = Screen.PrimaryScreen.WorkingArea;
      Location = new Point(area.Right - Width - 8, area.Bottom - Height - 8);

      var picture = new PictureBox { Bounds = new Rectangle(8, 8, 80, 80), SizeMode = PictureBoxSizeMode.Zoom };
      try
      {
        string src = toast.Content.GetElementsByTagName("image")[0].Attributes["src"].Value;
        picture.Image = Image.FromFile(new Uri(src).LocalPath);
      }
      catch (Exception)
      {
        // A toast without its image still shows its text.
      }
      Controls.Add(picture);

      var lines = toast.Content.DocumentElement.GetElementsByTagName("text").Cast<System.Xml.XmlNode>().ToArray();
      for (int i = 0; i < lines.Length; i++)
      {
        Controls.Add(new Label { Text = lines[i].InnerText, Bounds = new Rectangle(96, 8 + 26 * i, 256, 24), Font = new Font(Font, i == 0 ? FontStyle.Bold : FontStyle.Regular) });
      }

      Click += OnToastClick;
      foreach (Control control in Controls)
      {
        control.Click += OnToastClick;
      }
    }

    private void OnToastClick(object sender, EventArgs e)
    {
      toast.OnActivated();
      Close();
    }
  }
}
