using System;
namespace ObroVik.Deployment
{
	#region MSI enumerations

	/// <summary>
	/// The MSI user interface level (INSTALLUILEVEL) that the downloader hands on to msiexec.
	/// </summary>
	public enum ADXMsiInstallUILevel
	{
		/// <summary>
		/// This number is what reaches the installer, so it must not be renumbered.
		/// </summary>
		ADXmuiProgressOnly = 64,
	}

	/// <summary>
	/// The type of an MSI message (INSTALLMESSAGE).
	/// </summary>
	public enum ADXMsiInstallMessage
	{
	}

	/// <summary>
	/// The buttons of an MSI message box.
	/// </summary>
	public enum ADXMsiMessageBoxStyles
	{
	}

	/// <summary>
	/// The icon of an MSI message box.
	/// </summary>
	public enum ADXMsiMessageBoxIconTypes
	{
	}

	/// <summary>
	/// The default button of an MSI message box.
	/// </summary>
	public enum ADXMsiDefaultButtons
	{
	}

	/// <summary>
	/// The result of an external MSI user interface handler.
	/// </summary>
	public enum ADXMsiActionResults
	{
	}

	#endregion MSI enumerations
}
