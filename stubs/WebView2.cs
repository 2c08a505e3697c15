// Stand-in for the Microsoft.Web.WebView2 package, a browser control that needs Windows and Edge.
// It renders nothing: the page is written to standard output, each line of standard input is a
// message from the page, and each message posted to the page is written as a line to standard output.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Thread? reader;

        public CoreWebView2 CoreWebView2 { get; } = new CoreWebView2();

        /// <summary>
        /// This completes at once, and CoreWebView2 exists from construction. In WebView2 it is
        /// null until initialization finishes.
        /// </summary>
        public Task EnsureCoreWebView2Async() => Task.CompletedTask;

        // Messages from the page arrive on the UI thread once the window exists
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (reader != null) return;
            reader = new Thread(() =>
            {
                string? line;
                while ((line = Console.ReadLine()) != null)
                {
                    var json = line;
                    BeginInvoke(new Action(() => CoreWebView2.Receive(json)));
                }
            }) { IsBackground = true };
            reader.Start();
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void NavigateToString(string html) => Console.WriteLine(html);

        public void PostWebMessageAsJson(string json) => Console.WriteLine(json);

        internal void Receive(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; }
    }
}
