// Stand-in for the EO.WebBrowser / EO.WinForm browser control, a renderer that can't be had here: it
// shows and runs no page. LoadUrl keeps the address; the page's own part (its script calling the bridge
// object, opening a pop-up, closing itself) is played by the host through the members marked
// "stand-in's own". Runtime.AddLicense keeps the key and validates nothing.
using System;

namespace EO.WebBrowser
{
    public delegate void NewWindowHandler(object sender, NewWindowEventArgs e);

    public delegate void WebViewClosedEventHandler(object sender, WebViewClosedEventArgs e);

    public static class Runtime
    {
        public static string LicenseKey { get; private set; }

        public static void AddLicense(string license)
        {
            LicenseKey = license;
        }
    }

    public class NewWindowEventArgs : EventArgs
    {
        internal NewWindowEventArgs(WebView webView, string targetUrl)
        {
            WebView = webView;
            TargetUrl = targetUrl;
        }

        public WebView WebView { get; }
        public string TargetUrl { get; }
        public bool Accepted { get; set; }
    }

    public class WebViewClosedEventArgs : EventArgs
    {
    }

    public class WebView
    {
        public object ObjectForScripting { get; set; }
        // Stand-in's own: the address last loaded.
        public string Url { get; private set; }
        public event NewWindowHandler NewWindow;
        public event WebViewClosedEventHandler Closed;

        public void LoadUrl(string url)
        {
            Url = url;
        }

        public void Close(bool forceClose)
        {
            Closed?.Invoke(this, new WebViewClosedEventArgs());
        }

        // Stand-in's own: the page's script calls a method of the bridge object.
        public object CallObjectForScripting(string method, params object[] args)
        {
            return ObjectForScripting.GetType().GetMethod(method).Invoke(ObjectForScripting, args);
        }

        // Stand-in's own: the page opens a new window (window.open or a link to a new target).
        public NewWindowEventArgs OpenNewWindow(string targetUrl)
        {
            var e = new NewWindowEventArgs(new WebView(), targetUrl);
            NewWindow?.Invoke(this, e);
            return e;
        }
    }
}

namespace EO.WinForm
{
    public class WebControl : System.Windows.Forms.Control
    {
        public EO.WebBrowser.WebView WebView { get; set; }
    }
}
