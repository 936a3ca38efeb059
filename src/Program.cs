/*
 * Shows FormArranque as a modal gate. Form1 runs only if that dialog closes with OK; otherwise
 * Main returns and the process ends.
 */
using System;
using System.Windows.Forms;

namespace DescargaMasivaCFDI
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (FormArranque arranque = new FormArranque())
            {
                if (arranque.ShowDialog() != DialogResult.OK)
                    return;
            }

            Application.Run(new Form1());
        }
    }
}
