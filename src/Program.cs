/*
 * Starts the Windows Forms app on a single-threaded apartment thread and runs MainForm until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace CivilizationGame
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new MainForm());
        }
    }
}
