/*
 * Opens addresses for the user in browser windows (rule traces, drill-through pages) and keeps the
 * windows it opened.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Pelbedex.TM1
{
    public class NotificationCentral
    {
        public List<BrowserWindow> Windows { get; } = new List<BrowserWindow>();

        public void ShowBrowser(string title, string url)
        {
            var window = new BrowserWindow(title, url);
            Windows.Add(window);
            window.Show();
        }
    }

    /// <summary>A window with a web browser showing one address.</summary>
    public class BrowserWindow
    {
        public string Title { get; }
        public string Url { get; }

        public BrowserWindow(string title, string url)
        {
            Title = title;
            Url = url;
        }

        public void Show()
        {
            var form = new Form { Text = Title, Width = 900, Height = 700 };
            var browser = new WebBrowser { Dock = DockStyle.Fill };
            form.Controls.Add(browser);
            browser.Navigate(Url);
            form.Show();
        }
    }
}
