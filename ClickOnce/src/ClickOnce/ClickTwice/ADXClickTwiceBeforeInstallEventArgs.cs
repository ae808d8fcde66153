using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace ObroVik.Deployment
{
	#region ADXClickTwiceBeforeInstallEventArgs

	/// <summary>
	/// Provides data for the <b>ADXClickTwiceBeforeInstall_EventHandler</b> delegates.
	/// </summary>
	/// <remarks>ADXClickTwiceBeforeInstall_EventHandler delegates include: ADXClickTwiceModule.OnBeforeInstall.</remarks>
	[ComVisible(false)]
	public class ADXClickTwiceBeforeInstallEventArgs : EventArgs
	{
		private string arguments;
		private ADXMsiInstallUILevel uiLevel;
		private bool cancel;

		/// <summary>
		/// The UI level arrives as a raw uint and is cast without a range check, so a value with no
		/// named ADXMsiInstallUILevel member is kept as is.
		/// </summary>
		internal ADXClickTwiceBeforeInstallEventArgs(string arguments, uint uiLevel, bool cancel)
			: base()
		{
			this.arguments = arguments;
			this.uiLevel = (ADXMsiInstallUILevel)uiLevel;
			this.cancel = cancel;
		}

		#region Properties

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
	}

	#endregion ADXClickTwiceBeforeInstallEventArgs
}
