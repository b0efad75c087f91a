/*
 * Runs the main form in a Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace pdf6in
{
    static class Program
    {
        // Точка входа приложения
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
