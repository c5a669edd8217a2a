/*
 * Hosts a web app in a desktop window through WebView2. Before any WebView2 type is used,
 * Bootstrap copies the embedded WebView2 libraries into a per-user folder and points managed and
 * native library lookup there. Main then starts a WinForms loop around MainForm. MainForm creates
 * a browser environment, locks down the browser UI, and keeps navigation inside one view. Only
 * mailto and tel links are handed to the shell. Startup steps and failures are written to a log
 * under local app data, plus a marker file in the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuavoZo
{
    /// <summary>Bootstrap: unpack embedded WebView2 libs &amp; set DLL lookup.</summary>
    internal static class Bootstrap
    {
        /// <summary>
        /// Per-user folder that receives the extracted libraries, and the only place
        /// AssemblyResolve and native lookup search.
        /// </summary>
        internal static readonly string LibDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuavoZo", "lib");
        /// <summary>
        /// Makes Init run once; later calls return at once.
        /// </summary>
        private static bool _done;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string path);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);

        internal static void Init()
        {
            // The flag is set before any work, so a failed attempt is not retried.
            if (_done) return;
            _done = true;
            try
            {
                // The three extractions run in order, and a missing resource throws. Libraries
                // after the failing one are not written, and the resolver and DLL directory are
                // not set up.
                Directory.CreateDirectory(LibDir);
                Extract("Microsoft.Web.WebView2.Core.dll");
                Extract("Microsoft.Web.WebView2.WinForms.dll");
                Extract("WebView2Loader.dll");

                AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
                {
                    // Matches on the simple name only, so a request for any version or culture of
                    // an assembly loads the one file in LibDir.
                    string n = new AssemblyName(e.Name).Name;
                    string p = Path.Combine(LibDir, n + ".dll");
                    return File.Exists(p) ? Assembly.LoadFrom(p) : null;
                };

                // Adds LibDir to the native search path so WebView2Loader.dll is found there. It
                // is then loaded ahead of time by its full path.
                SetDllDirectory(LibDir);
                LoadLibrary(Path.Combine(LibDir, "WebView2Loader.dll"));
            }
            catch (Exception ex)
            {
                // Bootstrap errors are only recorded, never rethrown; startup continues and any
                // failure resurfaces when the WebView2 types are first used.
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "elteria-boot.txt"), "\r\nBOOTSTRAP: " + ex); }
                catch { }
            }
        }

        private static void Extract(string name)
        {
            string path = Path.Combine(LibDir, name);
            // The resource name is the bare file name, matching what Init passes.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null)
                    throw new InvalidOperationException("缺少内置资源：" + name);
                // An existing file is kept when its byte length equals the resource's; the
                // contents are not compared.
                if (File.Exists(path) && new FileInfo(path).Length == s.Length)
                    return;
                // FileMode.Create truncates any older copy, and FileShare.Read lets other readers
                // open it during the write.
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                    s.CopyTo(fs);
            }
        }
    }

    internal static class Program
    {
        private static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuavoZo");

        private const string HomeUrl = "https://app.example/";

        /// <summary>
        /// The QUAVOZO_HOME environment variable, when set, replaces the built-in start address.
        /// </summary>
        internal static string Home { get { return Environment.GetEnvironmentVariable("QUAVOZO_HOME") ?? HomeUrl; } }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main()
        {
            // Must run before StartApp is compiled, because StartApp reaches MainForm and so the
            // WebView2 assemblies that only the resolver can locate.
            Bootstrap.Init();
            StartApp();
        }

        /// <summary>
        /// NoInlining keeps StartApp a separate method, so its WebView2 references are resolved
        /// only after Init has registered the handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartApp()
        {
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "elteria-boot.txt"), "boot " + DateTime.Now); } catch { }

            try
            {
                // The DPI call is wrapped so a failure there does not stop startup.
                try { SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // These handlers only log; they do not change how the exception or exit proceeds.
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Log("Unhandled: " + e.ExceptionObject); };
                Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e) { Log("ThreadException: " + e.Exception); };
                Application.ApplicationExit += delegate(object s, EventArgs e) { Log("ApplicationExit"); };
                Log("Main: starting");
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "elteria-boot.txt"), "\r\nFATAL: " + ex); } catch { }
                Log("Fatal: " + ex);
            }
        }

        /// <summary>
        /// Appends one timestamped line per call and silently drops the message if the folder or
        /// file cannot be written.
        /// </summary>
        internal static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, "startup.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }
    }

    internal sealed class MainForm : Form
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web;
        /// <summary>
        /// Set when the page asks to close the window, and read and cleared by the FormClosing
        /// handler.
        /// </summary>
        private bool _pageWantsClose;

        internal MainForm()
        {
            Text = "小 A 同城-AIGC";
            Width = 1280; Height = 860;
            MinimumSize = new System.Drawing.Size(960, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.White;
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _web = new Microsoft.Web.WebView2.WinForms.WebView2();
            _web.Dock = DockStyle.Fill;
            Controls.Add(_web);

            Shown += delegate(object s, EventArgs e) { Program.Log("Form shown"); };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                Program.Log("Form closing: " + e.CloseReason + " pageClose=" + _pageWantsClose);
                // A user close that follows a page close request is cancelled once, and the flag
                // is cleared. The next user close goes through.
                if (_pageWantsClose && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    _pageWantsClose = false;
                    Program.Log("Blocked page-initiated close");
                }
            };
            // InitAsync catches its own exceptions, so the async void handler does not raise
            // unhandled errors.
            Load += async delegate(object s, EventArgs e) { await InitAsync(); };
            Program.Log("Form constructed");
        }

        private async System.Threading.Tasks.Task InitAsync()
        {
            try
            {
                string data = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "QuavoZo", "WebView2");
                Directory.CreateDirectory(data);
                // The null browser folder selects the installed WebView2 runtime. Profile data
                // lives under local app data, next to the libraries.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, data, null);
                Program.Log("Environment created");
                await _web.EnsureCoreWebView2Async(env);
                Program.Log("WebView2 ready");

                // Turns off the context menu, dev tools, status bar, zoom and browser shortcut
                // keys, so only the page's own UI is left.
                var settings = _web.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;

                // new-window requests ("_blank") open here
                _web.CoreWebView2.NewWindowRequested += delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
                {
                    // Handled suppresses the popup window; OpenUri loads http(s) targets in this
                    // same view instead.
                    e.Handled = true;
                    OpenUri(e.Uri);
                };
                _web.CoreWebView2.WindowCloseRequested += delegate(object s, object e)
                {
                    _pageWantsClose = true;
                    Program.Log("WindowCloseRequested from page");
                };
                _web.CoreWebView2.NavigationStarting += delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
                {
                    if (!e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                        OpenUri(e.Uri);
                    }
                };
                _web.CoreWebView2.NavigationCompleted += async delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
                {
                    Program.Log("Nav completed success=" + e.IsSuccess + " status=" + e.HttpStatusCode);
                    try
                    {
                        // ExecuteScriptAsync returns the result as JSON, so the logged title
                        // carries quotes.
                        string title = await _web.CoreWebView2.ExecuteScriptAsync("document.title");
                        Program.Log("Document title=" + title);
                    }
                    catch (Exception ex) { Program.Log("Title read failed: " + ex.Message); }
                };

                _web.CoreWebView2.Navigate(Program.Home);
            }
            catch (Exception ex)
            {
                Program.Log("Init failed: " + ex);
                // Any failure during setup shows this error dialog. The form stays open with an
                // empty browser.
                MessageBox.Show("启动失败，请确认电脑已安装 Microsoft Edge WebView2 运行环境。\n\n" + ex.Message, "小A同城", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenUri(string uri)
        {
            // Null, empty or blank URIs are ignored.
            if (string.IsNullOrWhiteSpace(uri)) return;
            if (uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Before the browser core exists, http(s) requests are dropped.
                if (_web.CoreWebView2 != null)
                    _web.CoreWebView2.Navigate(uri);
                return;
            }
            // Only mailto and tel go to the shell; every other scheme is ignored.
            if (!uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                return;
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception ex) { Program.Log("OpenUri failed: " + ex.Message); }
        }
    }
}
