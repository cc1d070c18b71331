/*
 * Enables visual styles and runs MainForm on an STA thread until the window closes.
 */
using System;
using System.Windows.Forms;

namespace Nico2RSSReader
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
