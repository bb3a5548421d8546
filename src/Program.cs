/*
 * Enables visual styles and runs MainWindow on an STA thread until the window closes.
 */
using System;
using System.Windows.Forms;

namespace CS_Unify_Bolt_Holes_ML103
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainWindow());
        }
    }
}
