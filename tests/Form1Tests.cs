/*
 * Drives the main form through its own buttons, private dialog fields and key handler on the
 * single UI thread that Ui.Ejecutar provides, then checks what ends up on screen and on disk.
 * Preparar loads the test e.firma certificate, key, password and output folder by presetting each
 * private dialog field before clicking its button. Descargar then sets the combo indices and
 * dates, clicks start and waits for the start button to be enabled again, which marks the end of a
 * run. Downloaded files are compared byte for byte with the data folder the local SAT server
 * serves, and the grid, counters, CSV and metadata files are checked against that data.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace DescargaMasivaCFDI.Tests
{
    public class Form1Tests
    {
        [Fact]
        public void ArrancaConIconoYBotonesDelEncabezado()
        {
            Ui.Ejecutar(() =>
            {
                Form1 f = new Form1();
                f.Show();
                Assert.NotNull(f.Icon);
                // Show comes first so the Load handler has run; the header buttons are searched
                // only inside pnlHeader, and Ui.Control uses Single, so each must exist there
                // exactly once.
                Panel header = Ui.Control<Panel>(f, "pnlHeader");
                Assert.Equal("Administrar XML", Ui.Control<Button>(header, "btnAdmin").Text);
                Assert.Equal("Portal SAT (descarga manual)", Ui.Control<Button>(header, "btnPortal").Text);
            });
        }

        [Fact]
        public void CtrlShiftLAlternaPanelDeUsuarioYConsola()
        {
            Ui.Ejecutar(() =>
            {
                Form1 f = new Form1();
                f.Show();
                RichTextBox consola = Ui.Control<RichTextBox>(f, "rtbConsola");
                Label usuario = Ui.Control<Label>(f, "lblProgresoUsuario");
                Assert.False(consola.Visible);
                Assert.True(usuario.Visible);
                // OnKeyDown is protected on Control, so it is reached by reflection, which skips
                // focus and the message loop; the same arguments are used twice, and each call
                // must flip both controls, so the second call restores the starting state.
                object[] k = { new KeyEventArgs(Keys.Control | Keys.Shift | Keys.L) };
                MethodInfo onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
                onKeyDown.Invoke(f, k);
                Assert.True(consola.Visible);
                Assert.False(usuario.Visible);
                onKeyDown.Invoke(f, k);
                Assert.False(consola.Visible);
                Assert.True(usuario.Visible);
            });
        }

        [Fact]
        public void PortalSatAbreElPortalEnElNavegador()
        {
            Ui.Ejecutar(() =>
            {
                Form1 f = new Form1();
                f.Show();
                Ui.Control<Button>(f, "btnPortal").PerformClick();
                // Single requires exactly one FormPortal among the open forms; forms from earlier
                // tests cannot interfere because Ui.Ejecutar disposes every open form after each
                // test.
                FormPortal portal = Application.OpenForms.OfType<FormPortal>().Single();
                WebView2 web = portal.Controls.OfType<WebView2>().Single();
                // CoreWebView2 is created by EnsureCoreWebView2Async, which may finish after the
                // click returns, so messages are pumped until it exists; the expected address ends
                // with a slash because Navigate stores Uri.AbsoluteUri.
                Ui.Esperar(() => web.CoreWebView2 != null);
                Assert.Equal("https://portalcfdi.facturaelectronica.sat.gob.mx/", web.CoreWebView2.Source);
            });
        }

        [Fact]
        public void CargarCerMuestraElRfcDelCertificado()
        {
            Ui.Ejecutar(() =>
            {
                // Loading the .cer alone fills txtRfc from the certificate, so no server and no
                // download are needed for this check.
                Form1 f = Preparar(Ui.TempDir());
                Assert.Equal(Ui.Rfc, Ui.Control<TextBox>(f, "txtRfc").Text);
            });
        }
    
        /// <summary>Form1 con la e.firma de prueba y la carpeta dadas, cargadas por sus botones y diálogos.</summary>
        private static Form1 Preparar(string carpeta, string password = Ui.Password)
        {
            Form1 f = new Form1();
            f.Show();
            // The file name is set on the private dialog field before the click, so the dialog
            // opens with it; Ui's dialog timer presses the accept button and the handler reads
            // this preset path.
            Ui.Campo<OpenFileDialog>(f, "openFileDialogCer").FileName = Ui.Efirma + ".cer";
            Ui.Control<Button>(f, "btnCargarCer").PerformClick();
            Ui.Campo<OpenFileDialog>(f, "openFileDialogKey").FileName = Ui.Efirma + ".key";
            Ui.Control<Button>(f, "btnCargarKey").PerformClick();
            // Nothing is decrypted when the password is typed; a wrong one only shows up once a
            // download starts, as ReglasQueTerminanSinDescargar checks.
            Ui.Control<TextBox>(f, "txtPassword").Text = password;
            Ui.Campo<FolderBrowserDialog>(f, "folderBrowserDialog").SelectedPath = carpeta;
            Ui.Control<Button>(f, "btnSeleccionarCarpeta").PerformClick();
            return f;
        }

        /// <summary>INICIAR DESCARGA con esas opciones (índices de los combos), hasta que termina.</summary>
        private static void Descargar(Form1 f, int tipo, int estado, int solicitud, DateTime ini, DateTime fin)
        {
            // ConSat starts the local SAT server only on its first call, at the host and port of
            // the UrlSolicita setting, so the form's requests reach it.
            Ui.ConSat();
            Ui.Control<ComboBox>(f, "cmbTipo").SelectedIndex = tipo;
            Ui.Control<ComboBox>(f, "cmbEstado").SelectedIndex = estado;
            Ui.Control<ComboBox>(f, "cmbTipoSolicitud").SelectedIndex = solicitud;
            Ui.Control<DateTimePicker>(f, "dtpFechaInicial").Value = ini;
            Ui.Control<DateTimePicker>(f, "dtpFechaFinal").Value = fin;
            // Combo indices as these tests use them: type 0 received, 1 emitted, 2 both; status 1
            // cancelled; request 0 CFDI, 1 metadata.
            Button iniciar = Ui.Control<Button>(f, "btnIniciar");
            iniciar.PerformClick();
            // Start stays disabled while a run is in progress and is enabled again when the run
            // ends, even on error, so failed runs also return; 120 seconds replaces Esperar's
            // default of 10.
            Ui.Esperar(() => iniciar.Enabled, 120);
        }

        [Fact]
        public void DescargaAmbosLadosYLosArchivaPorRfcLadoYMes()
        {
            Ui.Ejecutar(() =>
            {
                string carpeta = Ui.TempDir();
                Form1 f = Preparar(carpeta);
                // Type index 2 asks for both directions over a two-month range, so files from both
                // months and both directions are expected.
                Descargar(f, 2, 0, 0, new DateTime(2026, 10, 1), new DateTime(2026, 11, 30));

                string cfdi = Path.Combine(Ui.Stubs, "datos", "cfdi");
                foreach (string[] e in new[]
                {
                    new[] { "RECIBIDAS", "2026-10", "recibido-2026-10-05.xml" },
                    new[] { "RECIBIDAS", "2026-10", "recibido-2026-10-20.xml" },
                    new[] { "RECIBIDAS", "2026-11", "recibido-2026-11-03.xml" },
                    new[] { "EMITIDAS", "2026-10", "emitido-2026-10-12.xml" },
                    new[] { "EMITIDAS", "2026-11", "emitido-2026-11-15.xml" },
                })
                {
                    // Each file must land under carpeta\RFC\direction\year-month with its source
                    // name and identical bytes; a received file from the first month goes to
                    // RECIBIDAS and that month's folder.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(cfdi, e[2])),
                                 File.ReadAllBytes(Path.Combine(carpeta, Ui.Rfc, e[0], e[1], e[2])));
                }
                Assert.False(Directory.Exists(Path.Combine(carpeta, Ui.Rfc, "EMITIDAS", "2026-11", "emitido-2026-11-20.xml")));
                // Five grid rows match the five files above, split as 2 emitted plus 3 received in
                // the counters.
                Assert.Equal(5, Ui.Control<DataGridView>(f, "dgvResultados").Rows.Count);
                Assert.Equal("5", Ui.Control<Label>(f, "lblStatTotal").Text);
                Assert.Equal("2", Ui.Control<Label>(f, "lblStatEmitidas").Text);
                Assert.Equal("3", Ui.Control<Label>(f, "lblStatRecibidas").Text);
            });
        }
    
        [Fact]
        public void ExportarExcelGuardaLasFilasDeLaTabla()
        {
            Ui.Ejecutar(() =>
            {
                string carpeta = Ui.TempDir();
                Form1 f = Preparar(carpeta);
                Descargar(f, 1, 0, 0, new DateTime(2026, 10, 1), new DateTime(2026, 11, 30));
                Ui.Control<Button>(f, "btnExportar").PerformClick();

                // The export needs no dialog and writes to carpeta; Single requires exactly one
                // CFDIs_*.csv file there.
                string[] csv = File.ReadAllLines(Directory.GetFiles(carpeta, "CFDIs_*.csv").Single());
                // Three lines are the header plus the two emitted CFDI of the range, because type
                // index 1 asks only for emitted ones.
                Assert.Equal(3, csv.Length);
                // A UTF-8 byte order mark may precede the header, so it is trimmed first; data
                // rows are matched with Contains because their order is not asserted.
                Assert.StartsWith("Direccion,Fecha,Tipo,Uuid,", csv[0].TrimStart('\uFEFF'));
                Assert.Contains(csv, l => l.StartsWith("EMITIDAS,2026-10-12T12:00:00,Ingreso,7A2B3C4D-0001-4E5F-9A0B-1C2D3E4F5A01,"));
                Assert.Contains(csv, l => l.Contains(",7A2B3C4D-0002-4E5F-9A0B-1C2D3E4F5A02,"));
            });
        }

        [Fact]
        public void ReglasQueTerminanSinDescargar()
        {
            Ui.Ejecutar(() =>
            {
                // Contraseña equivocada: el mensaje de la .KEY.
                Form1 f = Preparar(Ui.TempDir(), "equivocada");
                RichTextBox log = Ui.Control<RichTextBox>(f, "rtbConsola");
                Descargar(f, 1, 0, 0, new DateTime(2026, 10, 1), new DateTime(2026, 11, 30));
                Assert.Contains("No fue posible desencriptar la llave .KEY", log.Text);
                Assert.Contains("Error en el proceso", Ui.Dialogos);

                // Recibidos + Cancelados + CFDI: se omite sin solicitud.
                Ui.Control<TextBox>(f, "txtPassword").Text = Ui.Password;
                // Received with cancelled status and a CFDI request is skipped before any request
                // is made, so no IdSolicitud appears in the log of either run so far.
                Descargar(f, 0, 1, 0, new DateTime(2026, 10, 1), new DateTime(2026, 11, 30));
                Assert.Contains("Se omite esta dirección", log.Text);
                Assert.DoesNotContain("IdSolicitud", log.Text);

                // Un rango sin CFDI: Rechazada 5004.
                Descargar(f, 1, 0, 0, new DateTime(2025, 1, 1), new DateTime(2025, 1, 31));
                // The console keeps text from earlier runs, so this checks only that the rejection
                // code for an empty range was added.
                Assert.Contains("Terminó en 'Rechazada'. Código 5004", log.Text);
            });
        }

        [Fact]
        public void MetadataSeGuardaEnSuCarpeta()
        {
            Ui.Ejecutar(() =>
            {
                string carpeta = Ui.TempDir();
                Form1 f = Preparar(carpeta);
                // A metadata request for emitted CFDI writes one file under RFC\EMITIDAS\metadata;
                // Single fails if there are none or several.
                Descargar(f, 1, 2, 1, new DateTime(2026, 10, 1), new DateTime(2026, 11, 30));
                string[] lineas = File.ReadAllLines(Directory.GetFiles(Path.Combine(carpeta, Ui.Rfc, "EMITIDAS", "metadata")).Single());
                Assert.Equal(4, lineas.Length);
                // Fields are separated by '~', and the record for this UUID must end with the
                // field 0.
                Assert.Contains(lineas, l => l.StartsWith("7A2B3C4D-0003-4E5F-9A0B-1C2D3E4F5A03~") && l.EndsWith("~0"));
            });
        }
    }
}
