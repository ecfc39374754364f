/*
 * Turns on visual styles, then runs the message loop on a new MainForm on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace DALVONOR.VoteTool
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
