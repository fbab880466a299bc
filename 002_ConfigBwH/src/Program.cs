/*
 * Runs FrmMain until it closes; visual styles and GDI text rendering must be set before any window
 * exists.
 */
using System;
using System.Windows.Forms;

namespace ConfigBwH
{
    static class Program
    {
        /// <summary>
        /// Opens the configuration dialog.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmMain());
        }
    }
}
