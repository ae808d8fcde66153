using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
namespace ObroVik.Deployment
{
	#region ADXClickTwiceBeforeUninstallEventArgs

	/// <summary>
	/// Provides data for the <b>ADXClickTwiceBeforeUninstall_EventHandler</b> delegates.
	/// </summary>
	/// <remarks>ADXClickTwiceBeforeUninstall_EventHandler delegates include: ADXClickTwiceModule.OnBeforeUninstall.</remarks>
	[ComVisible(false)]
	public class ADXClickTwiceBeforeUninstallEventArgs :  EventArgs
	{
		private string productCode;
		private string installLocation;
		private string arguments;
		private string supportedApps;
		private ADXMsiInstallUILevel uiLevel;
		private bool cancel;

		/// <summary>
		/// apps is a semicolon-separated list of host application names. It is stored raw and split
		/// again on every read.
		/// </summary>
		internal ADXClickTwiceBeforeUninstallEventArgs(string productCode, string installLocation, string arguments,
			string apps, uint uiLevel, bool cancel)
			: base()
		{
            this.productCode = productCode;
			this.installLocation = installLocation;
			this.arguments = arguments;
			this.supportedApps = apps;
			this.uiLevel = (ADXMsiInstallUILevel)uiLevel;
			this.cancel = cancel;
		}

		#region Properties

		/// <summary>
		/// Gets GUID of the product that is going to be uninstalled.
		/// </summary>
		public string ProductCode
		{
			get { return productCode; }
		}

		/// <summary>
		/// Gets the absolute path of the folder where the product is installed.
		/// </summary>
		public string InstallLocation
		{
			get { return installLocation; }
		}

		/// <summary>
		/// Gets the Microsoft Office applications the product integrates with.
		/// </summary>
		public string[] SupportedApplications
		{
			get
			{
				// A null or empty list yields an empty array, never null.
				string[] result = new string[0];
				if (!string.IsNullOrEmpty(supportedApps))
				{
					// Split keeps blank entries and spaces, e.g. "Excel; ;Word" gives "Excel", "
					// ", "Word". No trimming is done here, unlike GetRunningHostApplications. Each
					// call returns a new array.
					string[] apps = supportedApps.Split(new char[]{';'});
					result = apps;
				}
				return result;
			}
		}

		/// <summary>
		/// Gets or sets the arguments to be passed to the MSI installation program (msiexec.exe).
		/// </summary>
		/// <remarks>For a list of possible values, see the Microsoft Developer Network (MSDN) Web site.</remarks>
		public string MSIArguments
		{
			get { return arguments; }
			set { arguments = value; }
		}

		/// <summary>
		/// Gets or sets a value that specifies the display level within the user interface
		/// for the MSI operation to be performed.
		/// </summary>
		public ADXMsiInstallUILevel MSIUILevel
		{
			get { return uiLevel; }
			set { uiLevel = value; }
		}

