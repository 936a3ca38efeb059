// Sustituto (stand-in) de WebView2, el motor de navegador de Microsoft que estas máquinas no
// tienen. Solo los miembros que usa FormPortal; no crea ningún navegador: el control muestra la
// dirección que se le pidió abrir. En Windows el proyecto usa el paquete NuGet real.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
    }

    public class CoreWebView2
    {
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        internal event EventHandler SourceChanged;

        public void Navigate(string uri)
        {
            Source = new Uri(uri).AbsoluteUri;
            SourceChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.SourceChanged += (s, e) => Text = CoreWebView2.Source;
            }
            return Task.CompletedTask;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
