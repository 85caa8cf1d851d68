/*
 * Starts the WinForms message loop on an STA thread, showing MainForm until closed.
 */
using System;
using System.Windows.Forms;

namespace RFID_Reader_Demo
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
