/*
 * Downloads CFDI packages from the SAT bulk-download service using an e.firma certificate, key and
 * password, and organizes the files on disk. btnIniciar_Click validates the form and builds the
 * request options, then runs ProcesarDireccionAsync for each chosen direction in turn. Each run
 * requests a download, polls verification with growing waits, fetches every package, and unpacks
 * it into folders by RFC, direction and month. Every service call first gets a new token from the
 * shared SatAuthenticator. Parsed XML rows collect in one shared list that MostrarEnGrid binds and
 * totals, and the grid can then be exported to CSV. A plain progress label covers the technical
 * log console, and Ctrl+Shift+L switches between the two.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DescargaMasivaCFDI
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Path of the .CER picked in the dialog. It stays empty until then, and ValidarEntradas
        /// refuses to start while it is empty or the file no longer exists. Every token request
        /// reads it again.
        /// </summary>
        private string _rutaCer = string.Empty;
        /// <summary>
        /// Path of the .KEY picked in the dialog. Like the .CER path, it is checked only for
        /// existence before starting, and it is read again on every token request.
        /// </summary>
        private string _rutaKey = string.Empty;
        /// <summary>
        /// Root folder for all downloads. It is set to the default folder at startup only if that
        /// folder exists, and replaced by the folder dialog. It is also passed to the portal and
        /// administrator windows.
        /// </summary>
        private string _carpetaDestino = string.Empty;

        // Carpeta raíz estándar donde se guardan los XML de forma permanente
        private const string CarpetaXmlPorDefecto = @"C:\MasterCFDI";

        // Verificación: hasta 25 intentos con espera progresiva (15 s a 2 min).
        private const int MaxIntentos = 25;
        /// <summary>
        /// Indexed by attempt number minus one, and clamped to the last entry. Attempts 1–2 wait 15
        /// s, 3–4 wait 30 s, 5–6 wait 60 s, and attempts 7 through 25 wait 120 s each. The worst
        /// case is therefore 210 + 19 × 120 = 2490 s, about 41.5 minutes, per direction.
        /// </summary>
        private static readonly int[] EsperasSegundos = { 15, 15, 30, 30, 60, 60, 120 };

        // Mensaje humano fijo (la consola técnica pasa a estar detrás)
        private Label _lblProgresoUsuario;

        /// <summary>
        /// The designer controls must exist before the defaults are applied, because every default
        /// step below reads or changes them.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            InicializarValoresPorDefecto();
        }

        // ---------------------------------------------------------------
        // INICIO
        // ---------------------------------------------------------------
        private void InicializarValoresPorDefecto()
        {
            // The RFC is never typed by hand. It only comes from the certificate in
            // btnCargarCer_Click.
            txtRfc.ReadOnly = true;
            txtRfc.BackColor = Color.FromArgb(241, 245, 249);

            // The item order is a contract with btnIniciar_Click. Index 0 means received, 1 means
            // issued and 2 means both.
            cmbTipo.Items.Clear();
            cmbTipo.Items.AddRange(new object[] { "Recibidos", "Emitidos", "Ambos" });
            cmbTipo.SelectedIndex = 0;
            cmbTipoSolicitud.SelectedIndex = 0; // CFDI (XML)
            cmbEstado.SelectedIndex = 0; // Vigentes

            DateTime hoy = DateTime.Today;
            // The default range runs from the first day of the current month to today. On the 17th
            // of a month, for example, it covers days 1 through 17.
            dtpFechaInicial.Value = new DateTime(hoy.Year, hoy.Month, 1);
            dtpFechaFinal.Value = hoy;

            // Crear carpeta estándar en disco si no existe
            try
            {
                // A failure to create the folder is swallowed so the form still opens. The Exists
                // check below decides what happens next.
                if (!Directory.Exists(CarpetaXmlPorDefecto))
                    Directory.CreateDirectory(CarpetaXmlPorDefecto);
            }
            catch { /* no bloquear el inicio si no hay permisos */ }

            // The folder is checked again instead of assuming creation worked. If it is still
            // missing, _carpetaDestino stays empty and ValidarEntradas will ask for a folder.
            if (Directory.Exists(CarpetaXmlPorDefecto))
            {
                _carpetaDestino = CarpetaXmlPorDefecto;
                txtCarpetaDescarga.Text = CarpetaXmlPorDefecto;
            }

            Log("Aplicacion lista. Cargue su e.firma y defina los filtros.", Color.Gray);
            if (!string.IsNullOrEmpty(_carpetaDestino))
                Log("Los XML se guardarán en: " + _carpetaDestino, Color.Cyan);

            // Log calls above this point go into the console before AgregarPanelProgreso hides it,
            // so they remain visible when the console is toggled on.
            AgregarBotonPortal();
            AgregarBotonAdministrador();
            FormPortal.IniciarPrecarga(); // calienta WebView2 en 2do plano (apertura instantánea)
            AgregarLeyendasStats();
            AgregarPanelProgreso();
            ConfigurarToggleConsola();
        }

        // ---------------------------------------------------------------
        // UX: leyendas de los KPIs (Total / Importe / Emitidas / Recibidas)
        // ---------------------------------------------------------------
        private void AgregarLeyendasStats()
        {
            // Each caption is placed 16 px above its value label, inside the same stats panel.
            AgregarLeyenda(lblStatTotal, "Total CFDI");
            AgregarLeyenda(lblStatImporte, "Importe");
            AgregarLeyenda(lblStatEmitidas, "Emitidas");
            AgregarLeyenda(lblStatRecibidas, "Recibidas");
        }

        private void AgregarLeyenda(Label valor, string texto)
        {
            // A label with no parent has nowhere to host a caption, so it is skipped.
            if (valor == null || valor.Parent == null) return;
            // Math.Max keeps the caption inside its container. A value label at top 23 gets its
            // caption at 7, while one at top 10 would get it at 0 instead of -6.
            Label leyenda = new Label
            {
                AutoSize = true,
                Text = texto,
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(valor.Left, Math.Max(0, valor.Top - 16)),
                BackColor = Color.Transparent
            };
            valor.Parent.Controls.Add(leyenda);
            leyenda.BringToFront();
        }

        // ---------------------------------------------------------------
        // UX: panel de progreso para usuario final + consola oculta por defecto
        // ---------------------------------------------------------------
        private void AgregarPanelProgreso()
        {
            if (rtbConsola == null || rtbConsola.Parent == null) return;
            // The label copies the console's bounds and parent, so it covers exactly the same
            // area. The console keeps receiving Log text while it is hidden.
            _lblProgresoUsuario = new Label
            {
                Name = "lblProgresoUsuario",
                Text = "Listo para comenzar.\r\nCarga tu e.firma, elige el periodo y pulsa INICIAR DESCARGA.",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Bounds = rtbConsola.Bounds
            };
            rtbConsola.Parent.Controls.Add(_lblProgresoUsuario);
            _lblProgresoUsuario.BringToFront();
            rtbConsola.Visible = false; // modo usuario final por defecto
        }

        private void ConfigurarToggleConsola()
        {
            // Ctrl+Shift+L alterna vista técnica (consola) vs vista usuario final
            KeyPreview = true;
            // KeyPreview lets the form see the shortcut before the focused control does. Setting
            // Handled stops the key from reaching that control.
            KeyDown += (s, e) =>
            {
                if (e.Control && e.Shift && e.KeyCode == Keys.L)
                {
                    // tecnico is true when the console is about to be shown. The progress label
                    // always gets the opposite visibility, so only one of the two is on screen.
                    bool tecnico = !rtbConsola.Visible;
                    rtbConsola.Visible = tecnico;
                    if (_lblProgresoUsuario != null) _lblProgresoUsuario.Visible = !tecnico;
                    if (tecnico) rtbConsola.BringToFront(); else if (_lblProgresoUsuario != null) _lblProgresoUsuario.BringToFront();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// The same message goes to the user-facing label and, in white, to the console log.
        /// </summary>
        private void Estado(string mensaje)
        {
            if (_lblProgresoUsuario != null) _lblProgresoUsuario.Text = mensaje;
            Log(mensaje, Color.White);
        }

        /// <summary>
        /// Builds an auto-sized 8.5 pt Segoe UI label at the given position and color. The caller
        /// must add it to a container.
        /// </summary>
        private Label NuevaCaption(string texto, int x, int y, Color color)
            => new Label
            {
                AutoSize = true,
                Text = texto,
                ForeColor = color,
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(x, y)
            };

        // Botón del header para abrir el Portal SAT (descarga manual)
        private void AgregarBotonPortal()
        {
            // The button is created in code rather than in the designer. BringToFront draws it
            // above the header labels where their areas overlap.
            Button btnPortal = new Button
            {
                Name = "btnPortal",
                Text = "Portal SAT (descarga manual)",
                Size = new Size(220, 32),
                Location = new Point(792, 13),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            btnPortal.FlatAppearance.BorderSize = 0;
            btnPortal.FlatAppearance.MouseOverBackColor = Color.FromArgb(29, 78, 216);
            btnPortal.Click += btnPortal_Click;
            pnlHeader.Controls.Add(btnPortal);
            btnPortal.BringToFront();
        }

        private void btnPortal_Click(object sender, EventArgs e)
        {
            try
            {
                // Each click opens a new non-modal portal window with the current destination
                // folder, which may be empty. Construction failures are reported with a hint about
                // the WebView2 runtime.
                FormPortal p = new FormPortal(_carpetaDestino);
                p.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudo abrir el Portal SAT.\n\nVerifique que esté instalado el 'WebView2 Runtime' " +
                    "(suele venir con Microsoft Edge).\n\nDetalle: " + ex.Message,
                    "Portal SAT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Botón para abrir el Administrador de XML descargados
        private void AgregarBotonAdministrador()
        {
            Button btnAdmin = new Button
            {
                Name = "btnAdmin",
                Text = "Administrar XML",
                Size = new Size(170, 32),
                Location = new Point(614, 13),
                BackColor = Color.FromArgb(71, 85, 105),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            btnAdmin.FlatAppearance.BorderSize = 0;
            btnAdmin.FlatAppearance.MouseOverBackColor = Color.FromArgb(51, 65, 85);
            btnAdmin.Click += btnAdmin_Click;
            pnlHeader.Controls.Add(btnAdmin);
            btnAdmin.BringToFront();
        }

        private void btnAdmin_Click(object sender, EventArgs e)
        {
            try
            {
                // Each click opens a new non-modal administrator window, rooted at the current
                // destination folder.
                FormAdministrador f = new FormAdministrador(_carpetaDestino);
                f.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudo abrir el Administrador.\n\nDetalle: " + ex.Message,
                    "Administrador de XML", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------------------------------------------------------------
        // TABLA DE RESULTADOS (controles construidos en el Diseñador)
        // ---------------------------------------------------------------
        private void MostrarEnGrid(List<CfdiInfo> datos)
        {
            // The old binding is cleared before the new BindingList is attached. The counters
            // below are computed from the same list.
            dgvResultados.DataSource = null;
            dgvResultados.DataSource = new BindingList<CfdiInfo>(datos);

            decimal total = 0;
            int emitidas = 0, recibidas = 0;
            foreach (CfdiInfo c in datos)
            {
                total += c.Total;
                // Only the exact text "EMITIDAS" counts as issued, and every other row counts as
                // received. That text is the etq value passed to ExtraerYOrganizar.
                if (c.Direccion == "EMITIDAS") emitidas++; else recibidas++;
            }

            lblResumen.Text = string.Format("Lista Global — {0} XML", datos.Count);
            lblResumen.ForeColor = Color.FromArgb(30, 41, 59);
            lblStatTotal.Text = datos.Count.ToString("N0");
            // "C2" formats with the current culture's currency symbol and separators.
            lblStatImporte.Text = total.ToString("C2");
            lblStatEmitidas.Text = emitidas.ToString("N0");
            lblStatRecibidas.Text = recibidas.ToString("N0");
        }

        // ---------------------------------------------------------------
        // ARCHIVOS
        // ---------------------------------------------------------------
        private void btnCargarCer_Click(object sender, EventArgs e)
        {
            // Cancelling the dialog keeps the previous path and RFC unchanged.
            if (openFileDialogCer.ShowDialog() != DialogResult.OK) return;
            _rutaCer = openFileDialogCer.FileName;
            txtCerPath.Text = _rutaCer;
            Log("Certificado .CER cargado: " + Path.GetFileName(_rutaCer), Color.Cyan);

            try
            {
                // Only the public certificate is opened, to read its subject. If no RFC is found,
                // or reading throws, the RFC box keeps whatever it held before.
                using (X509Certificate2 cert = new X509Certificate2(_rutaCer))
                {
                    string rfc = ExtraerRfc(cert);
                    if (!string.IsNullOrEmpty(rfc))
                    {
                        txtRfc.Text = rfc;
                        Log("RFC detectado automáticamente: " + rfc, Color.Lime);
                    }
                    else
                    {
                        Log("No se pudo detectar el RFC del certificado. Verifique que el .CER sea de e.firma (FIEL).", Color.Orange);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("No se pudo leer el RFC del .CER: " + ex.Message, Color.Orange);
            }
        }

        private void btnCargarKey_Click(object sender, EventArgs e)
        {
            // The key file is not opened here. Its password and contents are used only when tokens
            // are requested and when the service is created.
            if (openFileDialogKey.ShowDialog() != DialogResult.OK) return;
            _rutaKey = openFileDialogKey.FileName;
            txtKeyPath.Text = _rutaKey;
            Log("Llave .KEY cargada: " + Path.GetFileName(_rutaKey), Color.Cyan);
        }

        private void btnSeleccionarCarpeta_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog.ShowDialog() != DialogResult.OK) return;
            _carpetaDestino = folderBrowserDialog.SelectedPath;
            txtCarpetaDescarga.Text = _carpetaDestino;
            Log("Carpeta de destino: " + _carpetaDestino, Color.Cyan);
        }

        // ---------------------------------------------------------------
        // EXPORTACIÓN
        // ---------------------------------------------------------------
        private void btnExportar_Click(object sender, EventArgs e)
        {
            // The grid does not allow user-added rows, so a zero count means nothing has been
            // bound yet.
            if (dgvResultados.Rows.Count == 0)
            {
                Advertir("No hay datos en la tabla para exportar.");
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Excel (CSV) (*.csv)|*.csv";
                // The suggested name uses a yyyyMMdd_HHmmss timestamp, so repeated exports do not
                // clash by default.
                sfd.FileName = string.Format("CFDIs_{0:yyyyMMdd_HHmmss}.csv", DateTime.Now);
                if (!string.IsNullOrEmpty(_carpetaDestino) && Directory.Exists(_carpetaDestino))
                    sfd.InitialDirectory = _carpetaDestino;

                if (sfd.ShowDialog() != DialogResult.OK) return;

                try
                {
                    // The file is written synchronously on the UI thread. Any I/O failure falls
                    // into the catch block, which both logs it and shows it.
                    ExportarCsv(sfd.FileName);
                    Log("Exportado a: " + sfd.FileName, Color.Lime);
                    DialogResult r = MessageBox.Show(
                        "Exportación completa.\n\n¿Abrir el archivo?",
                        "Listo", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (r == DialogResult.Yes)
                        System.Diagnostics.Process.Start(sfd.FileName);
                }
                catch (Exception ex)
                {
                    Log("Error al exportar: " + ex.Message, Color.Red);
                    MessageBox.Show(ex.Message, "Error al exportar",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Builds one header line and one line per row, using only visible columns in Columns
        /// order. The file is then overwritten as UTF-8 with a byte-order mark.
        /// </summary>
        private void ExportarCsv(string ruta)
        {
            StringBuilder sb = new StringBuilder();

            // Encabezados
            List<string> headers = new List<string>();
            foreach (DataGridViewColumn col in dgvResultados.Columns)
                if (col.Visible) headers.Add(EscaparCsv(col.HeaderText));
            sb.AppendLine(string.Join(",", headers));

            // Filas
            foreach (DataGridViewRow row in dgvResultados.Rows)
            {
                // This is a defensive check for the editing placeholder row.
                if (row.IsNewRow) continue;
                List<string> cells = new List<string>();
                foreach (DataGridViewColumn col in dgvResultados.Columns)
                {
                    if (!col.Visible) continue;
                    // The cell is read by column index, so each value lines up with the header
                    // written for the same column.
                    object val = row.Cells[col.Index].Value;
                    cells.Add(EscaparCsv(val == null ? string.Empty : val.ToString()));
                }
                sb.AppendLine(string.Join(",", cells));
            }

            // BOM UTF-8: para que Excel abra con el encoding correcto
            File.WriteAllText(ruta, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, a quote or a line break, and doubles any
        /// inner quotes. For example, a,b becomes "a,b" and say "x" becomes "say ""x""". Null or
        /// empty input becomes an empty field.
        /// </summary>
        private static string EscaparCsv(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // ---------------------------------------------------------------
        // PROCESO PRINCIPAL
        // ---------------------------------------------------------------
        private async void btnIniciar_Click(object sender, EventArgs e)
        {
            // ValidarEntradas shows its own warning, so this method only stops here.
            if (!ValidarEntradas()) return;

            string rfc = txtRfc.Text.Trim();
            // Any index other than 1, including -1, falls back to CFDI. The state switch below
            // likewise defaults to Vigente.
            string tipoSolicitud = cmbTipoSolicitud.SelectedIndex == 1 ? "Metadata" : "CFDI";
            string estadoComprobante;
            switch (cmbEstado.SelectedIndex)
            {
                case 1: estadoComprobante = "Cancelado"; break;
                case 2: estadoComprobante = "Todos"; break;
                default: estadoComprobante = "Vigente"; break;
            }
            // true means issued and false means received, which is the flag passed to the service
            // and to ProcesarDireccionAsync.
            List<bool> direcciones = new List<bool>();
            switch (cmbTipo.SelectedIndex)
            {
                case 1: direcciones.Add(true); break;                 // Emitidos
                case 2: direcciones.Add(false); direcciones.Add(true); break; // Ambos
                default: direcciones.Add(false); break;              // Recibidos
            }

            // Only the credential and filter panels and the start button are locked while running.
            // The finally block unlocks them even after an error.
            HabilitarControles(false);
            pbProgreso.Style = ProgressBarStyle.Marquee;
            dgvResultados.DataSource = null;
            lblResumen.Text = "Procesando...";
            lblResumen.ForeColor = Color.DimGray;
            lblStatTotal.Text = "0";
            lblStatImporte.Text = "$0.00";
            lblStatEmitidas.Text = "0";
            lblStatRecibidas.Text = "0";
            lblConexion.Text = "Procesando solicitud con el SAT...";
            Estado("Conectando con el SAT...\r\nPreparando tu solicitud de descarga.");

            List<CfdiInfo> resultados = new List<CfdiInfo>();
            Log("------------------------------------------------------------", Color.Gray);
            Log("Iniciando proceso de descarga masiva...", Color.White);
            Log("Tipo: " + tipoSolicitud + "  |  Estado solicitado: " + estadoComprobante, Color.Gray);
            if (tipoSolicitud == "CFDI" && estadoComprobante != "Vigente")
                Log("Nota: el SAT solo entrega el XML de comprobantes CANCELADOS en EMITIDAS. " +
                    "En RECIBIDAS, los cancelados solo existen como Metadata.", Color.Orange);

            // One authenticator serves the whole run. Each call through ObtenerTokenFrescoAsync
            // signs in again with the same credentials.
            SatAuthenticator autenticador = new SatAuthenticator();
            try
            {
                using (SatDescargaService servicio = new SatDescargaService(_rutaCer, _rutaKey, txtPassword.Text))
                {
                    // Directions run one after another, sharing one service and one result list.
                    // With "Ambos", received invoices are processed first and issued ones second,
                    // as the direcciones list is built above.
                    foreach (bool emitidos in direcciones)
                        await ProcesarDireccionAsync(servicio, autenticador, rfc, emitidos,
                            tipoSolicitud, estadoComprobante, resultados);
                }
                // This is reached only when no direction threw an exception. A direction that
                // returned early, for example because it was rejected or timed out, still lets the
                // others run, and the grid shows whatever rows were collected.
                MostrarEnGrid(resultados);
                Estado(string.Format("¡Listo! Se descargaron {0:N0} comprobantes.\r\nGuardados en {1}", resultados.Count, _carpetaDestino));
                Log(string.Format("Proceso finalizado. {0} XML en la tabla.", resultados.Count), Color.White);
                MessageBox.Show(
                    string.Format("Proceso finalizado.\n\nSe cargaron {0} XML en la tabla.\nLos archivos están en:\n{1}",
                        resultados.Count, _carpetaDestino),
                    "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from any direction lands here. Rows collected before the failure
                // are not shown, and the grid stays cleared.
                Log("ERROR: " + ex.Message, Color.Red);
                Estado("Ocurrió un problema durante la descarga.\r\nRevisa tus datos e inténtalo de nuevo.");
                MessageBox.Show(ex.Message, "Error en el proceso",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on both the success and the error path, so the marquee stops and the inputs
                // are usable again.
                pbProgreso.Style = ProgressBarStyle.Blocks;
                HabilitarControles(true);
                lblConexion.Text = "Listo.";
            }
        }

        /// <summary>
        /// Handles one direction from request to extraction. Every early return only logs a
        /// message, leaving the shared result list as it was, and lets the caller move on to the
        /// next direction.
        /// </summary>
        private async Task ProcesarDireccionAsync(SatDescargaService servicio, SatAuthenticator autenticador,
            string rfc, bool emitidos, string tipoSolicitud, string estadoComprobante, List<CfdiInfo> resultados)
        {
            // etq serves as the log tag, the folder name and the direction text stored on each
            // parsed CFDI. It must stay "EMITIDAS" for the counts in MostrarEnGrid.
            string etq = emitidos ? "EMITIDAS" : "RECIBIDAS";
            Log("===== " + etq + " =====", Color.White);

            Estado("Consultando comprobantes " + (emitidos ? "EMITIDOS" : "RECIBIDOS") + " en el SAT...");

            // El SAT no permite XML de recibidos cancelados
            string estado = estadoComprobante;
            if (tipoSolicitud == "CFDI" && !emitidos && estado != "Vigente")
            {
                if (estado == "Cancelado")
                {
                    Log("[" + etq + "] El SAT no entrega el XML de comprobantes RECIBIDOS cancelados " +
                        "(solo están disponibles como Metadata). Se omite esta dirección.", Color.Orange);
                    return;
                }
                Log("[" + etq + "] Para RECIBIDAS el SAT solo entrega XML de vigentes. " +
                    "Se descargan los vigentes; los recibidos cancelados solo existen como Metadata.", Color.Orange);
                estado = "Vigente";
            }

            // A new token is requested before each separate service call: the request, each
            // verification and each package download.
            string token = await ObtenerTokenFrescoAsync(autenticador);

            SolicitudResult sol = await servicio.SolicitarDescargaAsync(
                token, rfc, dtpFechaInicial.Value, dtpFechaFinal.Value,
                tipoSolicitud, emitidos, estado);

            if (!sol.Aceptada)
            {
                // 5002 gets its own explanation. Any other code is logged together with the
                // service's own message.
                if (sol.CodEstatus == "5002")
                    Log("[" + etq + "] Límite del SAT alcanzado (5002): esta MISMA consulta ya se pidió " +
                        "demasiadas veces. Cambia el rango de fechas o espera para reintentar.", Color.Orange);
                else
                    Log("[" + etq + "] Solicitud NO aceptada [" + sol.CodEstatus + "]: " + sol.Mensaje, Color.Red);
                return;
            }
            Log("[" + etq + "] Solicitud aceptada. IdSolicitud: " + sol.IdSolicitud, Color.Lime);

            Estado("Descarga en curso.\r\nSe están descargando sus comprobantes... (Puede demorar unos minutos)");

            VerificacionResult ver = null;
            // Each attempt waits first and verifies second, so even the first check happens 15 s
            // after the request is accepted.
            for (int intento = 1; intento <= MaxIntentos; intento++)
            {
                TimeSpan espera = EsperaParaIntento(intento);
                Log(string.Format("[{0}] Esperando {1:0} s (intento {2}/{3})...", etq, espera.TotalSeconds, intento, MaxIntentos), Color.Gray);
                await Task.Delay(espera);

                token = await ObtenerTokenFrescoAsync(autenticador);

                ver = await servicio.VerificarAsync(token, sol.IdSolicitud, rfc);

                Log(string.Format("[{0}] Estado: {1} | CFDIs: {2} | ", etq, ver.EstadoTexto, ver.NumeroCFDIs) +
                    string.Format("Paquetes: {0} | Código: {1} ", ver.IdsPaquetes.Count, ver.CodigoEstadoSolicitud) +
                    "(" + InterpretarCodigo(ver.CodigoEstadoSolicitud) + ")", Color.Cyan);

                // State 3 ends polling successfully. States 1 and 2 keep polling, and any other
                // value aborts this direction.
                if (ver.EstadoSolicitud == 3) break; // Terminada
                if (ver.EstadoSolicitud != 1 && ver.EstadoSolicitud != 2)
                {
                    Log("[" + etq + "] Terminó en '" + ver.EstadoTexto + "'. Código " + ver.CodigoEstadoSolicitud +
                        ": " + InterpretarCodigo(ver.CodigoEstadoSolicitud), Color.Red);
                    return;
                }
            }

            // Reached when every attempt was used without the state becoming 3.
            if (ver == null || ver.EstadoSolicitud != 3)
            {
                Log("[" + etq + "] Se agotó el tiempo de espera sin que terminara.", Color.Orange);
                return;
            }
            if (ver.IdsPaquetes.Count == 0)
            {
                Log("[" + etq + "] Terminada, pero sin paquetes (0 CFDIs en el rango).", Color.Orange);
                return;
            }

            Log(string.Format("[{0}] Descargando {1} paquete(s)...", etq, ver.IdsPaquetes.Count), Color.Yellow);
            Estado(string.Format("Descargando tus comprobantes {0}...\r\n{1} CFDIs en {2} paquete(s).",
                etq.ToLower(), ver.NumeroCFDIs, ver.IdsPaquetes.Count));

            // The files land under destino\RFC\EMITIDAS or destino\RFC\RECIBIDAS. The RFC is
            // sanitized and upper-cased so it is always a valid folder name.
            string carpetaRfc = Sanear(rfc).ToUpperInvariant();
            string carpetaDir = Path.Combine(_carpetaDestino, carpetaRfc, etq);
            Directory.CreateDirectory(carpetaDir);

            // n is a 1-based package counter, used only for the progress messages.
            int n = 0;
            foreach (string idPaquete in ver.IdsPaquetes)
            {
                n++;
                Estado(string.Format("Descargando paquete {0} de {1} ({2})...\r\nUn momento por favor.",
                    n, ver.IdsPaquetes.Count, etq.ToLower()));

                // A fresh token is obtained per package, because a download of many packages can
                // run long.
                token = await ObtenerTokenFrescoAsync(autenticador);

                byte[] zipBytes = await servicio.DescargarPaqueteAsync(token, idPaquete, rfc);

                // The raw zip is kept next to the extracted files and named after the sanitized
                // package ID. WriteAllBytes overwrites any zip with the same name.
                string rutaZip = Path.Combine(carpetaDir, Sanear(idPaquete) + ".zip");
                File.WriteAllBytes(rutaZip, zipBytes);
                Log(string.Format("[{0}] [{1}/{2}] Paquete guardado: {3} ",
                    etq, n, ver.IdsPaquetes.Count, Path.GetFileName(rutaZip)) +
                    "(" + FormatoTamano(zipBytes.Length) + ")", Color.Lime);

                // Desempaquetar en carpeta aaaa-mm y conservar bytes exactos
                int extraidos = await Task.Run(() => ExtraerYOrganizar(zipBytes, carpetaDir, etq, resultados));
                // The extraction above runs on a worker thread, so the UI stays responsive. That
                // is why ExtraerYOrganizar locks the shared list while adding rows.
                Log(string.Format("[{0}] Extraídos {1} archivo(s), organizados por mes en \\{0}\\AAAA-MM\\", etq, extraidos), Color.Lime);
            }
            Log("[" + etq + "] Descarga completada.", Color.Lime);
        }

        /// <summary>
        /// No token is cached here. The three credentials are read at call time and passed to the
        /// authenticator on every call.
        /// </summary>
        private Task<string> ObtenerTokenFrescoAsync(SatAuthenticator autenticador)
        {
            return autenticador.ObtenerTokenAsync(_rutaCer, _rutaKey, txtPassword.Text);
        }

        // ---------------------------------------------------------------
        // HELPERS
        // ---------------------------------------------------------------
        private bool ValidarEntradas()
        {
            // The checks run in order and the first failure stops the rest, so the user sees one
            // warning at a time.
            if (string.IsNullOrEmpty(_rutaCer) || !File.Exists(_rutaCer))
            { Advertir("Debe cargar un archivo .CER valido."); return false; }
            if (string.IsNullOrEmpty(_rutaKey) || !File.Exists(_rutaKey))
            { Advertir("Debe cargar un archivo .KEY valido."); return false; }
            if (txtPassword.Text.Length == 0)
            { Advertir("Capture la contraseña de su llave privada."); txtPassword.Focus(); return false; }
            // Valid RFCs are 12 or 13 characters long (3 or 4 letters, 6 digits, 3 characters, as
            // in the pattern in ExtraerRfc). Anything shorter means no RFC was detected from the
            // certificate.
            if (txtRfc.Text.Trim().Length < 12)
            { Advertir("No se ha detectado el RFC. Cargue su archivo .CER de la e.firma para obtenerlo automáticamente."); return false; }
            // Only the date parts are compared, so a start and end on the same day is accepted.
            if (dtpFechaInicial.Value.Date > dtpFechaFinal.Value.Date)
            { Advertir("La fecha inicial no puede ser mayor que la fecha final."); return false; }
            if (string.IsNullOrEmpty(_carpetaDestino) || !Directory.Exists(_carpetaDestino))
            { Advertir("Seleccione una carpeta de destino valida."); return false; }
            return true;
        }

        private void HabilitarControles(bool habilitado)
        {
            pnlCred.Enabled = habilitado;
            pnlFiltros.Enabled = habilitado;
            btnIniciar.Enabled = habilitado;
        }

        /// <summary>
        /// Moving the caret to the end makes the color apply only to the new text. Each line is
        /// prefixed with HH:mm:ss, and the console scrolls to show it.
        /// </summary>
        private void Log(string mensaje, Color? color = null)
        {
            rtbConsola.SelectionStart = rtbConsola.TextLength;
            rtbConsola.SelectionColor = color ?? Color.Lime;
            rtbConsola.AppendText(string.Format("[{0:HH:mm:ss}] {1}{2}", DateTime.Now, mensaje, Environment.NewLine));
            rtbConsola.ScrollToCaret();
        }

        /// <summary>
        /// The warning is logged in orange and also shown as a modal box, so it appears even while
        /// the console is hidden.
        /// </summary>
        private void Advertir(string mensaje)
        {
            Log(mensaje, Color.Orange);
            MessageBox.Show(mensaje, "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // RFC viene en el Subject del certificado: "OID.2.5.4.45=RFC..., ..."
        private static string ExtraerRfc(X509Certificate2 cert)
        {
            // Worked trace: a subject containing OID.2.5.4.45=AAA000000AA1 / XYZ captures
            // "AAA000000AA1 / XYZ". Splitting at the slash gives AAA000000AA1, which fully matches
            // the pattern and is returned.
            string subject = cert.Subject;

            // Prioridad 1: OID.2.5.4.45 (RFC estándar en e.firma del SAT)
            Match m = Regex.Match(subject, @"2\.5\.4\.45=([^,]+)");
            // Without the OID, the whole subject becomes the candidate, and only the substring
            // search below can then find an RFC.
            string candidato = m.Success ? m.Groups[1].Value.Trim().Trim('"') : subject;

            // Algunos certificados traen "RFC/CURP" o comillas; nos quedamos con la primera parte válida
            if (candidato.Contains("/")) candidato = candidato.Split('/')[0].Trim();

            // Prioridad 2: regex del RFC de persona moral o física
            if (Regex.IsMatch(candidato, @"^[A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3}$"))
                return candidato.ToUpperInvariant();

            // Fallback: the first RFC-shaped run anywhere in the candidate is used. An empty
            // string means nothing was found, and ValidarEntradas then blocks the start.
            Match cand = Regex.Match(candidato, @"[A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3}");
            return cand.Success ? cand.Value.ToUpperInvariant() : string.Empty;
        }

        // Espera progresiva (en segundos) entre verificaciones
        private static TimeSpan EsperaParaIntento(int intento)
        {
            // For example, attempt 3 reads index 2, which is 30 s, and attempt 20 clamps to index
            // 6, which is 120 s.
            int idx = Math.Min(intento - 1, EsperasSegundos.Length - 1);
            return TimeSpan.FromSeconds(EsperasSegundos[idx]);
        }

        // Códigos StatusRequest del servicio de Verificación
        private static string InterpretarCodigo(string codigo)
        {
            // Only used to annotate log lines. An unknown code reads as not catalogued, and an
            // empty or null code reads as having no code.
            switch (codigo)
            {
                case "5000": return "Solicitud recibida con éxito";
                case "5002": return "Se agotó el número de solicitudes permitidas por periodo";
                case "5003": return "Tope máximo de elementos; reduce el rango de fechas";
                case "5004": return "No se encontró información para esos filtros";
                case "5005": return "Solicitud duplicada: ya pediste estos mismos filtros recientemente";
                default: return string.IsNullOrEmpty(codigo) ? "sin código" : "código no catalogado";
            }
        }


        /// <summary>
        /// Runs on the thread pool, unpacking the zip from memory. Each entry's bytes are written
        /// unchanged, and the number of files written is returned.
        /// </summary>
        private static int ExtraerYOrganizar(byte[] zipBytes, string carpetaDir, string direccion, List<CfdiInfo> resultados)
        {
            int count = 0;
            using (MemoryStream ms = new MemoryStream(zipBytes))
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Directory entries have an empty Name and produce no file.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // carpeta
                    byte[] contenido;
                    using (Stream s = entry.Open())
                    using (MemoryStream buf = new MemoryStream())
                    {
                        s.CopyTo(buf);
                        contenido = buf.ToArray(); // bytes exactos, sin reescribir
                    }

                    string sub;
                    // XML entries are parsed, added to the results and filed by month. Anything
                    // else goes to a metadata subfolder. Path.GetFileName drops folders inside the
                    // zip, so entries with the same name in one target folder overwrite each
                    // other.
                    if (Path.GetExtension(entry.Name).ToLowerInvariant() == ".xml")
                    {
                        CfdiInfo info = CfdiInfo.Parsear(contenido, direccion, Path.GetFileName(entry.Name));
                        lock (resultados) { resultados.Add(info); }
                        sub = info.AnioMes(); // carpeta por mes (aaaa-mm)
                    }
                    else
                    {
                        sub = "metadata";
                    }

                    string destDir = Path.Combine(carpetaDir, sub);
                    Directory.CreateDirectory(destDir);
                    File.WriteAllBytes(Path.Combine(destDir, Path.GetFileName(entry.Name)), contenido);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 5242880 gives "5.0 MB". The
        /// decimal separator follows the current culture.
        /// </summary>
        private static string FormatoTamano(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with an underscore. For example,
        /// "a/b" becomes "a_b", so IDs and RFCs can be used as folder and file names.
        /// </summary>
        private static string Sanear(string nombre)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
            return nombre;
        }
    }
}
