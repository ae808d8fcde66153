using System;
using System.Windows.Forms;
using Zendatia.Sicolog;
using System.Threading;
using System.Globalization;

namespace obbetia
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // Holding this named mutex for the whole run makes a second launch see createdNew
            // false and exit without opening a window.
            using (new Mutex(true, "{8A6389DA-BF7A-4249-AEE0-5903F5AAD5C4}", out createdNew))
            {
                // Currently, only option that gets specified is "lang", which causes the program to use the language with the specified two-letter language code.
                string[] argv = Environment.GetCommandLineArgs();
                foreach (var arg in argv)
                {
                    // Length above 7 skips a bare "--lang=", and the first match wins.
                    if (arg.Length > 7 && arg.Substring(0, 7) == "--lang=")
                    {
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(arg.Substring(7));
                        break;
                    }
                }

                if (createdNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                }
            }
        }
    }
}
