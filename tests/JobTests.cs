/*
 * Runs end-to-end xUnit tests of MainForm against a small HTTP server on a loopback port, which
 * the static Site field starts once and every test shares. The constructor calls Bootstrap.Init
 * before each test. Open points QUAVOZO_HOME at a path, shows the form and pumps Windows messages
 * until the log reports a document title. Mark records how long startup.log is, and NewLog returns
 * only the lines added after that, so each step's assertions see just their own output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuavoZo.Tests
{
    // Each test drives MainForm as Program joins it, against pages served on loopback, and reads startup.log.
    public class JobTests
    {
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavoZo", "startup.log");
        /// <summary>
        /// Serve runs once, when the class is first used, and its background thread keeps answering
        /// until the process ends.
        /// </summary>
        private static readonly string Site = Serve();
        /// <summary>
        /// Number of startup.log lines present at the last Mark; NewLog skips exactly this many.
        /// </summary>
        private int _logLines;

        public JobTests()
        {
            Bootstrap.Init();
        }

        [Fact]
        public void StartUnpacksTheThreeEmbeddedLibraries()
        {
            // Checks only that each unpacked file has the same byte length as its embedded
            // resource.
            foreach (string name in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
                using (Stream resource = typeof(Bootstrap).Assembly.GetManifestResourceStream(name))
                    Assert.Equal(resource.Length, new FileInfo(Path.Combine(Bootstrap.LibDir, name)).Length);
        }

        [Fact]
        public void HomePageOpensLockedDownAndAMissingPageLogsItsFailure()
        {
            using (MainForm form = Open(""))
            {
                string log = NewLog();
                Assert.Contains("Nav completed success=True status=200", log);
                Assert.Contains("Document title=\"Home\"", log);
                // Reads CoreWebView2 by reflection from the form's first control, so the WebView2
                // must be Controls[0].
                object view = form.Controls[0].GetType().GetProperty("CoreWebView2").GetValue(form.Controls[0]);
                object settings = view.GetType().GetProperty("Settings").GetValue(view);
                // The stub's settings constructor sets all five flags to true, so this passes only
                // if MainForm turns each one off; the setting's name is the failure message.
                foreach (PropertyInfo setting in settings.GetType().GetProperties())
                    Assert.False((bool)setting.GetValue(settings), setting.Name);
            }
            // Serve has no page for /missing, so it answers 404.
            using (Open("missing"))
                Assert.Contains("Nav completed success=False status=404", NewLog());
        }

        [Fact]
        public void BlankLinkOpensInTheSameView()
        {
            using (MainForm form = Open(""))
            {
                // This link carries target _blank, yet its title is expected in this same form.
                Click(form, "two");
                Assert.Contains("Document title=\"Two\"", NewLog());
            }
        }

        [Fact]
        public void MailtoLinkIsCancelledInTheViewAndAFileLinkIsNotHandedToTheSystem()
        {
            using (MainForm form = Open(""))
            {
                Click(form, "mail");
                // A cancelled navigation returns before any fetch, so no completion line may
                // appear.
                Assert.DoesNotContain("Nav completed", NewLog());
                Click(form, "file");
                Assert.DoesNotContain("OpenUri failed", NewLog());
            }
        }

        [Fact]
        public void PageCloseBlocksTheNextUserCloseOnce()
        {
            // Not wrapped in using, because the test itself checks when the form gets disposed.
            MainForm form = Open("");
            Click(form, "close");
            form.Close();
            Assert.Contains("Blocked page-initiated close", NewLog());
            Assert.False(form.IsDisposed);
            form.Close();
            Assert.True(form.IsDisposed);
        }

        private MainForm Open(string path)
        {
            Environment.SetEnvironmentVariable("QUAVOZO_HOME", Site + path);
            Mark();
            var form = new MainForm();
            form.Show();
            // Waits at most 200 × 50 ms = 10 seconds for the title line, then returns the form
            // regardless.
            for (int i = 0; i < 200 && !NewLog().Contains("Document title="); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return form;
        }

        private void Click(MainForm form, string link)
        {
            Mark();
            // Single throws unless exactly one button has this text.
            form.Controls[0].Controls.OfType<Button>().Single(b => b.Text == link).PerformClick();
        }

        private void Mark()
        {
            // A missing log counts as zero lines.
            _logLines = File.Exists(LogFile) ? File.ReadAllLines(LogFile).Length : 0;
        }

        private string NewLog()
        {
            return string.Join("\n", File.ReadAllLines(LogFile).Skip(_logLines));
        }

        private static string Serve()
        {
            // Port 0 makes the system choose a free port. The probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string site = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(site);
            listener.Start();
            new Thread(delegate()
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    // The home page has the title Home and four links: two (target _blank), mail,
                    // file and close.
                    string page = path == "/" ? "<title>Home</title><a href=\"/two\" target=\"_blank\">two</a>"
                        + "<a href=\"mailto:a@example.com\">mail</a><a href=\"file:///missing.txt\">file</a><a href=\"javascript:window.close()\">close</a>"
                        : path == "/two" ? "<title>Two</title>" : null;
                    // Any other path gets 404 with an empty body.
                    context.Response.StatusCode = page == null ? 404 : 200;
                    byte[] body = Encoding.UTF8.GetBytes(page ?? "");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return site;
        }
    }
}
