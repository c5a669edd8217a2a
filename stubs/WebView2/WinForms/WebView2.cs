// Stand-in for the WebView2 runtime's WinForms control: only what App.cs calls; the stand-in CoreWebView2 shows the page in it.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : FlowLayoutPanel
    {
        private CoreWebView2 _coreWebView2;

        public CoreWebView2 CoreWebView2 { get { return _coreWebView2; } }

        /// <summary>
        /// The environment argument is ignored here.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (_coreWebView2 == null)
                _coreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
