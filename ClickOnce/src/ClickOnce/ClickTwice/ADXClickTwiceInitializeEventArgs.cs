using System;
using System.Runtime.InteropServices;
namespace ObroVik.Deployment
{
	#region ADXClickTwiceInitializeEventArgs

	/// <summary>
	/// Provides data for the <b>ADXClickTwiceInitialize_EventHandler</b> delegates.
	/// </summary>
	/// <remarks>ADXClickTwiceInitialize_EventHandler delegates include: ADXClickTwiceModule.OnInitialize.</remarks>
	[ComVisible(false)]
	public class ADXClickTwiceInitializeEventArgs : EventArgs
	{
		private string installerDirectory;
		private string productName;
		private string productCode;
		private string installationUrl;
		private string version;
		private int languageID;
		private string privileges;
		private bool cancel;

		/// <summary>
		/// Every value except Cancel is fixed here and exposed read-only. Cancel is the only thing
		/// a handler can change.
		/// </summary>
		internal ADXClickTwiceInitializeEventArgs(string installerDirectory, string productName,
			string productCode, string installationUrl, string version, int languageID, string privileges,
			bool cancel)
			: base()
		{
			this.installerDirectory = installerDirectory;
			this.productName = productName;
			this.productCode = productCode;
			this.installationUrl = installationUrl;
			this.version = version;
			this.languageID = languageID;
			this.privileges = privileges;
			this.cancel = cancel;
		}

		#region Properties

		/// <summary>
		/// Gets the path of the application that started the installation.
		/// </summary>
		public string SourceLocation
		{
			// Exposed publicly as SourceLocation but backed by installerDirectory.
			get { return installerDirectory; }
		}
		/// <summary>
		/// Gets the name of the product being installed on the target computer.
		/// </summary>
		public string ProductName
		{
			get { return productName; }
		}
		/// <summary>
		/// Gets the GUID of the product being installed on the target computer.
		/// </summary>
		public string ProductCode
		{
			get { return productCode; }
		}

		/// <summary>
		/// Gets the URL of the downloader.
		/// </summary>
		public string InstallationUrl
		{
			get { return installationUrl; }
		}

		/// <summary>
		/// Gets the version of the product being installed on the target computer.
		/// </summary>
		public string Version
		{
			get { return version; }
		}

		/// <summary>
		/// Gets the language identifier (LCID) of the product being installed on the target computer.
		/// </summary>
		public int LanguageID
		{
			// An LCID, e.g. 1033 for English (United States).
			get { return languageID; }
		}

		/// <summary>
		/// Gets a value that indicates whether the user installing the silent installation is
		/// an administrator or a non-administrator.
		/// </summary>
		public string Privileges
		{
			// Passed through as a string; its content is not checked or parsed here.
			get { return privileges; }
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

	#endregion ADXClickTwiceInitializeEventArgs
}
