/*
 * Turns on visual styles and the GDI+ text default, then runs MainForm's message loop until the
 * window closes.
 */
using System;
using System.Windows.Forms;

namespace ChronoTriggerCZ
{
    internal static class Program
    {
        /// <summary>Starts the patcher's main window.</summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
