/*
 * xUnit tests that drive CAModule through the ClickTwice entry points in the way the downloader
 * calls them. Each modal dialog is answered by a timer armed with Dialogs.Answer before the
 * blocking call is made. The tests cover the before-install values in both managed and
 * native-pointer form, the licence prompt, and the running-Word warning in two cultures. They also
 * cover manifest cleanup after install, files-in-use checks before uninstall, and how a handler's
 * exception is shown while the call still returns.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DalneBex.Dialog;
using DalneBex.Dialog.CustomControls;
using ObbeTia;
using ObroVik.Deployment;
using Xunit;

namespace Tests
{
    // CAModule called as the ClickTwice downloader calls it.
    public class ClickTwiceTests
    {
        /// <summary>
        /// Call this before the call that opens the licence form, because Answer only arms a timer
        /// that acts while the modal loop runs.
        /// </summary>
        static void AgreeToLicence()
        {
            Dialogs.Answer<LicenseForm>(f =>
            {
                Dialogs.Find<CustomCheckBox>(f, "acceptCheckBox").Checked = true;
                Dialogs.Find<CustomButton>(f, "agreeButton").PerformClick();
            });
        }

        static string NewFolder()
        {
            // The GUID name gives each test its own empty folder under the temp path.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void BeforeInstallWithLicenceAgreedGoesOn()
        {
            AgreeToLicence();
            // Slots follow the downloader's object[] layout: MSI arguments, MSI UI level, then the
            // cancel flag.
            object[] values = { string.Empty, 0u, false };
            new CAModule().DoBeforeInstall(values);

            Assert.Equal("CLICKTWICEMODULE=1", values[0]);
            Assert.Equal(ADXMsiInstallUILevel.ADXmuiProgressOnly, values[1]);
            Assert.Equal(false, values[2]);
        }

        [Fact]
        public void BeforeInstallWithLicenceDeclinedCancelsThroughNativeMemory()
        {
            LicenseForm licence = null;
            Dialogs.Answer<LicenseForm>(f =>
            {
                licence = f;
                Dialogs.Find<CustomButton>(f, "cancelButton").PerformClick();
            });
            // Here each slot holds the address of native memory as a long: a pointer to a Unicode
            // string, an Int32 level and an Int32 cancel flag. The module must write its answers
            // through these addresses.
            IntPtr arguments = Marshal.AllocHGlobal(IntPtr.Size);
            IntPtr level = Marshal.AllocHGlobal(4);
            IntPtr cancel = Marshal.AllocHGlobal(4);
            try
            {
                Marshal.WriteIntPtr(arguments, Marshal.StringToHGlobalUni("/quiet"));
                Marshal.WriteInt32(level, 5);
                Marshal.WriteInt32(cancel, 0);
                new CAModule().DoBeforeInstall(new object[] { (long)arguments, (long)level, (long)cancel });

                // The string pointer written back is freed by the test after it is read,
                // separately from the three slots freed in finally.
                IntPtr written = Marshal.ReadIntPtr(arguments);
                Assert.Equal("CLICKTWICEMODULE=1", Marshal.PtrToStringUni(written));
                Marshal.FreeHGlobal(written);
                // 64 is the value of ADXmuiProgressOnly, and a cancel flag of 1 follows from
                // declining the licence, which also disposes the licence form.
                Assert.Equal(64, Marshal.ReadInt32(level));
                Assert.Equal(1, Marshal.ReadInt32(cancel));
                Assert.True(licence.IsDisposed);
            }
            finally
            {
                Marshal.FreeHGlobal(arguments);
                Marshal.FreeHGlobal(level);
                Marshal.FreeHGlobal(cancel);
            }
        }

        [Fact]
        public void BeforeInstallWhileWordRunsWarnsAndCancelsOnNo()
        {
            // The script starts a process that the module should list as a running host
            // application and prints that process's id.
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/winword.sh"));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            int word;
            // The culture is saved because an answer changes it during the test; finally restores
            // it and kills the started process.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            using (Process script = Process.Start(start))
                word = int.Parse(script.StandardOutput.ReadToEnd().Trim());
            try
            {
                CAModule module = new CAModule();
                Assert.Contains(word, module.GetRunningHostApplications().Select(p => p.Id));
                string text = null, dutch = null;
                AgreeToLicence();
                // Answering the first warning records its English text, switches the thread
                // culture to nl-BE and arms an answer for the next box, then clicks Yes. The
                // follow-up box is read in Dutch and refused with No, so values[2] must come back
                // true.
                Dialogs.Answer<MessageBoxForm>(f =>
                {
                    text = Dialogs.Find<Label>(f, "textLabel").Text;
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("nl-BE");
                    Dialogs.Answer<MessageBoxForm>(g =>
                    {
                        dutch = Dialogs.Find<Label>(g, "textLabel").Text;
                        Dialogs.Find<CustomButton>(g, "NoButton").PerformClick();
                    });
                    Dialogs.Find<CustomButton>(f, "YesButton").PerformClick();
                });
                object[] values = { string.Empty, 0u, false };
                module.DoBeforeInstall(values);

                Assert.StartsWith("Microsoft Word is currently running", text);
                Assert.StartsWith("Microsoft Word is not steeds actief", dutch);
                Assert.Equal(true, values[2]);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Process.GetProcessById(word).Kill();
            }
        }

        [Fact]
        public void AfterInstallLeavesOneMsiBlockInTheManifest()
        {
            string dir = NewFolder();
            string manifest = Path.Combine(dir, "adxloader.dll.manifest");
            // The manifest is written with two msi blocks; after install only the later block may
            // remain, with the surrounding lines kept in order.
            File.WriteAllLines(manifest, new[] { "<configuration>", "  <msi>", "    <old/>", "  </msi>",
                "  <msi>", "    <new/>", "  </msi>", "</configuration>" });

            new CAModule().DoAfterInstall(dir);

            Assert.Equal(new[] { "<configuration>", "  <msi>", "    <new/>", "  </msi>", "</configuration>" },
                File.ReadAllLines(manifest));
        }

        [Fact]
        public void BeforeUninstallSetsArgumentsAndSeesFilesInUse()
        {
            string dir = NewFolder();
            string loader = Path.Combine(dir, "adxloader.dll");
            File.WriteAllText(loader, "loader");
            CAModule module = new CAModule();
            ADXClickTwiceBeforeUninstallEventArgs args = null;
            bool free = true, productHeld = false, fileHeld = false;
            // The handler first expects nothing to be in use. It then opens the loader with
            // FileShare.None and expects both the product and the file to count as in use.
            module.OnBeforeUninstall += (s, e) =>
            {
                args = e;
                free = e.IsProductInUse() || e.IsFileInUse(loader);
                using (File.Open(loader, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    productHeld = e.IsProductInUse();
                    fileHeld = e.IsFileInUse(loader);
                }
            };
            // The fourth slot carries the supported applications, which must arrive split on ';'
            // as SupportedApplications.
            object[] values = { string.Empty, 0u, false, "Word;Excel" };
            module.DoBeforeUninstall("{6F2D5A1B-0000-4000-8000-000000000001}", dir, values);

            Assert.Equal("CLICKTWICEMODULE=1", values[0]);
            Assert.Equal(new[] { "Word", "Excel" }, args.SupportedApplications);
            Assert.False(free);
            Assert.True(productHeld);
            Assert.True(fileHeld);
        }

        [Fact]
        public void HandlerErrorIsShownAndTheCallReturns()
        {
            CAModule module = new CAModule();
            // A throwing handler must not escape DoInitialize. The error appears in
            // ADXExceptionManager's plain Form, captioned with the module name, and values[0]
            // stays false.
            module.OnInitialize += (s, e) => { throw new InvalidOperationException("handler failed"); };
            string caption = null, text = null;
            Dialogs.Answer<Form>(f =>
            {
                caption = f.Text;
                // The error form holds the message as its only Label, and its button panel holds
                // one Button, which the answer clicks.
                text = string.Join(" ", f.Controls.OfType<Label>().Select(l => l.Text));
                f.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single().PerformClick();
            });
            object[] values = { false };
            module.DoInitialize(".", "sydatia", "{6F2D5A1B-0000-4000-8000-000000000001}", "http://localhost/", "1.0", 1033, "user", values);

            Assert.Equal("CAModule", caption);
            Assert.Equal("handler failed", text);
            Assert.Equal(false, values[0]);
        }
    }
}
