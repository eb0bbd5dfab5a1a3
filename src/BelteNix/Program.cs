/*
 * Runs the main window on an STA thread with visual styles enabled.
 */
using System;
using System.Windows.Forms;

namespace BelteNix;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}
