// Stand-in for the Microsoft.Web.WebView2 WinForms control. The real one needs the Edge WebView2 runtime,
// a Windows browser engine that cannot load under Mono. This one renders nothing: it keeps the page it was
// given, prints each script the plug-in runs in the page, and delivers messages posted "from the page"
// (the host's ":web {json}" line) as the page's chrome.webview.postMessage would.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
            => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public class CoreWebView2Settings
    {
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; }
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string TryGetWebMessageAsString() => WebMessageAsJson;
    }

    public class CoreWebView2
    {
        /// <summary>Where the scripts run in the page are shown (the host's command line).</summary>
        public static Action<string> ScriptOutput { get; set; } = s => Console.Out.WriteLine(s);

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>The HTML the page was given.</summary>
        public string Html { get; private set; } = "";
        /// <summary>Every script run in the page, in order.</summary>
        public List<string> Scripts { get; } = new List<string>();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void NavigateToString(string htmlContent) => Html = htmlContent ?? "";

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (Scripts) Scripts.Add(javaScript);
            ScriptOutput?.Invoke("[web] " + javaScript);
            return Task.FromResult("null");
        }

        /// <summary>A message from the page's script (chrome.webview.postMessage), as JSON.</summary>
        public void PostFromPage(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : System.Windows.Forms.Control
    {
        /// <summary>The web views made so far, newest last (the host posts page messages to these).</summary>
        public static List<WebView2> Instances { get; } = new List<WebView2>();

        // It renders nothing, so it stays hidden and never gets a window of its own: scripts reach the page
        // from whichever thread runs them, with nothing to marshal to.
        public WebView2() { Visible = false; Instances.Add(this); }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public double ZoomFactor { get; set; } = 1.0;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing) { Instances.Remove(this); base.Dispose(disposing); }
    }
}
