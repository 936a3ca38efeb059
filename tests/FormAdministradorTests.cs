using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DescargaMasivaCFDI.Tests
{
    public class FormAdministradorTests
    {
        /// <summary>
        /// This is the same data folder the local SAT server serves, so the values parsed here come
        /// from the files downloads deliver.
        /// </summary>
        private static readonly string Cfdi = Path.Combine(Ui.Stubs, "datos", "cfdi");

        /// <summary>Carpeta RFC\RECIBIDAS\2026-10 con dos CFDI y un XML que no lo es; el Administrador con ese mes cargado.</summary>
        private static FormAdministrador Cargar(out string carpeta)
        {
            carpeta = Ui.TempDir();
            string mes = Path.Combine(carpeta, Ui.Rfc, "RECIBIDAS", "2026-10");
            Directory.CreateDirectory(mes);
            foreach (string x in new[] { "recibido-2026-10-05.xml", "recibido-2026-10-20.xml" })
                File.Copy(Path.Combine(Cfdi, x), Path.Combine(mes, x));
            // This file is valid XML without a CFDI root; the grid must still end up with exactly
            // two rows, so loading skips it.
            File.WriteAllText(Path.Combine(mes, "no-es-cfdi.xml"), "<Factura/>");

            FormAdministrador f = new FormAdministrador(carpeta);
            f.Show();
            ListBox rfcs = Ui.Campo<ListBox>(f, "lstRfc");
            // The lists show folder names: only the RFC folder just created, and under it only the
            // one month folder.
            Assert.Equal(new object[] { Ui.Rfc }, rfcs.Items.Cast<object>());
            rfcs.SelectedIndex = 0;
            CheckedListBox meses = Ui.Campo<CheckedListBox>(f, "clbMeses");
            Assert.Equal(new object[] { "2026-10" }, meses.Items.Cast<object>());
            meses.SetItemChecked(0, true);
            Boton(f, "Cargar XML").PerformClick();
            // Any row count above zero ends the wait; tests assert the exact count afterwards.
            Ui.Esperar(() => Ui.Campo<DataGridView>(f, "dgv").Rows.Count > 0);
            return f;
        }

        private static Button Boton(Form f, string texto)
        {
            // EndsWith allows a prefix before the button text; Single fails if two buttons share
            // the ending.
            return Todos(f).OfType<Button>().Single(b => b.Text.EndsWith(texto));
        }

        private static System.Collections.Generic.IEnumerable<Control> Todos(Control c)
        {
            // Returns every descendant depth first, each parent before its children; the recursion
            // ends at controls without children.
            return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Todos(k)));
        }

        [Fact]
        public void CargaLosMesesMarcadosConTotalesYConceptos()
        {
            Ui.Ejecutar(() =>
            {
                string carpeta;
                FormAdministrador f = Cargar(out carpeta);
                DataGridView dgv = Ui.Campo<DataGridView>(f, "dgv");
                Assert.Equal(2, dgv.Rows.Count);
                // Row 0 is the later file, so the grid lists newest first, and the date column
                // formats to the minute.
                Assert.Equal("2026-10-20 16:40", dgv.Rows[0].Cells["colFecha"].FormattedValue);
                Assert.Equal("2", Ui.Campo<Label>(f, "lblTotReg").Text);
                // Expected amounts go through ToString("N2") so the check holds under any current
                // culture. Totals add both files: the later one's total is 9533.33 (parsed below),
                // so the other is 10693.33 − 9533.33 = 1160, and IVA 1760 − 1600 = 160.
                Assert.Equal(11000m.ToString("N2"), Ui.Campo<Label>(f, "lblTotSub").Text);
                Assert.Equal(1760m.ToString("N2"), Ui.Campo<Label>(f, "lblTotIva").Text);
                Assert.Equal(10693.33m.ToString("N2"), Ui.Campo<Label>(f, "lblTotTotal").Text);
                DataGridView conceptos = Ui.Campo<DataGridView>(f, "dgvConceptos");
                // The concepts grid must hold exactly one row after loading, with this
                // description.
                Assert.Equal("Asesoria contable", conceptos.Rows.Cast<DataGridViewRow>().Single().Cells["ccDescripcion"].Value);
            });
        }

        [Fact]
        public void FiltraPorUuidRfcNombreYFolio()
        {
            Ui.Ejecutar(() =>
            {
                string carpeta;
                FormAdministrador f = Cargar(out carpeta);
                TextBox filtro = Ui.Campo<TextBox>(f, "txtFiltro");
                DataGridView dgv = Ui.Campo<DataGridView>(f, "dgv");
                // Each pair is a query and the day of the one file it must leave: part of a UUID
                // in lowercase, part of an RFC in lowercase, part of a name and a folio, so
                // matching ignores case and accepts fragments.
                foreach (string[] q in new[] { new[] { "4c5d-8e9f-0a1b2c3d4e01", "05" }, new[] { "hon850505", "20" },
                                               new[] { "Proveedora del", "05" }, new[] { "2045", "20" } })
                {
                    filtro.Text = q[0];
                    Assert.Equal("recibido-2026-10-" + q[1] + ".xml", dgv.Rows.Cast<DataGridViewRow>().Single().Cells["colArchivo"].Value);
                    // The record counter follows the filter, not the whole loaded set.
                    Assert.Equal("1", Ui.Campo<Label>(f, "lblTotReg").Text);
                }
                filtro.Text = "NADA-QUE-COINCIDA";
                // A query with no match empties the grid instead of showing everything.
                Assert.Equal(0, dgv.Rows.Count);
            });
        }

        [Fact]
        public void AccionesSobreLoCargado()
        {
            Ui.Ejecutar(() =>
            {
                string carpeta;
                FormAdministrador f = Cargar(out carpeta);
                string log = Path.Combine(carpeta, "abiertos.log");
                Environment.SetEnvironmentVariable("ABIERTOS_LOG", log);
                string path = Environment.GetEnvironmentVariable("PATH");
                // Putting stubs\bin first on PATH makes the explorer and browser commands resolve
                // there, and ABIERTOS_LOG names the file that receives each launched command line.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Ui.Stubs, "bin") + Path.PathSeparator + path);
                try
                {
                    Button abrirBase = Boton(f, "Abrir carpeta base");
                    // The base-folder button must lie fully inside the form's client area,
                    // compared by mapping its rectangle through screen coordinates.
                    Assert.True(f.ClientRectangle.Contains(f.RectangleToClient(abrirBase.RectangleToScreen(abrirBase.ClientRectangle))));
                    Boton(f, "Abrir en Edge").PerformClick();
                    abrirBase.PerformClick();
                    // The launches run as separate processes, so the test waits for two log lines
                    // and sorts them, since their order is not fixed; the browser receives the
                    // path of the first grid row, the later file.
                    Ui.Esperar(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
                    Assert.Equal(new[] { "explorer.exe " + carpeta,
                                         "msedge.exe " + Path.Combine(carpeta, Ui.Rfc, "RECIBIDAS", "2026-10", "recibido-2026-10-20.xml") },
                                 File.ReadAllLines(log).OrderBy(l => l));
                }
                finally
                {
                    // PATH is restored in finally so later launches in other tests are not
                    // redirected.
                    Environment.SetEnvironmentVariable("PATH", path);
                }

                Boton(f, "Exportar CSV").PerformClick();
                // The CSV goes to the base folder; three lines are the header plus two records,
                // with the first record in grid order, newest first.
                string[] csv = File.ReadAllLines(Directory.GetFiles(carpeta, "XML_*.csv").Single());
                Assert.Equal(3, csv.Length);
                Assert.StartsWith("Tipo,Fecha,Serie,Folio,UUID,", csv[0].TrimStart('\uFEFF'));
                Assert.StartsWith("Ingreso,2026-10-20 16:40,H,2045,6F1E2A3B-0002-4C5D-8E9F-0A1B2C3D4E02,", csv[1]);

                Boton(f, "Generar PDF").PerformClick();
                // The PDF button only shows a message, whose title is the last dialog Ui answered.
                Assert.Equal("PDF · próximamente", Ui.Dialogos.Last());
            });
        }

        [Fact]
        public void ImpuestosDelComprobanteYArchivosQueNoSonCfdi()
        {
            // Parsear is static and needs no form, so this test runs outside Ui.Ejecutar.
            RegistroXml r = RegistroXml.Parsear(Path.Combine(Cfdi, "recibido-2026-10-20.xml"), "RECIBIDAS");
            Assert.Equal(1600m, r.Iva);
            Assert.Equal(1066.67m, r.IvaRet);
            Assert.Equal(1000m, r.IsrRet);
            Assert.Equal("G03", r.UsoCfdi);
            // This file carries IEPS alongside IVA.
            RegistroXml ieps = RegistroXml.Parsear(Path.Combine(Cfdi, "recibido-2026-11-03.xml"), "RECIBIDAS");
            Assert.Equal(76.8m, ieps.Iva);
            Assert.Equal(38.4m, ieps.Ieps);

            string dir = Ui.TempDir();
            string cwd = Environment.CurrentDirectory;
            // Changing the current directory makes the Windows-style path below resolve inside the
            // temp folder; finally restores it.
            Environment.CurrentDirectory = dir;
            try
            {
                // Carpeta por defecto de Form1, que fuera de Windows es relativa a la carpeta de trabajo.
                Directory.CreateDirectory(@"C:\MasterCFDI");
                File.Copy(Path.Combine(Cfdi, "recibido-2026-10-20.xml"), Path.Combine(@"C:\MasterCFDI", "r.xml"));
                // Parsing must work from the form's default folder name too, giving the same total
                // as the file in the data folder.
                Assert.Equal(9533.33m, RegistroXml.Parsear(Path.Combine(@"C:\MasterCFDI", "r.xml"), "RECIBIDAS").Total);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            File.WriteAllText(Path.Combine(dir, "otro.xml"), "<Factura Total=\"1\"/>");
            File.WriteAllText(Path.Combine(dir, "roto.xml"), "<cfdi:Comprobante");
            // Parsear returns null for XML without a CFDI root and for malformed XML alike,
            // instead of throwing.
            Assert.Null(RegistroXml.Parsear(Path.Combine(dir, "otro.xml"), "RECIBIDAS"));
            Assert.Null(RegistroXml.Parsear(Path.Combine(dir, "roto.xml"), "RECIBIDAS"));
        }
    }
}
