// Stand-in for the Microsoft Edge WebView2 runtime, which these machines lack: only what App.cs calls.
// It fetches a page with a plain HTTP GET and shows its title and one button per link; it runs no scripts.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores all three arguments and never looks for an installed runtime. The real
        /// CreateAsync uses the folders and fails when no runtime is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public CoreWebView2Settings()
        {
            AreDefaultContextMenusEnabled = AreDevToolsEnabled = IsStatusBarEnabled = IsZoomControlEnabled = AreBrowserAcceleratorKeysEnabled = true;
        }

        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public int HttpStatusCode { get; set; }
    }

    public class CoreWebView2
    {
        private const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly Control _host;
        private readonly CoreWebView2Settings _settings = new CoreWebView2Settings();
        private string _title = "";

        public CoreWebView2(Control host)
        {
            _host = host;
        }

        public CoreWebView2Settings Settings { get { return _settings; } }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Fetches the page synchronously and raises NavigationStarting and NavigationCompleted
        /// before returning. The real Navigate returns at once and raises both events later, from
        /// the message loop.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;

            int status = 0;
            string html = "";
            try
            {
                using (var response = (HttpWebResponse)WebRequest.Create(uri).GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    status = (int)response.StatusCode;
                    html = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                var failed = ex as WebException;
                if (failed != null && failed.Response != null)
                    status = (int)((HttpWebResponse)failed.Response).StatusCode;
            }
            Show(uri, html);
            if (NavigationCompleted != null)
                NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = status >= 200 && status < 300, HttpStatusCode = status });
        }

        /// <summary>
        /// Runs no script. Only the exact text document.title returns the last title, as a JSON
        /// string, and anything else returns null. The real method evaluates the script.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult(javaScript == "document.title"
                ? "\"" + _title.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
                : "null");
        }

        private void Show(string uri, string html)
        {
            string title = Regex.Match(html, "<title>(.*?)</title>", Html).Groups[1].Value;
            _title = Regex.Replace(WebUtility.HtmlDecode(title), "\\s+", " ").Trim();
            _host.Controls.Clear();
            _host.Controls.Add(new Label { Text = _title, AutoSize = true, UseMnemonic = false });
            foreach (Match a in Regex.Matches(html, "<a\\b([^>]*)>(.*?)</a>", Html))
            {
                string href = Attribute(a, "href");
                Uri link;
                if (!Uri.TryCreate(new Uri(uri), href, out link)) continue;
                bool blank = Attribute(a, "target") == "_blank";
                var button = new Button { Text = a.Groups[2].Value, AutoSize = true };
                button.Click += delegate(object s, EventArgs e)
                {
                    if (blank)
                    {
                        if (NewWindowRequested != null)
                            NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = link.AbsoluteUri });
                    }
                    else if (href == "javascript:window.close()")
                    {
                        if (WindowCloseRequested != null) WindowCloseRequested(this, null);
                    }
                    else
                        Navigate(link.AbsoluteUri);
                };
                _host.Controls.Add(button);
            }
        }

        private static string Attribute(Match tag, string name)
        {
            Match value = Regex.Match(tag.Groups[1].Value, "\\b" + name + "\\s*=\\s*[\"']([^\"']*)", RegexOptions.IgnoreCase);
            return value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : null;
        }
    }
}
