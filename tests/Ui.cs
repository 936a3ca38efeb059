using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DescargaMasivaCFDI.Tests
{
    /// <summary>
    /// Ayudas de las pruebas: un solo hilo de interfaz para todas, esperas que bombean mensajes,
    /// respuesta a los diálogos modales (como lo haría el usuario) y el sustituto del SAT en marcha.
    /// </summary>
    static class Ui
    {
        private static readonly BlockingCollection<Action> Cola = new BlockingCollection<Action>();

        /// <summary>Títulos de los diálogos modales respondidos durante la prueba en curso.</summary>
        public static readonly List<string> Dialogos = new List<string>();

        public static readonly string Stubs = Raiz();
        public static readonly string Efirma = Path.Combine(Stubs, "datos", "efirma", "DMO800101AB1");
        public const string Rfc = "DMO800101AB1";
        public const string Password = "Prueba1234";

        private static ServidorSat.Servidor _sat;

        static Ui()
        {
            Thread hilo = new Thread(() =>
            {
                // Responde los MessageBox y diálogos de archivo: "No" si lo hay, si no el botón de aceptar.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (!f.Modal || f.GetType().Namespace != "System.Windows.Forms" || !f.Visible) continue;
                        Dialogos.Add(f.Text);
                        Button no = f.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "No");
                        (no ?? (Button)f.AcceptButton).PerformClick();
                    }
                };
                t.Start();
                foreach (Action a in Cola.GetConsumingEnumerable()) a();
            }) { IsBackground = true };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
        }

        private static string Raiz()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs", "datos"))) d = Path.GetDirectoryName(d);
            return Path.Combine(d, "stubs");
        }

        /// <summary>El sustituto del SAT y de licencias, en la dirección de servidores.config.</summary>
        public static void ConSat()
        {
            if (_sat != null) return;
            Uri url = new Uri(ConfigurationManager.AppSettings["UrlSolicita"]);
            _sat = new ServidorSat.Servidor(url.GetLeftPart(UriPartial.Authority) + "/", Path.Combine(Stubs, "datos", "cfdi"), 2);
            _sat.Iniciar();
        }

        /// <summary>Corre la prueba en el hilo de interfaz y cierra las ventanas que deje abiertas.</summary>
        public static void Ejecutar(Action prueba)
        {
            Exception error = null;
            using (ManualResetEventSlim hecho = new ManualResetEventSlim())
            {
                Cola.Add(() =>
                {
                    Dialogos.Clear();
                    try { prueba(); }
                    catch (Exception ex) { error = ex; }
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                    hecho.Set();
                });
                hecho.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Esperar(Func<bool> condicion, int segundos = 10)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            while (!condicion())
            {
                if (DateTime.Now > limite) throw new TimeoutException("La condición no se cumplió en " + segundos + " s.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Control<T>(Control f, string nombre) where T : Control
        {
            return (T)f.Controls.Find(nombre, true).Single();
        }

        public static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "dmcfdi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
