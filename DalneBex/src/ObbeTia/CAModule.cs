/*
 * Hooks the ObroVik click-twice installer events to run custom steps around the add-in's MSI
 * install. Before installing, it shows a license dialog and, if that is accepted, repeats a
 * warning dialog for as long as winword processes are running. Refusing either one cancels the
 * install. Both the install and uninstall handlers pass CLICKTWICEMODULE=1 as the MSI arguments.
 * After installing, it removes a duplicated msi block from the adxloader manifest in the install
 * folder, then starts Word or attaches to an instance already running. Word is driven through
 * late-bound COM calls made by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ObroVik.Deployment;
using DalneBex;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DalneBex.Dialog;
using System.Threading;

namespace ObbeTia
{
    [ComVisible(true)]
    public class CAModule : ADXClickTwiceModule
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// A semicolon-separated list of host names read by GetRunningHostApplications. Only Word
        /// is listed here.
        /// </summary>
        private string supportedApps = "Word";

        /// <summary>
        /// Designer components are disposed only when called from Dispose, not from a finalizer.
        /// The base class then releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Names the module and wires the five installer events to the handlers below. Both
        /// constructors call this, so the handlers are attached whichever constructor is used.
        /// </summary>
        private void InitializeComponent()
        {
            #region Component Designer generated code
            base.ModuleName = "CAModule";
            base.OnInitialize += new ObroVik.Deployment.ADXClickTwiceInitialize_EventHandler(this.CAModule_OnInitialize);
            base.OnBeforeUninstall += new ObroVik.Deployment.ADXClickTwiceBeforeUninstall_EventHandler(CAModule_OnBeforeUninstall);
            base.OnBeforeInstall += new ObroVik.Deployment.ADXClickTwiceBeforeInstall_EventHandler(CAModule_OnBeforeInstall);
            base.OnAfterInstall += new ObroVik.Deployment.ADXClickTwiceAfterInstall_EventHandler(CAModule_OnAfterInstall);
            base.OnInstallUIAction += new ObroVik.Deployment.ADXClickTwiceInstallUIAction_EventHandler(CAModule_OnInstallUIAction);
            #endregion
        }

        public CAModule()
            : base()
        {
            InitializeComponent();
        }

        public CAModule(IntPtr parentWindowHandle): base (parentWindowHandle)
        {
            InitializeComponent();
        }

        void CAModule_OnInstallUIAction(object sender, ADXClickTwiceInstallUIActionEventArgs e)
        {
            // Logs each installer UI message with the same trace prefix as the other handlers.
            Trace.WriteLine("@@@ sydatia." + e.Message);
        }

        void CAModule_OnAfterInstall(object sender, ADXClickTwiceAfterInstallEventArgs e)
        {
            Trace.WriteLine("@@@ sydatia.CAModule_OnAfterInstall");
            // Runs once the files are in place. The manifest in the install location is cleaned up
            // first, then Word is started or attached to.
            removeDoubleMSI(e.InstallLocation);
            openWord();
        }

        void CAModule_OnBeforeInstall(object sender, ADXClickTwiceBeforeInstallEventArgs e)
        {
            Trace.WriteLine("@@@ sydatia.CAModule_OnBeforeInstall");

            //Get license terms and agree
            e.Cancel = !getLicenseAgree();
            // Cancel is true when the license is refused. Only an accepted license goes on to the
            // Word check, and a true result from that check means the user declined to close Word.
            if (!e.Cancel)
            {
                e.Cancel = waitWhileWordClosed();
            }
            // The UI level and the arguments are set on every path, including a cancelled install.
            e.MSIUILevel = ADXMsiInstallUILevel.ADXmuiProgressOnly;
            e.MSIArguments = "CLICKTWICEMODULE=1";//If MSIArguments will not contain CLICKTWICEMODULE=1 parameter, 
            //ObroVik Deployment Components interpret this as failure (ObroVik Click Twice framework module was not detected in the .msi archive.).
        }

        /// <summary>
        /// Matches on the exact LCID or on the neutral LCID of the parent culture, so regional
        /// variants of a listed language also match. Any other culture gets the final default text.
        /// </summary>
        private string getLocalizedMessageError()
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            Trace.WriteLine("culture.LCID = " + culture.LCID.ToString());
            if (culture.LCID == 0x0413 || (culture.Parent != null && culture.Parent.LCID == 0x0013))//Dutch
            {
                return "Microsoft Word is not steeds actief op uw machine.\n\nGelieve  Microsoft Word af te sluiten zodat de update kan uitgevoerd worden.";
            }
            if (culture.LCID == 0x0407 || (culture.Parent != null && culture.Parent.LCID == 0x0007))//German
            {
                return "Microsoft Word is currently running on your machine.\n\nPlease close Word to complete the update process.";
            }
            if (culture.LCID == 0x040C || (culture.Parent != null && culture.Parent.LCID == 0x000C))//French
            {
                return "Microsoft Word est ouvert.\n\nVeuillez fermer Word afin que la mise à jour puissse continuer.";
            }
            return "Microsoft Word is currently running on your machine.\n\nPlease close Word to complete the update process.";
        }

        /// <summary>
        /// Uses the same culture matching as getLocalizedMessageError and returns the label for an
        /// automatic-close option.
        /// </summary>
        private string getLocalizedCheckBoxText()
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            Trace.WriteLine("culture.LCID = " + culture.LCID.ToString());
            if (culture.LCID == 0x0413 || (culture.Parent != null && culture.Parent.LCID == 0x0013))//Dutch
            {
                return "Sluit automatisch af";
            }
            if (culture.LCID == 0x0407 || (culture.Parent != null && culture.Parent.LCID == 0x0007))//German
            {
                return "Close automatically";
            }
            if (culture.LCID == 0x040C || (culture.Parent != null && culture.Parent.LCID == 0x000C))//French
            {
                return "Fermer automatiquement";
            }
            return "Close automatically";
        }

        /// <summary>
        /// Quits a running Word instance through a late-bound Quit call. Joining the current thread
        /// with a timeout cannot end early, so it then blocks for the full three seconds. Any
        /// failure, including no running instance, is ignored.
        /// </summary>
        private void closeWord()
        {
            object oApp = null;
            object oDocument = null;
            try
            {
                oApp = Marshal.GetActiveObject("Word.Application");
                if (oApp == null)
                {
                    return;
                }
                oApp.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, oApp, new object[] { -1, 1, System.Type.Missing });
                Thread.CurrentThread.Join(TimeSpan.FromSeconds(3));
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (oDocument != null)
                {
                    Marshal.ReleaseComObject(oDocument);
                }
                oDocument = null;
                if (oApp != null)
                {
                    Marshal.ReleaseComObject(oApp);
                }
                oApp = null;
            }
        }

        /// <summary>
        /// If Word is already running, it attaches and changes nothing. Only when GetActiveObject
        /// throws does it create a new instance, make it visible and add a blank document. Errors
        /// are traced, not thrown.
        /// </summary>
        private void openWord()
        {
            Trace.WriteLine("@@@ sydatia.openWord");
            object oApp = null;
            object oDocuments = null;
            object oDocument = null;
            try
            {
                try
                {
                    oApp = Marshal.GetActiveObject("Word.Application");
                    Trace.WriteLine("@@@ sydatia.word exists");
                }
                catch (System.Exception)
                {
                    Trace.WriteLine("@@@ sydatia.try create word");
                    Type officeType = Type.GetTypeFromProgID("Word.Application");
                    oApp = Activator.CreateInstance(officeType);

                    if (oApp != null)
                    {
                        oApp.GetType().InvokeMember("Visible",
                            BindingFlags.Instance | BindingFlags.SetProperty,
                            null, oApp, new object[] { true });
                        oDocuments = oApp.GetType().InvokeMember("Documents",
                            BindingFlags.GetProperty, null, oApp, new object[] { });

                        if (oDocuments != null)
                        {
                            oDocument = oDocuments.GetType().InvokeMember("Add",
                                BindingFlags.Instance | BindingFlags.InvokeMethod,
                                null, oDocuments, new object[] { });
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("@@@ sydatia." + ex.Message);
            }
            finally
            {
                // References are released in the reverse order they were obtained.
                // ReleaseComObject drops the runtime wrapper's reference to each object.
                if (oDocument != null)
                {
                    Marshal.ReleaseComObject(oDocument);
                }
                oDocument = null;
                if (oDocuments != null)
                {
                    Marshal.ReleaseComObject(oDocuments);
                }
                oDocuments = null;
                if (oApp != null)
                {
                    Marshal.ReleaseComObject(oApp);
                }
                oApp = null;
            }
        }

        /// <summary>
        /// Returns true to cancel the install. With no winword process it returns false at once.
        /// Otherwise it shows a Yes/No warning and checks again after Yes, so the user can close
        /// Word and retry; it returns true on No or Cancel. An exception also returns false, so the
        /// install goes ahead.
        /// </summary>
        private bool waitWhileWordClosed()
        {
            try
            {
                Process[] processes;
                DialogResult dialogResult;
                do
                {
                    Trace.WriteLine("@@@ sydatia.waitWhileWordClosed");
                    processes = Process.GetProcessesByName("winword");
                    if (processes.Length <= 0)
                    {
                        return false;
                    }
                    dialogResult = MessageBoxForm.Show(null, getLocalizedMessageError(), "sydatia Add-in", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, true, MessageBoxForm.CloseButtonVisibility.Hide);
                }
                while (dialogResult != DialogResult.No && dialogResult != DialogResult.Cancel);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Only DialogResult.Yes from the license form counts as agreement. Any other result, or an
        /// exception, returns false, which cancels the install.
        /// </summary>
        private bool getLicenseAgree()
        {
            try
            {
                //Show License Dialog
                LicenseForm licForm = new LicenseForm();
                DialogResult result = licForm.ShowDialog();
                licForm.Dispose();
                if (result == DialogResult.Yes)
                {
                    Trace.WriteLine("Agree = true");
                    return true;
                }
                else
                {
                    Trace.WriteLine("Agree = false");
                    return false;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void removeDoubleMSI(string installationPath)
        {
            Trace.WriteLine("@@@ sydatia.removeDoubleMSI");
            try
            {
                //Check existence of XMLfile
                string fileName = Path.Combine(installationPath, "adxloader.dll.manifest");
                if (!File.Exists(fileName))
                {
                    return;
                }
                //Check if XML file contains double msi tags
                string[] manifestLines = File.ReadAllLines(fileName);
                if (manifestLines.Count() == 0)
                {
                    return;
                }
                bool multipleMSI = false;
                List<string> newLines = new List<string>(manifestLines);
                // Counts lines, not occurrences, so two tags on one line count once.
                multipleMSI = newLines.Count(str => str.Contains("<msi>")) > 1;

                if (multipleMSI)
                {
                    //remove double msi tags
                    int start = -1;
                    int end = -1;
                    start = newLines.FindIndex(str => str.Contains("<msi>"));
                    end = newLines.FindIndex(str => str.Contains("</msi>"));
                    if (start != -1 && end != -1)
                    {
                        newLines.RemoveRange(start, end - start + 1);
                    }
                    //Save new File
                    manifestLines = newLines.ToArray();
                    File.WriteAllLines(fileName, manifestLines);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Maps each trimmed name in supportedApps, compared without case, to its process image
        /// name and collects every matching process. Unknown names are skipped, and a repeated name
        /// adds its processes twice. With "Word" this returns the winword processes.
        /// </summary>
        public Process[] GetRunningHostApplications()
        {
            var processes = new List<Process>();

            if (string.IsNullOrEmpty(supportedApps))
                return new Process[0];

            var apps = supportedApps.Split(';');
            foreach (string app in apps)
            {
                var currentApp = app.Trim();
                if (string.IsNullOrEmpty(currentApp))
                    continue;

                if (currentApp.Equals("excel", StringComparison.OrdinalIgnoreCase))
                {
                    var exceles = Process.GetProcessesByName("excel");
                    if (exceles.Length > 0)
                        processes.AddRange(exceles);
                }
                else if (currentApp.Equals("word", StringComparison.OrdinalIgnoreCase))
                {
                    var words = Process.GetProcessesByName("winword");
                    if (words.Length > 0)
                        processes.AddRange(words);
                }
                else if (currentApp.Equals("infopath", StringComparison.OrdinalIgnoreCase))
                {
                    var infopathes = Process.GetProcessesByName("infopath");
                    if (infopathes.Length > 0)
                        processes.AddRange(infopathes);
                }
                else if (currentApp.Equals("access", StringComparison.OrdinalIgnoreCase))
                {
                    var accesses = Process.GetProcessesByName("msaccess");
                    if (accesses.Length > 0)
                        processes.AddRange(accesses);
                }
                else if (currentApp.Equals("outlook", StringComparison.OrdinalIgnoreCase))
                {
                    var outlooks = Process.GetProcessesByName("outlook");
                    if (outlooks.Length > 0)
                        processes.AddRange(outlooks);
                }
                else if (currentApp.Equals("powerpoint", StringComparison.OrdinalIgnoreCase))
                {
                    var powerpointes = Process.GetProcessesByName("powerpnt");
                    if (powerpointes.Length > 0)
                        processes.AddRange(powerpointes);
                }
                else if (currentApp.Equals("publisher", StringComparison.OrdinalIgnoreCase))
                {
                    var publishers = Process.GetProcessesByName("mspub");
                    if (publishers.Length > 0)
                        processes.AddRange(publishers);
                }
                else if (currentApp.Equals("project", StringComparison.OrdinalIgnoreCase))
                {
                    var projects = Process.GetProcessesByName("msproject");
                    if (projects.Length > 0)
                        processes.AddRange(projects);
                }
                else if (currentApp.Equals("mappoint", StringComparison.OrdinalIgnoreCase))
                {
                    var mappoints = Process.GetProcessesByName("mappoint");
                    if (mappoints.Length > 0)
                        processes.AddRange(mappoints);
                }
                else if (currentApp.Equals("visio", StringComparison.OrdinalIgnoreCase))
                {
                    var visios = Process.GetProcessesByName("visio");
                    if (visios.Length > 0)
                        processes.AddRange(visios);
                }
                else if (currentApp.Equals("frontpage", StringComparison.OrdinalIgnoreCase))
                {
                    var frontpages = Process.GetProcessesByName("frontpage");
                    if (frontpages.Length > 0)
                        processes.AddRange(frontpages);
                }
                else if (currentApp.Equals("onenote", StringComparison.OrdinalIgnoreCase))
                {
                    var onenotes = Process.GetProcessesByName("onenote");
                    if (onenotes.Length > 0)
                        processes.AddRange(onenotes);
                }
                else if (currentApp.Equals("internet explorer", StringComparison.OrdinalIgnoreCase) || currentApp.Equals("internetexplorer", StringComparison.OrdinalIgnoreCase))
                {
                    var internetexplorer = Process.GetProcessesByName("iexplore");
                    if (internetexplorer.Length > 0)
                        processes.AddRange(internetexplorer);
                }
            }

            return processes.ToArray();
        }

        /// <summary>
        /// Reports the product as in use when any adxloader* file in the install folder cannot be
        /// opened for exclusive read-write access. A read-only flag is cleared for the attempt and
        /// restored in finally. Any other error, including a missing folder, also returns true. A
        /// null or empty location, or a folder with no matching files, returns false.
        /// </summary>
        public bool IsProductInUse(string installLocation)
        {
            //Check if adxloader.dll is loaded somewhere.
            if (String.IsNullOrEmpty(installLocation))
            {
                return false;
            }
            try
            {
                FileStream stream = null;
                FileInfo file = null;

                string[] adxloaderDLLs = Directory.GetFiles(installLocation, "adxloader*");
                foreach (string adxloaderFile in adxloaderDLLs)
                {
                    bool changed = false;
                    file = new System.IO.FileInfo(adxloaderFile);
                    try
                    {
                        if (file.IsReadOnly)
                        {
                            file.IsReadOnly = false;
                            changed = true;
                        }
                        stream = file.Open(System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                    }
                    catch (System.IO.IOException)
                    {
                        // Failing to get an exclusive open is treated as another process holding
                        // the file, so the check stops at the first such file.
                        return true;
                    }
                    finally
                    {
                        if (changed)
                        {
                            file.IsReadOnly = true;
                        }
                        if (stream != null)
                        {
                            stream.Close();
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uninstall runs no checks and only supplies the MSI arguments.
        /// </summary>
        void CAModule_OnBeforeUninstall(object sender, ObroVik.Deployment.ADXClickTwiceBeforeUninstallEventArgs e)
        {
            Trace.WriteLine("@@@ sydatia.CAModule_OnBeforeUninstall");
            e.MSIArguments = "CLICKTWICEMODULE=1";//If MSIArguments will not contain CLICKTWICEMODULE=1 parameter, 
            //ObroVik Deployment Components interpret this as failure (ObroVik Click Twice framework module was not detected in the .msi archive.).
        }

        /// <summary>
        /// Subscribed in InitializeComponent, but performs no action.
        /// </summary>
        private void CAModule_OnInitialize(object sender, ADXClickTwiceInitializeEventArgs e)
        {
        }

    }
}
