/*
 * Licence gate shown before the rest of the program: on load it checks the licence kept by
 * LicenciaStorage with LicenciaCliente and closes with DialogResult.OK at once if the server
 * accepts it. Otherwise it reveals the activation fields. Activar sends the licence and contact
 * data to the server and saves the licence locally on success. Liberar asks the server to revoke
 * the licence in the licence box and erases the local copy when that succeeds. Every server call
 * is wrapped in Ocupado, and results reach the user through Mensaje.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DescargaMasivaCFDI
{
    /// <summary>
    /// Pantalla de licencia al arrancar: valida la licencia guardada y, si no
    /// hay una válida, permite activar este equipo o liberarlo.
    /// Devuelve DialogResult.OK solo con una licencia válida.
    /// </summary>
    public class FormArranque : Form
    {
        /// <summary>
        /// One client object serves all three server calls of the form: validation on load,
        /// activation and revocation.
        /// </summary>
        private readonly LicenciaCliente _cliente = new LicenciaCliente();

        // ---------------- Paleta ----------------
        private readonly Color cSlate    = Color.FromArgb(30, 41, 59);
        private readonly Color cGreen    = Color.FromArgb(34, 197, 94);
        private readonly Color cGreenHv  = Color.FromArgb(22, 163, 74);
        private readonly Color cGris     = Color.FromArgb(71, 85, 105);
        private readonly Color cGrisHv   = Color.FromArgb(51, 65, 85);
        private readonly Color cMuted    = Color.FromArgb(100, 116, 139);
        private readonly Color cRojo     = Color.FromArgb(220, 38, 38);

        // ---------------- Controles ----------------
        private Panel pnlCampos;
        private TextBox txtLicencia, txtNombre, txtCorreo, txtTelefono;
        private Button btnActivar, btnLiberar, btnSalir;
        private Label lblMensaje;

        public FormArranque()
        {
            this.Text = "Licencia · Descarga Masiva CFDI";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(460, 420);
            this.BackColor = Color.FromArgb(241, 245, 249);
            this.Font = new Font("Segoe UI", 9f);
            ConstruirUI();
            // Validation waits for Load so the form is already being shown when DialogResult is
            // set; with a valid stored licence the dialog then closes with OK without any user
            // input.
            this.Load += async (s, e) => await ValidarGuardadaAsync();
        }

        private void ConstruirUI()
        {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = cSlate };
            header.Controls.Add(new Label
            {
                Text = "Descarga Masiva CFDI",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 9)
            });
            header.Controls.Add(new Label
            {
                Text = "Dev Lorderex · Activación de licencia",
                ForeColor = Color.FromArgb(148, 163, 184),
                Font = new Font("Segoe UI", 8.5f),
                AutoSize = true,
                Location = new Point(22, 37)
            });

            // Los campos de activación se muestran solo si no hay licencia válida.
            pnlCampos = new Panel { Name = "pnlCampos", Location = new Point(0, 70), Size = new Size(460, 190), Visible = false };
            // Rows are 44 pixels apart inside pnlCampos, so Teléfono sits at y 132 and ends at
            // 156, within the panel's 190-pixel height; Campo needs pnlCampos to exist already.
            txtLicencia = Campo("txtLicencia", "Licencia", 0);
            txtNombre = Campo("txtNombre", "Nombre", 44);
            txtCorreo = Campo("txtCorreo", "Correo", 88);
            txtTelefono = Campo("txtTelefono", "Teléfono", 132);

            lblMensaje = new Label
            {
                Name = "lblMensaje",
                Location = new Point(20, 266),
                Size = new Size(420, 90),
                ForeColor = cSlate,
                Text = "Verificando licencia..."
            };

            btnActivar = FormAdministrador.CrearBoton("Activar", 20, 130, cGreen, cGreenHv);
            btnLiberar = FormAdministrador.CrearBoton("Liberar este equipo", 160, 150, cGris, cGrisHv);
            btnSalir = FormAdministrador.CrearBoton("Salir", 320, 120, cGris, cGrisHv);
            // All three buttons share one row at y 366, just below lblMensaje, which runs from y
            // 266 to 356.
            foreach (Button b in new[] { btnActivar, btnLiberar, btnSalir }) b.Top = 366;
            btnActivar.Name = "btnActivar";
            btnLiberar.Name = "btnLiberar";
            btnSalir.Name = "btnSalir";
            btnActivar.Click += async (s, e) => await ActivarAsync();
            btnLiberar.Click += async (s, e) => await LiberarAsync();
            // Salir only sets Cancel, which closes the dialog without OK, so the caller gets no
            // valid licence.
            btnSalir.Click += (s, e) => this.DialogResult = DialogResult.Cancel;

            this.Controls.AddRange(new Control[] { header, pnlCampos, lblMensaje, btnActivar, btnLiberar, btnSalir });
        }

        private TextBox Campo(string nombre, string etiqueta, int y)
        {
            pnlCampos.Controls.Add(new Label { Text = etiqueta, AutoSize = true, ForeColor = cMuted, Location = new Point(20, y + 4) });
            TextBox t = new TextBox { Name = nombre, Location = new Point(110, y), Size = new Size(330, 24), BorderStyle = BorderStyle.FixedSingle };
            pnlCampos.Controls.Add(t);
            return t;
        }

        private void Mensaje(string texto, bool error)
        {
            lblMensaje.Text = texto;
            lblMensaje.ForeColor = error ? cRojo : cSlate;
        }

        private void Ocupado(bool ocupado)
        {
            // Disabling every button while a call is awaited keeps a second click from starting
            // another server call on top of the first.
            btnActivar.Enabled = btnLiberar.Enabled = btnSalir.Enabled = !ocupado;
            this.Cursor = ocupado ? Cursors.WaitCursor : Cursors.Default;
        }

        // ============================================================
        // Licencia guardada
        // ============================================================
        private async Task ValidarGuardadaAsync()
        {
            string licencia = LicenciaStorage.Cargar();
            if (!string.IsNullOrEmpty(licencia))
            {
                Ocupado(true);
                LicenciaRespuesta r = await _cliente.ValidarAsync(licencia);
                Ocupado(false);
                if (r.Ok)
                {
                    // A stored licence the server accepts ends the dialog here, and the activation
                    // panel is never shown.
                    this.DialogResult = DialogResult.OK;
                    return;
                }
                // A rejected stored licence is put back in the box so the user can retry
                // activation or free this machine with it, and the server's reason is shown in
                // red.
                txtLicencia.Text = licencia;
                Mensaje(r.Mensaje, true);
            }
            else
            {
                Mensaje("Capture su licencia y sus datos para activar este equipo.", false);
            }
            pnlCampos.Visible = true;
        }

        // ============================================================
        // Activar / liberar
        // ============================================================
        private async Task ActivarAsync()
        {
            // Fields are checked in screen order and focus moves to the first empty one; a field
            // holding only spaces counts as empty.
            foreach (TextBox t in new[] { txtLicencia, txtNombre, txtCorreo, txtTelefono })
            {
                if (t.Text.Trim().Length == 0)
                {
                    Mensaje("Complete licencia, nombre, correo y teléfono.", true);
                    t.Focus();
                    return;
                }
            }

            Ocupado(true);
            Mensaje("Activando...", false);
            // The four values go to the server as typed; only the stored copy of the licence is
            // trimmed below.
            LicenciaRespuesta r = await _cliente.ActivarAsync(txtLicencia.Text, txtNombre.Text, txtCorreo.Text, txtTelefono.Text);
            Ocupado(false);
            if (!r.Ok)
            {
                // Failures put the server's code in front of its text and leave the form open for
                // another try.
                Mensaje(r.Codigo + ": " + r.Mensaje, true);
                return;
            }

            // The licence is saved only after a successful activation, so the next start can
            // validate it without the fields.
            LicenciaStorage.Guardar(txtLicencia.Text.Trim());
            MessageBox.Show(string.Format("Licencia activada.\n\nEquipos: {0} de {1}\nVence: {2}",
                    r.EquiposUsados, r.MaxEquipos, r.Expira),
                "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.DialogResult = DialogResult.OK;
        }

        private async Task LiberarAsync()
        {
            Ocupado(true);
            // Revocation sends whatever the licence box holds, which is the stored licence only
            // when validation on load failed, or else what the user typed.
            LicenciaRespuesta r = await _cliente.RevocarAsync(txtLicencia.Text);
            Ocupado(false);
            // The local copy is erased only if the server revoked; the form stays open in both
            // cases, with the message in red on failure.
            if (r.Ok) LicenciaStorage.Borrar();
            Mensaje(r.Mensaje, !r.Ok);
        }
    }
}
