// Stand-in for the ClickTwice downloader, the native setup program of the ClickTwice library's maker,
// which cannot be had here. It loads a ClickTwice module and makes the downloader's calls in its order,
// with values in the object[] convention, and prints each answer on its own line.
// It downloads nothing and runs no MSI: where msiexec would install, it only creates the install folder.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using ObroVik.Deployment;
using ObroVik.Projects.Common;

namespace ClickTwiceHost
{
    static class Program
    {
        const long INSTALLMESSAGE_ACTIONSTART = 0x08000000;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: ClickTwiceHost.exe <module assembly> <module type> <install folder> [supported apps]");
                return 2;
            }
            Assembly assembly = Assembly.LoadFrom(args[0]);
            ADXClickTwiceModule module = (ADXClickTwiceModule)Activator.CreateInstance(assembly.GetType(args[1], true));
            string folder = Path.GetFullPath(args[2]);
            string supportedApps = args.Length > 3 ? args[3] : string.Empty;
            string productCode = Guid.Empty.ToString("B").ToUpper();
            int lcid = CultureInfo.CurrentCulture.LCID;

            module.SetCulture(lcid);
            Console.WriteLine("SetCulture: " + lcid);

            object[] values = { false };
            module.DoInitialize(AppDomain.CurrentDomain.BaseDirectory, ((IApplicationContext)module).ProductName, productCode,
                string.Empty, assembly.GetName().Version.ToString(), lcid, "user", values);
            if (Cancelled("DoInitialize", values[0]))
                return 1;

            if (Directory.Exists(folder))
            {
                values = new object[] { string.Empty, 0u, false, supportedApps };
                module.DoBeforeUninstall(productCode, folder, values);
                if (Cancelled("DoBeforeUninstall", values))
                    return 1;
            }

            values = new object[] { string.Empty, 0u, false };
            module.DoBeforeInstall(values);
            if (Cancelled("DoBeforeInstall", values))
                return 1;

            Directory.CreateDirectory(folder);
            values = new object[] { 0 };
            module.DoInstallUIAction(0, INSTALLMESSAGE_ACTIONSTART, 0, 0, 0, 0, values);
            Console.WriteLine("DoInstallUIAction Result: " + values[0]);
            module.DoAfterInstall(folder);
            Console.WriteLine("DoAfterInstall: " + folder);
            Console.WriteLine("Installed.");
            return 0;
        }

        // Prints MSIArguments, MSIUILevel and Cancel, and says so when the call cancelled the install.
        static bool Cancelled(string call, object[] values)
        {
            Console.WriteLine(call + " MSIArguments: " + values[0]);
            Console.WriteLine(call + " MSIUILevel: " + values[1]);
            return Cancelled(call, values[2]);
        }

        static bool Cancelled(string call, object cancel)
        {
            Console.WriteLine(call + " Cancel: " + cancel);
            if ((bool)cancel)
                Console.WriteLine("Cancelled by " + call + ".");
            return (bool)cancel;
        }
    }
}
