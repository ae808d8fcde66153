using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace ObroVik.Deployment
{
	#region ADXClickTwiceInstallUIActionEventArgs

	/// <summary>
	/// Provides data for the <b>ADXClickTwiceInstallUIAction_EventHandler</b> delegates.
	/// </summary>
	/// <remarks>ADXClickTwiceInstallUIAction_EventHandler delegates include: ADXClickTwiceModule.OnInstallUIAction.</remarks>
	[ComVisible(false)]
	public class ADXClickTwiceInstallUIActionEventArgs : EventArgs
	{
		private IntPtr productHandle;
		private long message;
		private IntPtr hRecord;
		private byte style;
		private byte iconType;
		private byte defaultButton;
		private int result;

		/// <summary>
		/// The MSI UI callback values are stored exactly as received. The typed properties cast
		/// them on each read without a range check, so values with no named enum member pass
		/// through unchanged.
		/// </summary>
		internal ADXClickTwiceInstallUIActionEventArgs(IntPtr productHandle, long message, IntPtr hRecord,
			byte style, byte iconType, byte defaultButton, int result)
			: base()
		{
			this.productHandle = productHandle;
			this.message = message;
			this.hRecord = hRecord;
			this.style = style;
			this.iconType = iconType;
			this.defaultButton = defaultButton;
			this.result = result;
		}

		#region Properties

		/// <summary>
		/// Gets the application context.
		/// </summary>
		public IntPtr ApplicationContext
		{
			// This class never closes or frees the context or record handles it exposes.
			get { return productHandle; }
		}

		/// <summary>
		/// The type of UI message.
		/// </summary>
		public ADXMsiInstallMessage Message
		{
			get { return (ADXMsiInstallMessage)message; }
		}

		/// <summary>
		/// Gets the MSI data record that contains the names and values of each parameter.
		/// </summary>
		public IntPtr RecordHandle
		{
			get { return hRecord; }
		}

		/// <summary>
		/// Gets the contents and behavior of the dialog box.
		/// </summary>
		public ADXMsiMessageBoxStyles MessageBoxStyle
		{
			get { return (ADXMsiMessageBoxStyles)style; }
		}

		/// <summary>
		/// Gets the icon to display in the dialog box.
		/// </summary>
		public ADXMsiMessageBoxIconTypes MessageBoxIconType
		{
			get { return (ADXMsiMessageBoxIconTypes)iconType; }
		}

		/// <summary>
		/// Gets the default button of the dialog box.
		/// </summary>
		public ADXMsiDefaultButtons DefaultButton
		{
			get { return (ADXMsiDefaultButtons)defaultButton; }
		}

		/// <summary>
		/// Gets or sets the value that indicates the status of the MSI install progress.
		/// </summary>
		public ADXMsiActionResults Result
		{
			// Stored as int, and the setter converts the enum back. Result is the only writable
			// member, so it is the only value a handler can hand back.
			get { return (ADXMsiActionResults)result; }
			set { result = (int)value; }
		}

		#endregion Properties
	}

	#endregion ADXClickTwiceInstallUIActionEventArgs
}
