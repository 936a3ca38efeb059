using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DescargaMasivaCFDI
{
    /// <summary>
    /// Portal SAT (descarga manual): el portal de CFDI del SAT en un navegador
    /// WebView2; lo que el usuario descarga ahí se guarda en la carpeta dada.
    /// </summary>
    public class FormPortal : Form
    {
        private const string UrlPortal = "https://portalcfdi.facturaelectronica.sat.gob.mx/";

        // Entorno de WebView2 compartido, creado una sola vez por IniciarPrecarga.
        private static Task<CoreWebView2Environment> _entorno;

        private readonly string _carpeta;
        private readonly WebView2 web;

        public static void IniciarPrecarga()
        {
            if (_entorno != null) return;
            string datos = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaLor", "WebView2");
            _entorno = CoreWebView2Environment.CreateAsync(null, datos);
        }

        public FormPortal(string carpetaDescarga)
        {
            _carpeta = carpetaDescarga;
            this.Text = "Portal SAT (descarga manual) · Dev Lorderex";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(1200, 800);
            this.BackColor = Color.FromArgb(241, 245, 249);
            web = new WebView2 { Dock = DockStyle.Fill };
            this.Controls.Add(web);
            this.Load += async (s, e) => await AbrirPortalAsync();
        }

        private async Task AbrirPortalAsync()
        {
            IniciarPrecarga();
            await web.EnsureCoreWebView2Async(await _entorno);
            web.CoreWebView2.DownloadStarting += (s, e) =>
            {
                // Sin carpeta elegida, WebView2 guarda donde acostumbra.
                if (!string.IsNullOrEmpty(_carpeta) && Directory.Exists(_carpeta))
                    e.ResultFilePath = Path.Combine(_carpeta, Path.GetFileName(e.ResultFilePath));
            };
            web.CoreWebView2.Navigate(UrlPortal);
        }
    }
}
