using System;
using System.Windows.Forms;

namespace FillOnce
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // With --selftest the program prints what SelfTest.Run returns and exits without
            // opening a window.
            if (args.Length > 0 && args[0] == "--selftest") { Console.Write(SelfTest.Run()); return; }
            Native.SetProcessDPIAware();
            Application.EnableVisualStyles();
            // This has to run before the first window is created, or WinForms throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
