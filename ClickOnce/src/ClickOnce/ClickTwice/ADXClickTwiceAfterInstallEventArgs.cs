using System;
using System.Runtime.InteropServices;
namespace ObroVik.Deployment
{
	#region ADXClickTwiceAfterInstallEventArgs

	/// <summary>
	/// Provides data for the <b>ADXClickTwiceAfterInstall_EventHandler</b> delegates.
	/// </summary>
	/// <remarks>ADXClickTwiceAfterInstall_EventHandler delegates include: ADXClickTwiceModule.OnAfterInstall.</remarks>
	[ComVisible(false)]
	public class ADXClickTwiceAfterInstallEventArgs : EventArgs
	{
		private string installLocation;

		/// <summary>
		/// Internal, so only code in this assembly creates it. Handlers get the location read-only,
		/// since there is no setter.
		/// </summary>
		internal ADXClickTwiceAfterInstallEventArgs(string installLocation)
			: base()
		{
			this.installLocation = installLocation;
		}

		#region Properties

		/// <summary>
		/// Gets the absolute path of the folder where the product is installed to.
		/// </summary>
		public string InstallLocation
		{
			get { return installLocation; }
		}

		#endregion Properties
	}

	#endregion ADXClickTwiceAfterInstallEventArgs
}
