/*
 * Provides a read-only browser for CFDI XML files already saved under a base folder, which is laid
 * out as RFC folder, then an EMITIDAS/RECIBIDAS folder (singular names are also accepted), then
 * YYYY-MM month folders. When the form loads, the RFC list is filled from that base. Choosing an
 * RFC or switching the type rebuilds the month list. The load button collects the XML paths of the
 * checked months and parses them on a worker thread into _todos. Each change to the search text
 * rebuilds the visible rows from _todos, rebinds the main grid and recomputes the totals, and the
 * current row drives the concepts grid, the external open action and the CSV export.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DescargaMasivaCFDI
{
    /// <summary>
    /// Administrador de XML: explora los CFDI ya descargados por RFC y mes,
    /// los lista en grilla, muestra totales y conceptos, permite abrir en
    /// Edge y exportar el listado a Excel (CSV).
    /// Solo lectura: NO consume el SAT.
    /// </summary>
    public class FormAdministrador : Form
    {
        // ---------------- Estado ----------------
        private string _base;                       // Carpeta base (ej. C:\MasterCFDI)
        /// <summary>
        /// Full result of the newest accepted load, before the text filter is applied.
        /// AplicarFiltro rebuilds the grid from this list, so searching never reads the disk again.
        /// </summary>
        private List<RegistroXml> _todos = new List<RegistroXml>();
        /// <summary>
        /// Increased by each CargarXmlsAsync call that passes validation. A finished background
        /// parse compares the number it captured with this field and drops its result if a newer
        /// load started in the meantime.
        /// </summary>
        private int _carga;                         // Número de la última carga pedida

        // ---------------- Paleta ----------------
        private readonly Color cSlate    = Color.FromArgb(30, 41, 59);
        private readonly Color cAccent   = Color.FromArgb(37, 99, 235);
        private readonly Color cAccHv    = Color.FromArgb(29, 78, 216);
        private readonly Color cGreen    = Color.FromArgb(34, 197, 94);
        private readonly Color cGreenHv  = Color.FromArgb(22, 163, 74);
        private readonly Color cGris     = Color.FromArgb(71, 85, 105);
        private readonly Color cGrisHv   = Color.FromArgb(51, 65, 85);
        private readonly Color cMuted    = Color.FromArgb(100, 116, 139);

        // ---------------- Controles ----------------
        private ListBox lstRfc;
        private RadioButton rbEmitidas, rbRecibidas;
        private CheckedListBox clbMeses;
        private CheckBox chkTodos;
        private TextBox txtFiltro;
        private DataGridView dgv;
        private DataGridView dgvConceptos;
        private Label lblTotReg, lblTotSub, lblTotIva, lblTotTotal, lblEstado;

        /// <summary>
        /// Passing null makes the constructor below fall back to the default base folder.
        /// </summary>
        public FormAdministrador() : this(null) { }

        public FormAdministrador(string carpetaBase)
        {
            // The given folder is used only if it is non-empty and exists when the form is built.
            // Otherwise the fixed default path is used, even if that path is missing too;
            // CargarRfcs then reports the missing folder in the status bar.
            _base = !string.IsNullOrEmpty(carpetaBase) && Directory.Exists(carpetaBase)
                    ? carpetaBase
                    : @"C:\MasterCFDI";

            this.Text = "Administrador de XML · Dev Lorderex";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(1320, 820);
            this.BackColor = Color.FromArgb(241, 245, 249);
            this.Font = new Font("Segoe UI", 9f);
            ConstruirUI();
            // The RFC scan waits for Load so that every control from ConstruirUI, including the
            // status label that shows the result, already exists.
            this.Load += (s, e) => CargarRfcs();
        }

        // ============================================================
        // UI
        // ============================================================
        private void ConstruirUI()
        {
            // ---------- Encabezado ----------
            Panel header = new Panel { Dock = DockStyle.Top, Width = this.ClientSize.Width, Height = 60, BackColor = cSlate };
            Label lblTitle = new Label
            {
                Text = "Administrador de XML",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 9)
            };
            Label lblSub = new Label
            {
                Text = "Dev Lorderex · Consulta tus CFDI descargados",
                ForeColor = Color.FromArgb(148, 163, 184),
                Font = new Font("Segoe UI", 8.5f),
                AutoSize = true,
                Location = new Point(22, 37)
            };
            // CrearBoton always sets Y to 8, so the position is set again here. With the
            // 1320-pixel client width, X = 1320 - 170 = 1150, and the 150-pixel button leaves a
            // 20-pixel right margin. The Right anchor keeps that margin when the form is resized.
            Button btnAbrirBase = CrearBoton("Abrir carpeta base", 0, 150, cAccent, cAccHv);
            btnAbrirBase.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnAbrirBase.Location = new Point(this.ClientSize.Width - 170, 14);
            // Reads _base at click time. AbrirRuta does nothing if the folder does not exist.
            btnAbrirBase.Click += (s, e) => AbrirRuta(_base);

            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSub);
            header.Controls.Add(btnAbrirBase);

            // ---------- Contenedor principal ----------
            Panel contenedor = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(241, 245, 249) };

            // ---------- Panel izquierdo (RFC / mes) ----------
            Panel izq = new Panel
            {
                Dock = DockStyle.Left,
                Width = 250,
                BackColor = Color.White,
                Padding = new Padding(12)
            };

            Label lblRfcTit = Titulo("RFC", 0);
            lstRfc = new ListBox
            {
                Location = new Point(12, 26),
                Size = new Size(224, 150),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9.5f)
            };
            // A new RFC clears and rebuilds the month list, so earlier month checks and the
            // select-all box are reset.
            lstRfc.SelectedIndexChanged += (s, e) => RefrescarMeses();

            Label lblTipoTit = Titulo("Tipo", 184);
            rbRecibidas = new RadioButton { Text = "Recibidas", Location = new Point(14, 210), AutoSize = true, Checked = true };
            rbEmitidas  = new RadioButton { Text = "Emitidas",  Location = new Point(130, 210), AutoSize = true };
            // Both radio buttons are wired so the month list is rebuilt for whichever type ends up
            // checked.
            rbRecibidas.CheckedChanged += (s, e) => RefrescarMeses();
            rbEmitidas.CheckedChanged  += (s, e) => RefrescarMeses();

            Label lblMesTit = Titulo("Meses descargados", 238);
            chkTodos = new CheckBox { Text = "Seleccionar todos", Location = new Point(14, 262), AutoSize = true };
            // Sets every month currently in the list to the box's state. RefrescarMeses clears the
            // list before it resets this box, so the reset has no items to touch.
            chkTodos.CheckedChanged += (s, e) =>
            {
                // clbMeses is assigned just below. The lambda reads the field when the event
                // fires, not when it is created, so this order works.
                for (int i = 0; i < clbMeses.Items.Count; i++) clbMeses.SetItemChecked(i, chkTodos.Checked);
            };
            clbMeses = new CheckedListBox
            {
                Location = new Point(12, 286),
                Size = new Size(224, 250),
                BorderStyle = BorderStyle.FixedSingle,
                CheckOnClick = true,
                Font = new Font("Consolas", 9.5f)
            };

            // The 224-pixel width and X = 12 line the button up with the lists above it.
            Button btnCargar = CrearBoton("🔍  Cargar XML", 0, 224, cGreen, cGreenHv);
            btnCargar.Location = new Point(12, 548);
            btnCargar.Height = 38;
            // An async lambda is used so that load exceptions surface on the UI thread. A second
            // click while a load is running starts a new load; only the newest one is shown.
            btnCargar.Click += async (s, e) => await CargarXmlsAsync();

            Button btnRefrescarRfc = CrearBoton("Actualizar lista de RFC", 0, 224, cGris, cGrisHv);
            btnRefrescarRfc.Location = new Point(12, 592);
            btnRefrescarRfc.Click += (s, e) => CargarRfcs();

            izq.Controls.AddRange(new Control[] { lblRfcTit, lstRfc, lblTipoTit,
                rbRecibidas, rbEmitidas, lblMesTit, chkTodos, clbMeses, btnCargar, btnRefrescarRfc });

            // ---------- Centro ----------
            Panel centro = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(241, 245, 249), Padding = new Padding(10) };

            // Barra de acciones sobre la tabla
            Panel barra = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(241, 245, 249) };
            // The buttons sit at X 8, 166, 324 and 482. Each is 150 pixels wide, leaving an
            // 8-pixel gap between neighbours.
            Button btnEdge = CrearBoton("🌐  Abrir en Edge", 8, 150, cAccent, cAccHv);
            btnEdge.Click += (s, e) => AbrirSeleccionEnEdge();
            Button btnPdf = CrearBoton("📄  Generar PDF", 166, 150, cGris, cGrisHv);
            btnPdf.Click += (s, e) => PdfPendiente();
            Button btnPdfMasivo = CrearBoton("📚  PDF Masivo", 324, 150, cGris, cGrisHv);
            btnPdfMasivo.Click += (s, e) => PdfPendiente();
            Button btnCsv = CrearBoton("⬇  Exportar CSV", 482, 150, cGris, cGrisHv);
            btnCsv.Click += (s, e) => ExportarCsv();

            Label lblBuscar = new Label { Text = "Buscar:", AutoSize = true, ForeColor = cGris, Location = new Point(648, 16) };
            txtFiltro = new TextBox { Location = new Point(700, 12), Size = new Size(240, 24), BorderStyle = BorderStyle.FixedSingle };
            // The filter runs again against the in-memory list on every text change, with no delay
            // or batching.
            txtFiltro.TextChanged += (s, e) => AplicarFiltro();
            Label lblFilNote = new Label { Text = "(UUID, RFC, nombre, folio)", AutoSize = true, ForeColor = cMuted, Location = new Point(948, 16) };

            barra.Controls.AddRange(new Control[] { btnEdge, btnPdf, btnPdfMasivo, btnCsv, lblBuscar, txtFiltro, lblFilNote });

            // Grilla principal
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                AllowUserToResizeRows = false
            };
            // Col writes into the dgv field, so the grid must be assigned before
            // ConfigurarColumnas runs.
            EstiloGrid(dgv);
            ConfigurarColumnas();
            // Keeps the concepts grid in step with the current row. AplicarFiltro also calls
            // MostrarConceptos directly after it rebinds.
            dgv.SelectionChanged += (s, e) => MostrarConceptos();
            // A RowIndex of -1 is the header row, so double-clicking a column header does not try
            // to open a file.
            dgv.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) AbrirSeleccionEnEdge(); };

            // Panel inferior: totales + conceptos
            Panel bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 200,
                BackColor = Color.FromArgb(241, 245, 249),
                Padding = new Padding(0, 8, 0, 0)
            };

            // Totales
            Panel totPanel = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = Color.White, Padding = new Padding(14) };
            // These totals come from the filtered rows passed to ActualizarTotales, not from the
            // whole of _todos.
            Label cap = new Label { Text = "Totales (lo mostrado)", AutoSize = true, ForeColor = cSlate,
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold), Location = new Point(14, 12) };
            // Each value label sits at X 132, and its caption from EtiquetaTotal is added below at
            // the same Y on the left.
            lblTotReg   = FilaTotal("Comprobantes:", 48);
            lblTotSub   = FilaTotal("Suma SubTotal:", 80);
            lblTotIva   = FilaTotal("Suma IVA:", 112);
            lblTotTotal = FilaTotal("Suma Total:", 144);
            lblTotTotal.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            lblTotTotal.ForeColor = cAccent;
            totPanel.Controls.AddRange(new Control[] { cap, EtiquetaTotal("Comprobantes:", 48), lblTotReg,
                EtiquetaTotal("Suma SubTotal:", 80), lblTotSub, EtiquetaTotal("Suma IVA:", 112), lblTotIva,
                EtiquetaTotal("Suma Total:", 144), lblTotTotal });

            // Conceptos
            Panel concPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0) };
            Label concTit = new Label { Text = "Conceptos del XML seleccionado", Dock = DockStyle.Top, Height = 26,
                ForeColor = cSlate, Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold), Padding = new Padding(10, 6, 0, 0), BackColor = Color.White };
            dgvConceptos = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                ReadOnly = true,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            EstiloGrid(dgvConceptos);
            ConfigurarColumnasConceptos();
            // WinForms docks the most recently added control first. Adding the Top title after the
            // Fill grid therefore reserves the title strip before the grid takes the remaining
            // space.
            concPanel.Controls.Add(dgvConceptos);
            concPanel.Controls.Add(concTit);

            bottom.Controls.Add(concPanel);
            bottom.Controls.Add(totPanel);

            // Same docking rule: the Top bar and the Bottom panel are added after the Fill grid,
            // so they are laid out first and the grid fills what is left between them.
            centro.Controls.Add(dgv);
            centro.Controls.Add(barra);
            centro.Controls.Add(bottom);

            contenedor.Controls.Add(centro);
            contenedor.Controls.Add(izq);

            // ---------- Status bar ----------
            Panel status = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = cSlate };
            lblEstado = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(203, 213, 225),
                Font = new Font("Segoe UI", 8.5f), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0),
                Text = "Listo. Elige RFC, tipo y meses; luego pulsa 'Cargar XML'." };
            status.Controls.Add(lblEstado);
            // The Fill container is added before the Bottom status bar and the Top header, so both
            // edge panels are laid out first.
            this.Controls.Add(contenedor);
            this.Controls.Add(status);
            this.Controls.Add(header);
        }

        /// <summary>
        /// Builds a section caption in the accent colour at a fixed X of 12 and the given Y, used
        /// for the left panel headings.
        /// </summary>
        private Label Titulo(string texto, int y)
        {
            return new Label
            {
                Text = texto,
                AutoSize = true,
                ForeColor = cAccent,
                Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
                Location = new Point(12, y)
            };
        }
        /// <summary>
        /// Builds the muted left-hand caption of a totals row. It shares its Y with the value label
        /// from FilaTotal.
        /// </summary>
        private Label EtiquetaTotal(string texto, int y)
        {
            return new Label { Text = texto, AutoSize = true, ForeColor = cMuted, Location = new Point(14, y) };
        }
        /// <summary>
        /// Builds the right-aligned value label of a totals row. With X 132 and width 150 its right
        /// edge is at 282, which fits inside the 300-pixel totals panel. It shows "0" until
        /// ActualizarTotales first runs.
        /// </summary>
        private Label FilaTotal(string texto, int y)
        {
            return new Label
            {
                Text = "0",
                AutoSize = false,
                Size = new Size(150, 20),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = cSlate,
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                Location = new Point(132, y)
            };
        }

        /// <summary>
        /// Builds a flat coloured button whose hover colour comes from FlatAppearance. Y is fixed
        /// at 8, which centres the 32-pixel button in the 48-pixel action bar; callers move it
        /// elsewhere when needed. UseVisualStyleBackColor is false so that BackColor is actually
        /// drawn.
        /// </summary>
        internal static Button CrearBoton(string texto, int x, int ancho, Color fondo, Color hover)
        {
            return new Button
            {
                Text = texto,
                Location = new Point(x, 8),
                Size = new Size(ancho, 32),
                BackColor = fondo,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
                TextAlign = ContentAlignment.MiddleCenter,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = hover }
            };
        }

        /// <summary>
        /// Header colours set here only show because both grids are created with
        /// EnableHeadersVisualStyles set to false. The fixed header height cannot be resized by the
        /// user.
        /// </summary>
        private void EstiloGrid(DataGridView g)
        {
            g.ColumnHeadersDefaultCellStyle.BackColor = cSlate;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            g.ColumnHeadersHeight = 34;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
            g.DefaultCellStyle.SelectionForeColor = cSlate;
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            g.GridColor = Color.FromArgb(226, 232, 240);
            g.RowTemplate.Height = 26;
        }

        /// <summary>
        /// Adds a column to the main grid only. AutoGenerateColumns is off, so prop must match a
        /// RegistroXml property name for the cell to bind. The optional format also controls the
        /// text that ExportarCsv writes.
        /// </summary>
        private void Col(string prop, string header, int ancho, string formato = null, bool money = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn
            {
                DataPropertyName = prop,
                HeaderText = header,
                Width = ancho,
                Name = "col" + prop
            };
            if (formato != null) c.DefaultCellStyle.Format = formato;
            if (money) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgv.Columns.Add(c);
        }

        /// <summary>
        /// The order of these calls sets both the on-screen column order and the CSV column order,
        /// because ExportarCsv walks dgv.Columns in collection order.
        /// </summary>
        private void ConfigurarColumnas()
        {
            Col("Tipo", "Tipo", 80);
            Col("Fecha", "Fecha", 130, "yyyy-MM-dd HH:mm");
            Col("Serie", "Serie", 60);
            Col("Folio", "Folio", 70);
            Col("Uuid", "UUID", 250);
            Col("RfcEmisor", "RFC Emisor", 120);
            Col("NombreEmisor", "Nombre Emisor", 200);
            Col("RfcReceptor", "RFC Receptor", 120);
            Col("NombreReceptor", "Nombre Receptor", 200);
            // N2 uses the current culture. In a culture that groups with commas, 1234.5 shows as
            // 1,234.50, and that display text is what the CSV receives, where Esc then quotes it.
            Col("SubTotal", "SubTotal", 100, "N2", true);
            Col("Descuento", "Descuento", 90, "N2", true);
            Col("Iva", "IVA", 90, "N2", true);
            Col("Ieps", "IEPS", 80, "N2", true);
            Col("IvaRet", "IVA Ret.", 80, "N2", true);
            Col("IsrRet", "ISR Ret.", 80, "N2", true);
            Col("Total", "Total", 110, "N2", true);
            Col("Moneda", "Moneda", 70);
            Col("MetodoPago", "Mét.Pago", 75);
            Col("FormaPago", "Forma", 70);
            Col("UsoCfdi", "Uso CFDI", 75);
            Col("Version", "Ver.", 50);
            Col("Archivo", "Archivo", 220);
        }

        private void ConfigurarColumnasConceptos()
        {
            ColConcepto("Cantidad", "Cantidad", 80, true);
            ColConcepto("Unidad", "Unidad", 110);
            // This column fills the remaining width, so the width argument of 0 has no effect.
            ColConcepto("Descripcion", "Descripción", 0, false, true);
            ColConcepto("ValorUnitario", "V.Unitario", 110, true);
            ColConcepto("Importe", "Importe", 120, true);
        }

        // ============================================================
        // RFC / meses
        // ============================================================
        private void CargarRfcs()
        {
            lstRfc.Items.Clear();
            clbMeses.Items.Clear();
            try
            {
                if (!Directory.Exists(_base))
                {
                    Estado("No existe la carpeta base: " + _base);
                    return;
                }

                // Sorted by full path. All paths share the same base prefix, so this is
                // effectively an order by folder name.
                foreach (string dir in Directory.GetDirectories(_base).OrderBy(d => d))
                {
                    // The folder name is used as the RFC as it is, without checking its format. A
                    // folder is listed only if it has at least one of the type subfolders.
                    string rfc = Path.GetFileName(dir);
                    // Solo listar RFC que tengan carpeta de Emitidas o Recibidas
                    if (CarpetasTipo(rfc, true).Any(Directory.Exists) ||
                        CarpetasTipo(rfc, false).Any(Directory.Exists))
                        lstRfc.Items.Add(rfc);
                }

                Estado(lstRfc.Items.Count > 0
                    ? $"{lstRfc.Items.Count} RFC encontrados en {_base}."
                    : $"No hay RFC con XML en {_base}. Descarga primero desde la pantalla principal.");
            }
            catch (Exception ex)
            {
                // An I/O error stops the scan part way, so the RFC list may hold only the folders
                // read before the error.
                Estado("Error al leer RFC: " + ex.Message);
            }
        }

        /// <summary>Carpetas candidatas de un RFC según el tipo elegido (acepta singular y plural).</summary>
        private IEnumerable<string> CarpetasTipo(string rfc, bool emitidas)
        {
            // Both the plural and the singular name are returned. Callers check each one
            // separately, so files in either folder are included.
            string[] nombres = emitidas
                ? new[] { "EMITIDAS", "EMITIDA" }
                : new[] { "RECIBIDAS", "RECIBIDA" };
            // Lazy enumeration: no disk access happens here. Existence is checked by each caller.
            foreach (string n in nombres)
                yield return Path.Combine(_base, rfc, n);
        }

        private void RefrescarMeses()
        {
            clbMeses.Items.Clear();
            // Resets the select-all box so it does not look checked against a list that was just
            // rebuilt.
            chkTodos.Checked = false;
            if (lstRfc.SelectedItem == null) return;

            string rfc = lstRfc.SelectedItem.ToString();
            bool emitidas = rbEmitidas.Checked;

            // Todos los meses AAAA-MM distintos donde exista ALGÚN XML en esa carpeta
            SortedSet<string> meses = new SortedSet<string>(StringComparer.Ordinal);
            // The sorted set removes duplicates, so a month that exists under both the plural and
            // singular folder appears once. Ordinal comparison sorts YYYY-MM strings in date
            // order.
            foreach (string carpeta in CarpetasTipo(rfc, emitidas))
            {
                if (!Directory.Exists(carpeta)) continue;
                foreach (string mes in Directory.GetDirectories(carpeta))
                {
                    string nom = Path.GetFileName(mes);
                    // The pattern checks only the shape of four digits, a dash and two digits, so
                    // a name such as 2024-13 would still pass. Only *.xml files directly inside
                    // the month folder count, and Any stops at the first file found.
                    if (Regex.IsMatch(nom, @"^\d{4}-\d{2}$") &&
                        Directory.EnumerateFiles(mes, "*.xml").Any())
                        meses.Add(nom);
                }
            }
            // Más reciente primero
            foreach (string m in meses.Reverse()) clbMeses.Items.Add(m);

            // Reports the month count for the chosen RFC and type, or that none were found.
            Estado(meses.Count > 0
                ? $"{rfc} · {(emitidas ? "Emitidas" : "Recibidas")}: {meses.Count} mes(es) con XML."
                : $"{rfc} · {(emitidas ? "Emitidas" : "Recibidas")}: sin XML descargados.");
        }

        // ============================================================
        // Carga de XML
        // ============================================================
        private async Task CargarXmlsAsync()
        {
            if (lstRfc.SelectedItem == null) { Estado("Selecciona un RFC."); return; }
            // The month items were added as strings, so the cast cannot fail for items filled by
            // RefrescarMeses.
            List<string> mesesSel = clbMeses.CheckedItems.Cast<string>().ToList();
            if (mesesSel.Count == 0) { Estado("Marca al menos un mes."); return; }

            string rfc = lstRfc.SelectedItem.ToString();
            bool emitidas = rbEmitidas.Checked;
            // Always the plural label, even for files read from a singular-named folder. It is the
            // value given to Parsear and shown in the status message.
            string direccion = emitidas ? "EMITIDAS" : "RECIBIDAS";
            // Captured before the await so that the check after the parse can tell whether a newer
            // load has started.
            int carga = ++_carga;
            Estado("Leyendo XML...");
            this.Cursor = Cursors.WaitCursor;

            // Archivos XML de los meses marcados; el parseo corre en segundo plano
            List<string> archivos = new List<string>();
            // File paths are gathered on the UI thread before the background task starts. For each
            // month, files from both folder variants are combined into one list.
            foreach (string carpeta in CarpetasTipo(rfc, emitidas))
            {
                if (!Directory.Exists(carpeta)) continue;
                foreach (string mes in mesesSel)
                {
                    string ruta = Path.Combine(carpeta, mes);
                    if (Directory.Exists(ruta))
                        archivos.AddRange(Directory.GetFiles(ruta, "*.xml"));
                }
            }

            // Parsing runs on a thread-pool thread. The archivos list is complete before the task
            // starts and the UI thread does not touch it again. The await continues on the UI
            // thread, so the grid is updated there.
            List<RegistroXml> cargados = await Task.Run(() =>
            {
                List<RegistroXml> lista = new List<RegistroXml>(archivos.Count);
                foreach (string f in archivos)
                {
                    // A null result from Parsear is skipped, so the loaded count can be lower than
                    // the number of files found.
                    RegistroXml r = RegistroXml.Parsear(f, direccion);
                    if (r != null) lista.Add(r);
                }
                // Más recientes primero
                return lista.OrderByDescending(x => x.Fecha).ToList();
            });

            // Una carga pedida después de esta ya la reemplaza: su resultado es el que se muestra.
            if (carga != _carga) return;
            // Only the newest load replaces the data. An older one that finishes late returns
            // above without touching _todos.
            _todos = cargados;
            this.Cursor = Cursors.Default;
            // Re-applies the current search text to the new data, so an existing filter stays in
            // effect after a reload.
            AplicarFiltro();
            Estado($"{_todos.Count} XML cargados de {rfc} · {direccion} ({mesesSel.Count} mes/es).");
        }

        // ============================================================
        // Filtro local (sin re-consultar el SAT)
        // ============================================================
        private void AplicarFiltro()
        {
            // Matching ignores case because both sides are upper-cased with the invariant culture.
            // Text that is empty or only whitespace shows every loaded row.
            string q = (txtFiltro.Text ?? "").Trim().ToUpperInvariant();
            IEnumerable<RegistroXml> vista = _todos;
            if (q.Length > 0)
            {
                // Substring match on any of six fields; for example, "ABC" matches an RFC of
                // "XABC010101". A null field is treated as an empty string.
                vista = _todos.Where(r =>
                       (r.Uuid ?? "").ToUpperInvariant().Contains(q)
                    || (r.RfcEmisor ?? "").ToUpperInvariant().Contains(q)
                    || (r.RfcReceptor ?? "").ToUpperInvariant().Contains(q)
                    || (r.NombreEmisor ?? "").ToUpperInvariant().Contains(q)
                    || (r.NombreReceptor ?? "").ToUpperInvariant().Contains(q)
                    || (r.Folio ?? "").ToUpperInvariant().Contains(q));
            }
            // Built once so the grid and the totals work from exactly the same rows.
            List<RegistroXml> datos = vista.ToList();
            // A new BindingList is bound on each filter pass, so the grid shows a fresh list and
            // the current row follows the new data.
            dgv.DataSource = new BindingList<RegistroXml>(datos);
            ActualizarTotales(datos);
            MostrarConceptos();
        }

        /// <summary>
        /// Counts are formatted without decimals and the sums with two, using the current culture's
        /// separators.
        /// </summary>
        private void ActualizarTotales(List<RegistroXml> datos)
        {
            lblTotReg.Text = datos.Count.ToString("N0");
            lblTotSub.Text = datos.Sum(d => d.SubTotal).ToString("N2");
            lblTotIva.Text = datos.Sum(d => d.Iva).ToString("N2");
            lblTotTotal.Text = datos.Sum(d => d.Total).ToString("N2");
        }

        private void MostrarConceptos()
        {
            // With no current row, an empty list is bound so that the concepts grid clears instead
            // of keeping the previous XML's items.
            RegistroXml act = FilaActual();
            dgvConceptos.DataSource = act != null
                ? new BindingList<ConceptoXml>(act.Conceptos)
                : new BindingList<ConceptoXml>(new List<ConceptoXml>());
        }

        private RegistroXml FilaActual()
        {
            // Returns the record bound to the current row. It returns null when there is no
            // current row or when the bound item is not a RegistroXml.
            if (dgv.CurrentRow != null && dgv.CurrentRow.DataBoundItem is RegistroXml r) return r;
            return null;
        }

        // ============================================================
        // Acciones de lectura local
        // ============================================================
        private void AbrirSeleccionEnEdge()
        {
            // The file's existence is checked again here because it may have been moved or deleted
            // after it was loaded.
            RegistroXml r = FilaActual();
            if (r == null) { Estado("Selecciona una fila primero."); return; }
            if (!File.Exists(r.Ruta)) { Estado("El archivo ya no existe: " + r.Ruta); return; }
            AbrirEnEdge(r.Ruta);
        }

        private void AbrirEnEdge(string ruta)
        {
            try
            {
                // Intento abrir el XML en Edge
                Process.Start(new ProcessStartInfo("msedge.exe", "\"" + ruta + "\"") { UseShellExecute = true });
                // The status message reports only that the process was started. It does not
                // confirm that the file actually opened.
                Estado("Abriendo en Edge: " + Path.GetFileName(ruta));
            }
            catch
            {
                // Fallback: aplicación predeterminada de XML
                try
                {
                    // Any failure to start the browser falls back to the shell's default handler
                    // for the file.
                    Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
                    Estado("Abierto con la aplicación predeterminada: " + Path.GetFileName(ruta));
                }
                catch (Exception ex)
                {
                    Estado("No se pudo abrir: " + ex.Message);
                }
            }
        }

        private void AbrirRuta(string ruta)
        {
            // Opens the folder in Explorer. Any exception is ignored, so a failure leaves no
            // status message.
            try { if (Directory.Exists(ruta)) Process.Start("explorer.exe", ruta); }
            catch { }
        }

        private void PdfPendiente()
        {
            MessageBox.Show("La generación de PDF estará disponible muy pronto.\n\nEn una actualización se recibirá",
                "PDF · próximamente", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ============================================================
        // Exportar lo mostrado a CSV (Excel)
        // ============================================================
        private void ExportarCsv()
        {
            // New-row editing is disabled, so a count of 0 means nothing is loaded or the filter
            // matched no rows.
            if (dgv.Rows.Count == 0) { Estado("No hay datos para exportar."); return; }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Excel (CSV) (*.csv)|*.csv";
                // The default file name includes the current date and time down to the second, so
                // repeated exports do not suggest the same name.
                sfd.FileName = $"XML_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                if (Directory.Exists(_base)) sfd.InitialDirectory = _base;
                if (sfd.ShowDialog() != DialogResult.OK) return;

                try
                {
                    StringBuilder sb = new StringBuilder();
                    // Only visible columns are exported, in collection order, so the header line
                    // and every data line have the same number of fields.
                    List<DataGridViewColumn> cols = dgv.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
                    sb.AppendLine(string.Join(",", cols.Select(c => Esc(c.HeaderText))));
                    foreach (DataGridViewRow row in dgv.Rows)
                    {
                        if (row.IsNewRow) continue;
                        // FormattedValue is the display text, so the CSV holds the same formatted
                        // dates and amounts shown on screen, not the raw values.
                        sb.AppendLine(string.Join(",", cols.Select(c => Esc(row.Cells[c.Index].FormattedValue?.ToString() ?? ""))));
                    }
                    // UTF8Encoding(true) writes a byte-order mark, which lets Excel read the file
                    // as UTF-8 and show accented names correctly.
                    File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
                    Estado("Exportado: " + sfd.FileName);
                    // The export is already saved when this question is shown. Answering No leaves
                    // the file on disk.
                    if (MessageBox.Show("Exportación completa.\n\n¿Abrir el archivo?", "Listo",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Estado("Error al exportar: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, a quote or a line break, and doubles any
        /// inner quotes. For example, A "B", C becomes "A ""B"", C". Null or empty input becomes an
        /// empty field.
        /// </summary>
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        private void Estado(string txt)
        {
            // When called from another thread, the text change is posted to the UI thread with
            // BeginInvoke and applied later. On the UI thread it is set at once.
            if (lblEstado.InvokeRequired) lblEstado.BeginInvoke(new Action(() => lblEstado.Text = txt));
            else lblEstado.Text = txt;
        }

        /// <summary>
        /// Same column builder as Col, but for the concepts grid. Money columns get N2 and right
        /// alignment, and a fill column takes the leftover width instead of a fixed width.
        /// </summary>
        private void ColConcepto(string prop, string header, int ancho, bool money = false, bool fill = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn
            {
                DataPropertyName = prop,
                HeaderText = header,
                Name = "cc" + prop
            };
            // In Fill mode the width argument is ignored, so callers pass 0.
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            else c.Width = ancho;
            if (money)
            {
                c.DefaultCellStyle.Format = "N2";
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            dgvConceptos.Columns.Add(c);
        }
    }
}
