/*
 * Runs MainForm on an STA thread and returns when that window is closed.
 */
using System;
using System.Windows.Forms;

namespace PollerUI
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
