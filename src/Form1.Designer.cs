namespace DescargaMasivaCFDI
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.lblTitulo = new System.Windows.Forms.Label();
            this.lblSubtitulo = new System.Windows.Forms.Label();
            this.lblLicencia = new System.Windows.Forms.Label();
            this.pnlCred = new System.Windows.Forms.Panel();
            this.lblCer = new System.Windows.Forms.Label();
            this.txtCerPath = new System.Windows.Forms.TextBox();
            this.btnCargarCer = new System.Windows.Forms.Button();
            this.lblKey = new System.Windows.Forms.Label();
            this.txtKeyPath = new System.Windows.Forms.TextBox();
            this.btnCargarKey = new System.Windows.Forms.Button();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.hdrCred = new System.Windows.Forms.Label();
            this.hintCred = new System.Windows.Forms.Label();
            this.pnlFiltros = new System.Windows.Forms.Panel();
            this.lblFechaInicial = new System.Windows.Forms.Label();
            this.dtpFechaInicial = new System.Windows.Forms.DateTimePicker();
            this.lblFechaFinal = new System.Windows.Forms.Label();
            this.dtpFechaFinal = new System.Windows.Forms.DateTimePicker();
            this.lblTipo = new System.Windows.Forms.Label();
            this.cmbTipo = new System.Windows.Forms.ComboBox();
            this.lblRfc = new System.Windows.Forms.Label();
            this.txtRfc = new System.Windows.Forms.TextBox();
            this.lblEstado = new System.Windows.Forms.Label();
            this.cmbEstado = new System.Windows.Forms.ComboBox();
            this.lblTipoSolicitud = new System.Windows.Forms.Label();
            this.cmbTipoSolicitud = new System.Windows.Forms.ComboBox();
            this.lblCarpeta = new System.Windows.Forms.Label();
            this.txtCarpetaDescarga = new System.Windows.Forms.TextBox();
            this.btnSeleccionarCarpeta = new System.Windows.Forms.Button();
            this.hdrFil = new System.Windows.Forms.Label();
            this.pnlStats = new System.Windows.Forms.Panel();
            this.lblStatTotal = new System.Windows.Forms.Label();
            this.lblStatImporte = new System.Windows.Forms.Label();
            this.lblStatEmitidas = new System.Windows.Forms.Label();
            this.lblStatRecibidas = new System.Windows.Forms.Label();
            this.pnlStatus = new System.Windows.Forms.Panel();
            this.lblConexion = new System.Windows.Forms.Label();
            this.lblLicenciaFooter = new System.Windows.Forms.Label();
            this.btnIniciar = new System.Windows.Forms.Button();
            this.pbProgreso = new System.Windows.Forms.ProgressBar();
            this.btnExportar = new System.Windows.Forms.Button();
            this.lblResumen = new System.Windows.Forms.Label();
            this.dgvResultados = new System.Windows.Forms.DataGridView();
            this.rtbConsola = new System.Windows.Forms.RichTextBox();
            this.openFileDialogCer = new System.Windows.Forms.OpenFileDialog();
            this.openFileDialogKey = new System.Windows.Forms.OpenFileDialog();
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.pnlHeader.SuspendLayout();
            this.pnlCred.SuspendLayout();
            this.pnlFiltros.SuspendLayout();
            this.pnlStats.SuspendLayout();
            this.pnlStatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvResultados)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlHeader
            // 
            this.pnlHeader.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.pnlHeader.Controls.Add(this.lblTitulo);
            this.pnlHeader.Controls.Add(this.lblSubtitulo);
            this.pnlHeader.Controls.Add(this.lblLicencia);
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(1029, 50);
            this.pnlHeader.TabIndex = 0;
            // 
            // lblTitulo
            // 
            this.lblTitulo.AutoSize = true;
            this.lblTitulo.Font = new System.Drawing.Font("Segoe UI Semibold", 15F, System.Drawing.FontStyle.Bold);
            this.lblTitulo.ForeColor = System.Drawing.Color.White;
            this.lblTitulo.Location = new System.Drawing.Point(15, 7);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Size = new System.Drawing.Size(210, 28);
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "Descarga Masiva CFDI";
            // 
            // lblSubtitulo
            // 
            this.lblSubtitulo.AutoSize = true;
            this.lblSubtitulo.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.lblSubtitulo.ForeColor = System.Drawing.Color.FromArgb(148, 163, 184);
            this.lblSubtitulo.Location = new System.Drawing.Point(17, 32);
            this.lblSubtitulo.Name = "lblSubtitulo";
            this.lblSubtitulo.Size = new System.Drawing.Size(290, 15);
            this.lblSubtitulo.TabIndex = 1;
            this.lblSubtitulo.Text = "Dev Lorderex · Servicio de Descarga Masiva del SAT";
            // 
            // lblLicencia
            // 
            this.lblLicencia.AutoSize = true;
            this.lblLicencia.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F, System.Drawing.FontStyle.Bold);
            this.lblLicencia.ForeColor = System.Drawing.Color.FromArgb(34, 197, 94);
            this.lblLicencia.Location = new System.Drawing.Point(883, 16);
            this.lblLicencia.Name = "lblLicencia";
            this.lblLicencia.Size = new System.Drawing.Size(122, 17);
            this.lblLicencia.TabIndex = 2;
            this.lblLicencia.Text = "● Licencia Activada";
            // 
            // pnlCred
            // 
            this.pnlCred.BackColor = System.Drawing.Color.White;
            this.pnlCred.Controls.Add(this.lblCer);
            this.pnlCred.Controls.Add(this.txtCerPath);
            this.pnlCred.Controls.Add(this.btnCargarCer);
            this.pnlCred.Controls.Add(this.lblKey);
            this.pnlCred.Controls.Add(this.txtKeyPath);
            this.pnlCred.Controls.Add(this.btnCargarKey);
            this.pnlCred.Controls.Add(this.lblPassword);
            this.pnlCred.Controls.Add(this.txtPassword);
            this.pnlCred.Controls.Add(this.hdrCred);
            this.pnlCred.Controls.Add(this.hintCred);
            this.pnlCred.Location = new System.Drawing.Point(10, 61);
            this.pnlCred.Name = "pnlCred";
            this.pnlCred.Size = new System.Drawing.Size(495, 158);
            this.pnlCred.TabIndex = 1;
            // 
            // lblCer
            // 
            this.lblCer.AutoSize = true;
            this.lblCer.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblCer.Location = new System.Drawing.Point(12, 38);
            this.lblCer.Name = "lblCer";
            this.lblCer.Size = new System.Drawing.Size(32, 13);
            this.lblCer.TabIndex = 0;
            this.lblCer.Text = ".CER";
            // 
            // txtCerPath
            // 
            this.txtCerPath.Location = new System.Drawing.Point(60, 36);
            this.txtCerPath.Name = "txtCerPath";
            this.txtCerPath.ReadOnly = true;
            this.txtCerPath.Size = new System.Drawing.Size(318, 20);
            this.txtCerPath.TabIndex = 0;
            // 
            // btnCargarCer
            // 
            this.btnCargarCer.Location = new System.Drawing.Point(386, 35);
            this.btnCargarCer.Name = "btnCargarCer";
            this.btnCargarCer.Size = new System.Drawing.Size(98, 23);
            this.btnCargarCer.TabIndex = 1;
            this.btnCargarCer.Text = "Cargar .CER";
            this.btnCargarCer.UseVisualStyleBackColor = true;
            this.btnCargarCer.Click += new System.EventHandler(this.btnCargarCer_Click);
            // 
            // lblKey
            // 
            this.lblKey.AutoSize = true;
            this.lblKey.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblKey.Location = new System.Drawing.Point(12, 70);
            this.lblKey.Name = "lblKey";
            this.lblKey.Size = new System.Drawing.Size(31, 13);
            this.lblKey.TabIndex = 2;
            this.lblKey.Text = ".KEY";
            // 
            // txtKeyPath
            // 
            this.txtKeyPath.Location = new System.Drawing.Point(60, 68);
            this.txtKeyPath.Name = "txtKeyPath";
            this.txtKeyPath.ReadOnly = true;
            this.txtKeyPath.Size = new System.Drawing.Size(318, 20);
            this.txtKeyPath.TabIndex = 2;
            // 
            // btnCargarKey
            // 
            this.btnCargarKey.Location = new System.Drawing.Point(386, 67);
            this.btnCargarKey.Name = "btnCargarKey";
            this.btnCargarKey.Size = new System.Drawing.Size(98, 23);
            this.btnCargarKey.TabIndex = 3;
            this.btnCargarKey.Text = "Cargar .KEY";
            this.btnCargarKey.UseVisualStyleBackColor = true;
            this.btnCargarKey.Click += new System.EventHandler(this.btnCargarKey_Click);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblPassword.Location = new System.Drawing.Point(12, 102);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(34, 13);
            this.lblPassword.TabIndex = 4;
            this.lblPassword.Text = "Clave";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(60, 100);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '●';
            this.txtPassword.Size = new System.Drawing.Size(215, 20);
            this.txtPassword.TabIndex = 4;
            // 
            // hdrCred
            // 
            this.hdrCred.AutoSize = true;
            this.hdrCred.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F, System.Drawing.FontStyle.Bold);
            this.hdrCred.ForeColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.hdrCred.Location = new System.Drawing.Point(12, 9);
            this.hdrCred.Name = "hdrCred";
            this.hdrCred.Size = new System.Drawing.Size(195, 17);
            this.hdrCred.TabIndex = 5;
            this.hdrCred.Text = "1 · CREDENCIALES e.firma (FIEL)";
            // 
            // hintCred
            // 
            this.hintCred.AutoSize = true;
            this.hintCred.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Italic);
            this.hintCred.ForeColor = System.Drawing.Color.FromArgb(100, 116, 139);
            this.hintCred.Location = new System.Drawing.Point(12, 133);
            this.hintCred.Name = "hintCred";
            this.hintCred.Size = new System.Drawing.Size(255, 13);
            this.hintCred.TabIndex = 6;
            this.hintCred.Text = "El RFC se detecta automáticamente al cargar el .CER.";
            // 
            // pnlFiltros
            // 
            this.pnlFiltros.BackColor = System.Drawing.Color.White;
            this.pnlFiltros.Controls.Add(this.lblFechaInicial);
            this.pnlFiltros.Controls.Add(this.dtpFechaInicial);
            this.pnlFiltros.Controls.Add(this.lblFechaFinal);
            this.pnlFiltros.Controls.Add(this.dtpFechaFinal);
            this.pnlFiltros.Controls.Add(this.lblTipo);
            this.pnlFiltros.Controls.Add(this.cmbTipo);
            this.pnlFiltros.Controls.Add(this.lblRfc);
            this.pnlFiltros.Controls.Add(this.txtRfc);
            this.pnlFiltros.Controls.Add(this.lblEstado);
            this.pnlFiltros.Controls.Add(this.cmbEstado);
            this.pnlFiltros.Controls.Add(this.lblTipoSolicitud);
            this.pnlFiltros.Controls.Add(this.cmbTipoSolicitud);
            this.pnlFiltros.Controls.Add(this.lblCarpeta);
            this.pnlFiltros.Controls.Add(this.txtCarpetaDescarga);
            this.pnlFiltros.Controls.Add(this.btnSeleccionarCarpeta);
            this.pnlFiltros.Controls.Add(this.hdrFil);
            this.pnlFiltros.Location = new System.Drawing.Point(516, 61);
            this.pnlFiltros.Name = "pnlFiltros";
            this.pnlFiltros.Size = new System.Drawing.Size(502, 158);
            this.pnlFiltros.TabIndex = 2;
            // 
            // lblFechaInicial
            // 
            this.lblFechaInicial.AutoSize = true;
            this.lblFechaInicial.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblFechaInicial.Location = new System.Drawing.Point(12, 38);
            this.lblFechaInicial.Name = "lblFechaInicial";
            this.lblFechaInicial.Size = new System.Drawing.Size(34, 13);
            this.lblFechaInicial.TabIndex = 0;
            this.lblFechaInicial.Text = "Inicial";
            // 
            // dtpFechaInicial
            // 
            this.dtpFechaInicial.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpFechaInicial.Location = new System.Drawing.Point(81, 35);
            this.dtpFechaInicial.Name = "dtpFechaInicial";
            this.dtpFechaInicial.Size = new System.Drawing.Size(138, 20);
            this.dtpFechaInicial.TabIndex = 5;
            // 
            // lblFechaFinal
            // 
            this.lblFechaFinal.AutoSize = true;
            this.lblFechaFinal.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblFechaFinal.Location = new System.Drawing.Point(249, 38);
            this.lblFechaFinal.Name = "lblFechaFinal";
            this.lblFechaFinal.Size = new System.Drawing.Size(29, 13);
            this.lblFechaFinal.TabIndex = 6;
            this.lblFechaFinal.Text = "Final";
            // 
            // dtpFechaFinal
            // 
            this.dtpFechaFinal.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpFechaFinal.Location = new System.Drawing.Point(309, 35);
            this.dtpFechaFinal.Name = "dtpFechaFinal";
            this.dtpFechaFinal.Size = new System.Drawing.Size(138, 20);
            this.dtpFechaFinal.TabIndex = 6;
            // 
            // lblTipo
            // 
            this.lblTipo.AutoSize = true;
            this.lblTipo.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblTipo.Location = new System.Drawing.Point(12, 69);
            this.lblTipo.Name = "lblTipo";
            this.lblTipo.Size = new System.Drawing.Size(48, 13);
            this.lblTipo.TabIndex = 7;
            this.lblTipo.Text = "Consulta";
            // 
            // cmbTipo
            // 
            this.cmbTipo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTipo.Location = new System.Drawing.Point(81, 66);
            this.cmbTipo.Name = "cmbTipo";
            this.cmbTipo.Size = new System.Drawing.Size(138, 21);
            this.cmbTipo.TabIndex = 7;
            // 
            // lblRfc
            // 
            this.lblRfc.AutoSize = true;
            this.lblRfc.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblRfc.Location = new System.Drawing.Point(249, 69);
            this.lblRfc.Name = "lblRfc";
            this.lblRfc.Size = new System.Drawing.Size(28, 13);
            this.lblRfc.TabIndex = 8;
            this.lblRfc.Text = "RFC";
            // 
            // txtRfc
            // 
            this.txtRfc.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.txtRfc.Enabled = false;
            this.txtRfc.Location = new System.Drawing.Point(309, 66);
            this.txtRfc.MaxLength = 13;
            this.txtRfc.Name = "txtRfc";
            this.txtRfc.Size = new System.Drawing.Size(138, 20);
            this.txtRfc.TabIndex = 8;
            // 
            // lblEstado
            // 
            this.lblEstado.AutoSize = true;
            this.lblEstado.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblEstado.Location = new System.Drawing.Point(12, 101);
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Size = new System.Drawing.Size(40, 13);
            this.lblEstado.TabIndex = 9;
            this.lblEstado.Text = "Estado";
            // 
            // cmbEstado
            // 
            this.cmbEstado.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbEstado.Items.AddRange(new object[] {
            "Vigentes",
            "Cancelados",
            "Todos"});
            this.cmbEstado.Location = new System.Drawing.Point(81, 97);
            this.cmbEstado.Name = "cmbEstado";
            this.cmbEstado.Size = new System.Drawing.Size(138, 21);
            this.cmbEstado.TabIndex = 9;
            // 
            // lblTipoSolicitud
            // 
            this.lblTipoSolicitud.AutoSize = true;
            this.lblTipoSolicitud.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblTipoSolicitud.Location = new System.Drawing.Point(249, 101);
            this.lblTipoSolicitud.Name = "lblTipoSolicitud";
            this.lblTipoSolicitud.Size = new System.Drawing.Size(56, 13);
            this.lblTipoSolicitud.TabIndex = 10;
            this.lblTipoSolicitud.Text = "Descargar";
            // 
            // cmbTipoSolicitud
            // 
            this.cmbTipoSolicitud.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTipoSolicitud.Items.AddRange(new object[] {
            "CFDI (XML)",
            "Metadata"});
            this.cmbTipoSolicitud.Location = new System.Drawing.Point(309, 97);
            this.cmbTipoSolicitud.Name = "cmbTipoSolicitud";
            this.cmbTipoSolicitud.Size = new System.Drawing.Size(138, 21);
            this.cmbTipoSolicitud.TabIndex = 10;
            // 
            // lblCarpeta
            // 
            this.lblCarpeta.AutoSize = true;
            this.lblCarpeta.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblCarpeta.Location = new System.Drawing.Point(12, 132);
            this.lblCarpeta.Name = "lblCarpeta";
            this.lblCarpeta.Size = new System.Drawing.Size(44, 13);
            this.lblCarpeta.TabIndex = 11;
            this.lblCarpeta.Text = "Carpeta";
            // 
            // txtCarpetaDescarga
            // 
            this.txtCarpetaDescarga.Location = new System.Drawing.Point(81, 128);
            this.txtCarpetaDescarga.Name = "txtCarpetaDescarga";
            this.txtCarpetaDescarga.ReadOnly = true;
            this.txtCarpetaDescarga.Size = new System.Drawing.Size(309, 20);
            this.txtCarpetaDescarga.TabIndex = 11;
            // 
            // btnSeleccionarCarpeta
            // 
            this.btnSeleccionarCarpeta.Location = new System.Drawing.Point(395, 127);
            this.btnSeleccionarCarpeta.Name = "btnSeleccionarCarpeta";
            this.btnSeleccionarCarpeta.Size = new System.Drawing.Size(51, 22);
            this.btnSeleccionarCarpeta.TabIndex = 12;
            this.btnSeleccionarCarpeta.Text = "...";
            this.btnSeleccionarCarpeta.UseVisualStyleBackColor = true;
            this.btnSeleccionarCarpeta.Click += new System.EventHandler(this.btnSeleccionarCarpeta_Click);
            // 
            // hdrFil
            // 
            this.hdrFil.AutoSize = true;
            this.hdrFil.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F, System.Drawing.FontStyle.Bold);
            this.hdrFil.ForeColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.hdrFil.Location = new System.Drawing.Point(12, 9);
            this.hdrFil.Name = "hdrFil";
            this.hdrFil.Size = new System.Drawing.Size(166, 17);
            this.hdrFil.TabIndex = 13;
            this.hdrFil.Text = "2 · FILTROS DE BÚSQUEDA";
            // 
            // pnlStats
            // 
            this.pnlStats.BackColor = System.Drawing.Color.White;
            this.pnlStats.Controls.Add(this.lblStatTotal);
            this.pnlStats.Controls.Add(this.lblStatImporte);
            this.pnlStats.Controls.Add(this.lblStatEmitidas);
            this.pnlStats.Controls.Add(this.lblStatRecibidas);
            this.pnlStats.Location = new System.Drawing.Point(706, 603);
            this.pnlStats.Name = "pnlStats";
            this.pnlStats.Size = new System.Drawing.Size(312, 94);
            this.pnlStats.TabIndex = 18;
            // 
            // lblStatTotal
            // 
            this.lblStatTotal.AutoSize = true;
            this.lblStatTotal.Font = new System.Drawing.Font("Segoe UI Semibold", 15F, System.Drawing.FontStyle.Bold);
            this.lblStatTotal.ForeColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.lblStatTotal.Location = new System.Drawing.Point(12, 23);
            this.lblStatTotal.Name = "lblStatTotal";
            this.lblStatTotal.Size = new System.Drawing.Size(23, 28);
            this.lblStatTotal.TabIndex = 0;
            this.lblStatTotal.Text = "0";
            // 
            // lblStatImporte
            // 
            this.lblStatImporte.AutoSize = true;
            this.lblStatImporte.Font = new System.Drawing.Font("Segoe UI Semibold", 15F, System.Drawing.FontStyle.Bold);
            this.lblStatImporte.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblStatImporte.Location = new System.Drawing.Point(166, 23);
            this.lblStatImporte.Name = "lblStatImporte";
            this.lblStatImporte.Size = new System.Drawing.Size(61, 28);
            this.lblStatImporte.TabIndex = 1;
            this.lblStatImporte.Text = "$0.00";
            // 
            // lblStatEmitidas
            // 
            this.lblStatEmitidas.AutoSize = true;
            this.lblStatEmitidas.Font = new System.Drawing.Font("Segoe UI Semibold", 13F, System.Drawing.FontStyle.Bold);
            this.lblStatEmitidas.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblStatEmitidas.Location = new System.Drawing.Point(12, 64);
            this.lblStatEmitidas.Name = "lblStatEmitidas";
            this.lblStatEmitidas.Size = new System.Drawing.Size(22, 25);
            this.lblStatEmitidas.TabIndex = 2;
            this.lblStatEmitidas.Text = "0";
            // 
            // lblStatRecibidas
            // 
            this.lblStatRecibidas.AutoSize = true;
            this.lblStatRecibidas.Font = new System.Drawing.Font("Segoe UI Semibold", 13F, System.Drawing.FontStyle.Bold);
            this.lblStatRecibidas.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblStatRecibidas.Location = new System.Drawing.Point(166, 64);
            this.lblStatRecibidas.Name = "lblStatRecibidas";
            this.lblStatRecibidas.Size = new System.Drawing.Size(22, 25);
            this.lblStatRecibidas.TabIndex = 3;
            this.lblStatRecibidas.Text = "0";
            // 
            // pnlStatus
            // 
            this.pnlStatus.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.pnlStatus.Controls.Add(this.lblConexion);
            this.pnlStatus.Controls.Add(this.lblLicenciaFooter);
            this.pnlStatus.Location = new System.Drawing.Point(0, 704);
            this.pnlStatus.Name = "pnlStatus";
            this.pnlStatus.Size = new System.Drawing.Size(1029, 19);
            this.pnlStatus.TabIndex = 19;
            // 
            // lblConexion
            // 
            this.lblConexion.AutoSize = true;
            this.lblConexion.ForeColor = System.Drawing.Color.FromArgb(203, 213, 225);
            this.lblConexion.Location = new System.Drawing.Point(10, 3);
            this.lblConexion.Name = "lblConexion";
            this.lblConexion.Size = new System.Drawing.Size(32, 13);
            this.lblConexion.TabIndex = 0;
            this.lblConexion.Text = "Listo.";
            // 
            // lblLicenciaFooter
            // 
            this.lblLicenciaFooter.AutoSize = true;
            this.lblLicenciaFooter.ForeColor = System.Drawing.Color.FromArgb(34, 197, 94);
            this.lblLicenciaFooter.Location = new System.Drawing.Point(866, 3);
            this.lblLicenciaFooter.Name = "lblLicenciaFooter";
            this.lblLicenciaFooter.Size = new System.Drawing.Size(180, 13);
            this.lblLicenciaFooter.TabIndex = 1;
            this.lblLicenciaFooter.Text = "Dev Lorderex · Licencia Activada";
            // 
            // btnIniciar
            // 
            this.btnIniciar.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.btnIniciar.FlatAppearance.BorderSize = 0;
            this.btnIniciar.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(29, 78, 216);
            this.btnIniciar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnIniciar.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold);
            this.btnIniciar.ForeColor = System.Drawing.Color.White;
            this.btnIniciar.Location = new System.Drawing.Point(10, 229);
            this.btnIniciar.Name = "btnIniciar";
            this.btnIniciar.Size = new System.Drawing.Size(495, 38);
            this.btnIniciar.TabIndex = 13;
            this.btnIniciar.Text = "INICIAR DESCARGA";
            this.btnIniciar.UseVisualStyleBackColor = false;
            this.btnIniciar.Click += new System.EventHandler(this.btnIniciar_Click);
            // 
            // pbProgreso
            // 
            this.pbProgreso.Location = new System.Drawing.Point(516, 241);
            this.pbProgreso.Name = "pbProgreso";
            this.pbProgreso.Size = new System.Drawing.Size(403, 14);
            this.pbProgreso.TabIndex = 14;
            // 
            // btnExportar
            // 
            this.btnExportar.BackColor = System.Drawing.Color.White;
            this.btnExportar.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.btnExportar.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(219, 234, 254);
            this.btnExportar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnExportar.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F, System.Drawing.FontStyle.Bold);
            this.btnExportar.ForeColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.btnExportar.Location = new System.Drawing.Point(927, 229);
            this.btnExportar.Name = "btnExportar";
            this.btnExportar.Size = new System.Drawing.Size(91, 38);
            this.btnExportar.TabIndex = 15;
            this.btnExportar.Text = "Exportar Excel";
            this.btnExportar.UseVisualStyleBackColor = false;
            this.btnExportar.Click += new System.EventHandler(this.btnExportar_Click);
            // 
            // lblResumen
            // 
            this.lblResumen.AutoSize = true;
            this.lblResumen.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F, System.Drawing.FontStyle.Bold);
            this.lblResumen.ForeColor = System.Drawing.Color.FromArgb(100, 116, 139);
            this.lblResumen.Location = new System.Drawing.Point(10, 277);
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Size = new System.Drawing.Size(234, 17);
            this.lblResumen.TabIndex = 16;
            this.lblResumen.Text = "Lista Global — sin resultados todavía.";
            // 
            // dgvResultados
            // 
            this.dgvResultados.AllowUserToAddRows = false;
            this.dgvResultados.AllowUserToDeleteRows = false;
            this.dgvResultados.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.dgvResultados.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.dgvResultados.BackgroundColor = System.Drawing.Color.White;
            this.dgvResultados.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dgvResultados.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
            this.dgvResultados.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold);
            dataGridViewCellStyle2.ForeColor = System.Drawing.Color.White;
            dataGridViewCellStyle2.Padding = new System.Windows.Forms.Padding(6, 0, 0, 0);
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.dgvResultados.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.dgvResultados.ColumnHeadersHeight = 34;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            dataGridViewCellStyle3.Padding = new System.Windows.Forms.Padding(6, 0, 0, 0);
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.Color.FromArgb(219, 234, 254);
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvResultados.DefaultCellStyle = dataGridViewCellStyle3;
            this.dgvResultados.EnableHeadersVisualStyles = false;
            this.dgvResultados.GridColor = System.Drawing.Color.FromArgb(226, 232, 240);
            this.dgvResultados.Location = new System.Drawing.Point(10, 298);
            this.dgvResultados.Name = "dgvResultados";
            this.dgvResultados.ReadOnly = true;
            this.dgvResultados.RowHeadersVisible = false;
            this.dgvResultados.RowTemplate.Height = 26;
            this.dgvResultados.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvResultados.Size = new System.Drawing.Size(1008, 295);
            this.dgvResultados.TabIndex = 16;
            // 
            // rtbConsola
            // 
            this.rtbConsola.BackColor = System.Drawing.Color.FromArgb(24, 24, 27);
            this.rtbConsola.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.rtbConsola.Font = new System.Drawing.Font("Consolas", 9.5F);
            this.rtbConsola.ForeColor = System.Drawing.Color.Lime;
            this.rtbConsola.Location = new System.Drawing.Point(10, 603);
            this.rtbConsola.Name = "rtbConsola";
            this.rtbConsola.ReadOnly = true;
            this.rtbConsola.Size = new System.Drawing.Size(686, 94);
            this.rtbConsola.TabIndex = 17;
            this.rtbConsola.Text = "";
            // 
            // openFileDialogCer
            // 
            this.openFileDialogCer.Filter = "Certificado e.firma (*.cer)|*.cer|Todos (*.*)|*.*";
            this.openFileDialogCer.Title = "Seleccione su archivo .CER";
            // 
            // openFileDialogKey
            // 
            this.openFileDialogKey.Filter = "Llave privada e.firma (*.key)|*.key|Todos (*.*)|*.*";
            this.openFileDialogKey.Title = "Seleccione su archivo .KEY";
            // 
            // folderBrowserDialog
            // 
            this.folderBrowserDialog.Description = "Carpeta donde se guardaran los CFDI";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(241, 245, 249);
            this.ClientSize = new System.Drawing.Size(1029, 725);
            this.Controls.Add(this.pnlHeader);
            this.Controls.Add(this.pnlCred);
            this.Controls.Add(this.pnlFiltros);
            this.Controls.Add(this.btnIniciar);
            this.Controls.Add(this.pbProgreso);
            this.Controls.Add(this.btnExportar);
            this.Controls.Add(this.lblResumen);
            this.Controls.Add(this.dgvResultados);
            this.Controls.Add(this.rtbConsola);
            this.Controls.Add(this.pnlStats);
            this.Controls.Add(this.pnlStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Descarga Masiva CFDI SAT - Dev Lorderex";
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            this.pnlCred.ResumeLayout(false);
            this.pnlCred.PerformLayout();
            this.pnlFiltros.ResumeLayout(false);
            this.pnlFiltros.PerformLayout();
            this.pnlStats.ResumeLayout(false);
            this.pnlStats.PerformLayout();
            this.pnlStatus.ResumeLayout(false);
            this.pnlStatus.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvResultados)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel pnlHeader;
        private System.Windows.Forms.Label lblTitulo;
        private System.Windows.Forms.Label lblSubtitulo;
        private System.Windows.Forms.Label lblLicencia;
        private System.Windows.Forms.Panel pnlCred;
        private System.Windows.Forms.Label lblCer;
        private System.Windows.Forms.TextBox txtCerPath;
        private System.Windows.Forms.Button btnCargarCer;
        private System.Windows.Forms.Label lblKey;
        private System.Windows.Forms.TextBox txtKeyPath;
        private System.Windows.Forms.Button btnCargarKey;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Panel pnlFiltros;
        private System.Windows.Forms.Label lblFechaInicial;
        private System.Windows.Forms.DateTimePicker dtpFechaInicial;
        private System.Windows.Forms.Label lblFechaFinal;
        private System.Windows.Forms.DateTimePicker dtpFechaFinal;
        private System.Windows.Forms.Label lblTipo;
        private System.Windows.Forms.ComboBox cmbTipo;
        private System.Windows.Forms.Label lblRfc;
        private System.Windows.Forms.TextBox txtRfc;
        private System.Windows.Forms.Label lblEstado;
        private System.Windows.Forms.ComboBox cmbEstado;
        private System.Windows.Forms.Label lblTipoSolicitud;
        private System.Windows.Forms.ComboBox cmbTipoSolicitud;
        private System.Windows.Forms.Label lblCarpeta;
        private System.Windows.Forms.TextBox txtCarpetaDescarga;
        private System.Windows.Forms.Button btnSeleccionarCarpeta;
        private System.Windows.Forms.Button btnIniciar;
        private System.Windows.Forms.ProgressBar pbProgreso;
        private System.Windows.Forms.Button btnExportar;
        private System.Windows.Forms.Label lblResumen;
        private System.Windows.Forms.DataGridView dgvResultados;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDireccion;
        private System.Windows.Forms.DataGridViewTextBoxColumn colFecha;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTipo;
        private System.Windows.Forms.DataGridViewTextBoxColumn colUuid;
        private System.Windows.Forms.DataGridViewTextBoxColumn colRfcEmisor;
        private System.Windows.Forms.DataGridViewTextBoxColumn colNombreEmisor;
        private System.Windows.Forms.DataGridViewTextBoxColumn colRfcReceptor;
        private System.Windows.Forms.DataGridViewTextBoxColumn colNombreReceptor;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTotal;
        private System.Windows.Forms.DataGridViewTextBoxColumn colMoneda;
        private System.Windows.Forms.DataGridViewTextBoxColumn colArchivo;
        private System.Windows.Forms.RichTextBox rtbConsola;
        private System.Windows.Forms.Panel pnlStats;
        private System.Windows.Forms.Label lblStatTotal;
        private System.Windows.Forms.Label lblStatImporte;
        private System.Windows.Forms.Label lblStatEmitidas;
        private System.Windows.Forms.Label lblStatRecibidas;
        private System.Windows.Forms.Panel pnlStatus;
        private System.Windows.Forms.Label lblConexion;
        private System.Windows.Forms.Label lblLicenciaFooter;
        private System.Windows.Forms.OpenFileDialog openFileDialogCer;
        private System.Windows.Forms.OpenFileDialog openFileDialogKey;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
        private System.Windows.Forms.Label hdrCred;
        private System.Windows.Forms.Label hintCred;
        private System.Windows.Forms.Label hdrFil;
    }
}
