/*
 * Stand-in for Microsoft.Web.WebView2.WinForms off Windows, beside CoreWebView2.cs: a blank
 * control whose page lives in headless chromium. It holds only the members that Program.cs uses.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { set { CoreWebView2.Navigate(value.AbsoluteUri); } }
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) { if (CoreWebView2 == null) CoreWebView2 = await environment.CreatePage(); }
        public Task<string> ExecuteScriptAsync(string script) { return CoreWebView2.ExecuteScriptAsync(script); }
        public void Reload() { CoreWebView2.Reload(); }
        /// <summary>
        /// Disposing the control closes its page.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && CoreWebView2 != null) CoreWebView2.Close(); base.Dispose(disposing); }
    }
}
