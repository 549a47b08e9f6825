/*
 * Entry point: runs the main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace MidiRemapper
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
