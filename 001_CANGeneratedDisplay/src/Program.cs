using System;
using System.Windows.Forms;

namespace CANGeneratedDisplay
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new GeneratedDisplayForm(args));
            return Environment.ExitCode;
        }
    }
}
