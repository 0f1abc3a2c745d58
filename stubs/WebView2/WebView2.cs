// A plain stand-in for Microsoft's WebView2 control and its Edge runtime, which do not run
// under Mono. It holds only the members GameForm calls. It shows the page's address in the
// control, writes each added script, navigation and posted message to standard output, and
// hands each line read from standard input to the window as a message from the page.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawString(Text, Font, Brushes.Black, 4, 4);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        readonly Control view;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(Control view)
        {
            this.view = view;
            new Thread(Read) { IsBackground = true }.Start();
        }

        void Read()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var e = new CoreWebView2WebMessageReceivedEventArgs(line);
                view.BeginInvoke((Action)delegate { if (WebMessageReceived != null) WebMessageReceived(this, e); });
            }
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Console.WriteLine("script " + javaScript);
            return Task.FromResult("");
        }

        public void Navigate(string uri)
        {
            view.Text = uri;
            view.Invalidate();
            Console.WriteLine("navigate " + uri);
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.WriteLine("post " + webMessageAsString);
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }
}
