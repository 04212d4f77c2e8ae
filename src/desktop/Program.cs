using System;
using System.Windows.Forms;

namespace HesabdarPC
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
#if NET
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
            Application.Run(new MainForm());
        }
    }
}
