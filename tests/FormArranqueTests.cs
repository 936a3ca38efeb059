/*
 * Checks the licence screen against the local licence server that Ui.ConSat starts. Abrir starts
 * the server, shows the form and waits until pnlCampos is visible before any field is touched.
 * Each test first clears or writes the stored licence through LicenciaStorage, because the form
 * reads it on opening. A rejected or incomplete activation must leave the form open with
 * DialogResult.None and store nothing.
 */
using System.Windows.Forms;
using Xunit;

namespace DescargaMasivaCFDI.Tests
{
    public class FormArranqueTests
    {
        private static FormArranque Abrir()
        {
            Ui.ConSat();
            FormArranque f = new FormArranque();
            f.Show();
            Ui.Esperar(() => Ui.Control<Panel>(f, "pnlCampos").Visible);
            return f;
        }

        [Fact]
        public void ActivarMuestraElRechazoDelServidorYNoGuardaNada()
        {
            Ui.Ejecutar(() =>
            {
                LicenciaStorage.Borrar();
                FormArranque f = Abrir();
                Ui.Control<TextBox>(f, "txtLicencia").Text = "LIC-PRUEBA-0001";
                Ui.Control<TextBox>(f, "txtNombre").Text = "Ana Pérez";
                Ui.Control<TextBox>(f, "txtCorreo").Text = "ana@example.com";
                Ui.Control<TextBox>(f, "txtTelefono").Text = "5555555555";
                Button activar = Ui.Control<Button>(f, "btnActivar");
                activar.PerformClick();
                // The button is disabled while the server call runs and enabled again afterwards,
                // so this waits for the server's answer.
                Ui.Esperar(() => activar.Enabled);

                Assert.StartsWith("LICENCIA_RECHAZADA: ", Ui.Control<Label>(f, "lblMensaje").Text);
                Assert.True(f.Visible);
                Assert.Equal(DialogResult.None, f.DialogResult);
                // Cargar returning null shows the rejected licence was not saved.
                Assert.Null(LicenciaStorage.Cargar());
            });
        }

        [Fact]
        public void ActivarConUnCampoVacioNoLlamaAlServidor()
        {
            Ui.Ejecutar(() =>
            {
                LicenciaStorage.Borrar();
                FormArranque f = Abrir();
                Ui.Control<TextBox>(f, "txtLicencia").Text = "LIC-PRUEBA-0001";
                Button activar = Ui.Control<Button>(f, "btnActivar");
                activar.PerformClick();
                // The button is still enabled right after the click, with no wait, because an
                // empty field stops activation before any request.
                Assert.True(activar.Enabled);
                Assert.Equal("Complete licencia, nombre, correo y teléfono.", Ui.Control<Label>(f, "lblMensaje").Text);
            });
        }

        [Fact]
        public void LaLicenciaGuardadaSeValidaAlAbrirYRechazadaDejaLaPantalla()
        {
            Ui.Ejecutar(() =>
            {
                // The licence is saved before Abrir so the form finds it on opening; finally
                // clears it so later tests start without one.
                LicenciaStorage.Guardar("LIC-GUARDADA-0002");
                try
                {
                    FormArranque f = Abrir();
                    Assert.Equal("LIC-GUARDADA-0002", Ui.Control<TextBox>(f, "txtLicencia").Text);
                    Assert.Contains("no concede licencias", Ui.Control<Label>(f, "lblMensaje").Text);
                    Assert.True(f.Visible);
                    Assert.Equal(DialogResult.None, f.DialogResult);
                }
                finally
                {
                    LicenciaStorage.Borrar();
                }
            });
        }
    }
}