		/// <summary>
		/// Gets or sets a value that indicates whether the operation should be canceled.
		/// </summary>
		/// <remarks>Set this property to <b>true</b> in an event handler's client code to cancel the operation. 
		/// <b>true</b> to cancel the operation; otherwise, <b>false</b>.</remarks>
		public bool Cancel
		{
			get { return cancel; }
			set { cancel = value; }
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Gets processes associated with currently running Microsoft Office applications
		/// and support the product (the <i>SupportedApplications</i> values).
		/// </summary>
		public Process[] GetRunningHostApplications()
		{
			// Entries are trimmed and matched case-insensitively. Blank or unknown names are
			// skipped silently. A name listed twice adds the same processes twice.
			List<Process> results = new List<Process>();
			if (string.IsNullOrEmpty(supportedApps))
			{
				return new Process[0];
			}
			string[] apps = supportedApps.Split(new char[]{';'});
			foreach (string app in apps)
			{
				string value = app.Trim();
				if (!string.IsNullOrEmpty(value))
				{
					if (value.Equals("excel", StringComparison.OrdinalIgnoreCase))
					{
						// GetProcessesByName takes the executable name without ".exe". Each
						// friendly name maps to that name, e.g. "Word" to "winword" and
						// "PowerPoint" to "powerpnt".
						Process[] procs = Process.GetProcessesByName("excel");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("word", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("winword");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("infopath", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("infopath");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("access", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("msaccess");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("outlook", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("outlook");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("powerpoint", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("powerpnt");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("publisher", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("mspub");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("project", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("msproject");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("mappoint", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("mappoint");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("visio", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("visio");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("frontpage", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("frontpage");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("onenote", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("onenote");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
					else if (value.Equals("internet explorer", StringComparison.OrdinalIgnoreCase) ||
						value.Equals("internetexplorer", StringComparison.OrdinalIgnoreCase))
					{
						Process[] procs = Process.GetProcessesByName("iexplore");
						if (procs.Length > 0)
							results.AddRange(procs);
					}
				}
			}
			// The returned Process objects are not disposed here.
			return results.ToArray();
		}

		/// <summary>
		/// Indicates whether the product (i.e. its files being locked by manager/loader) is in use.
		/// </summary>
		/// <remarks>Use the IsProductInUse method to determine whether the product is in use
		/// while uninstalling or before uninstalling.</remarks>
		public bool IsProductInUse()
		{
			// A null or empty location is reported as not in use.
			if (string.IsNullOrEmpty(installLocation))
			{
				return false;
			}
			// Any failure other than an IOException on open also returns true, so doubt counts as
			// "in use". Examples are a missing folder or denied access, even one raised inside the
			// inner try.
			try
			{
				FileStream fs = null;
				FileInfo fi = null;
				// Only files matching adxloader* directly in the folder are probed; subfolders are
				// not searched.
				string[] files = Directory.GetFiles(installLocation, "adxloader*");
				foreach (string file in files)
				{
					bool readOnlyChanged = false;
					fi = new FileInfo(file);
					try
					{
						// A ReadWrite open fails on a read-only file, so the attribute is cleared
						// first. It is put back in finally, even when returning true.
						if (fi.IsReadOnly)
						{
							fi.IsReadOnly = false;
							readOnlyChanged = true;
						}
						// An exclusive open (FileShare.None) throws IOException if any other
						// process holds the file; that is the in-use signal. The stream is closed
						// at once, and nothing is read or written.
						fs = fi.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
					}
					catch (IOException)
					{
						// The process cannot access the file because it is being used by another process.
						return true;
					}
					finally
					{
						if (readOnlyChanged)
						{
							fi.IsReadOnly = true;
						}
						if (fs != null)
						{
							fs.Close();
						}
					}
				}
			}
			catch (Exception)
			{
				// some other reason
				return true;
			}
			// Reached only when every matching file opened exclusively, or none matched.
			return false;
		}

		/// <summary>
		/// Same exclusive-open probe as IsProductInUse, for a single path. Null or empty returns
		/// false. Any exception, including a missing file, returns true.
		/// </summary>
		public bool IsFileInUse(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				return false;
			}
			bool readOnlyChanged = false;
			FileStream fs = null;
			FileInfo fi = null;
			try
			{
				fi = new FileInfo(filePath);
				if (fi.IsReadOnly)
				{
					fi.IsReadOnly = false;
					readOnlyChanged = true;
				}
				fs = fi.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException)
			{
				// The process cannot access the file because it is being used by another process.
				return true;
			}
			catch (Exception)
			{
				// some other reason
				return true;
			}
			finally
			{
				// Runs after either catch as well, so a cleared read-only flag is always restored.
				if (readOnlyChanged)
				{
					fi.IsReadOnly = true;
				}
				if (fs != null)
				{
					fs.Close();
				}
			}
			return false;
		}

		#endregion Methods
	}

	#endregion ADXClickTwiceBeforeUninstallEventArgs
}
