/*
 * Lets a caller drive an installation through a set of events, one Do method for each event. Each
 * Do method returns at once when no handler is attached. Otherwise it reads its in/out slots from
 * `values`, builds the event args and raises the event. It then writes the values the handler may
 * have changed back into the same slots. A slot holding a `long` is treated as the address of
 * native memory; any other slot holds the boxed value itself. Exceptions thrown by handlers are
 * caught and shown in an error dialog owned by this module, not rethrown. `SetCulture` changes a
 * static culture that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObroVik.Projects.Common;
namespace ObroVik.Deployment
{
	[Serializable]
	[ComVisible(true), Localizable(true)]
	public class ADXClickTwiceModule : Component, IWin32Window, IApplicationContext
	{
		#region LocalizableString

		/// <summary>
		/// A design-time component that wraps one localizable text; `ToString` returns that text,
		/// which is null until `Text` is set.
		/// </summary>
		[DesignTimeVisible(false)]
		public class LocalizableString : Component
		{
			private string text;
			[Localizable(true)]
			public string Text
			{
				get {return text;}
				set {text = value;}
			}
			public override string ToString() {return text;}
		}

		#endregion LocalizableString

		#region Fields

		private string moduleName = string.Empty;
		private IntPtr parentWindow = IntPtr.Zero;
		private List<LocalizableString> strings = new List<LocalizableString>();
		/// <summary>
		/// Static, so every module instance sees the same value; it starts as the UI culture seen
		/// when the type is first used and is replaced by `SetCulture`.
		/// </summary>
		protected static System.Globalization.CultureInfo CurrentCulture =
			System.Globalization.CultureInfo.CurrentUICulture;

		#endregion Fields

		#region .ctors

		public ADXClickTwiceModule()
			: base()
		{
		}

		public ADXClickTwiceModule(IntPtr parentWindowHandle)
			: base()
		{
			this.parentWindow = parentWindowHandle;
		}

		#endregion .ctors

		#region Properties

		[Description("The name of the ClickTwice module."), Browsable(true), Localizable(true)]
		public string ModuleName
		{
			get { return moduleName; }
			set { moduleName = value; }
		}

		[Browsable(true), Localizable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public List<LocalizableString> Strings
		{
			get { return strings; }
			set { strings = value; }
		}

		[Browsable(false), Description("Returns the handle of the downloader window.")]
		public IntPtr Handle
		{
			// This is the `IWin32Window` handle used to own dialogs; it stays `IntPtr.Zero` unless
			// it is set by the constructor or `SetParentWindowHandle`.
			get { return this.parentWindow; }
		}

		#endregion Properties

		#region IApplicationContext Members

		string IApplicationContext.ProductName
		{
			get
			{
				string result = string.Empty;
				// `GetType()` takes the runtime type, so a derived module reads the attributes of
				// its own assembly, not this one.
				object[] attr = this.GetType().Assembly.GetCustomAttributes(true);
				if (attr.Length > 0)
				{
					foreach (Attribute att in attr)
					{
						// The loop stops at the first product attribute it finds, even if that
						// attribute's value is empty, so the result is an empty string when the
						// attribute is missing or blank.
						if (att is System.Reflection.AssemblyProductAttribute)
						{
							string value = (att as System.Reflection.AssemblyProductAttribute).Product;
							if (string.IsNullOrEmpty(value))
							{
								break;
							}
							else
							{
								result = value;
								break;
							}
						}
					}
				}
				return result;
			}
		}

		string IApplicationContext.ModuleName
		{
			get { return this.moduleName; }
		}

		string IApplicationContext.TypeName
		{
			get { return GetType().FullName; }
		}

		IWin32Window IApplicationContext.ParentWindowHandle
		{
			// Returns the module itself, so dialogs are parented to the window in `Handle`.
			get { return this; }
		}

		#endregion IApplicationContext Members

		public void SetParentWindowHandle(long hwnd)
		{
			// The handle arrives as a `long` so that a 64-bit window handle fits.
			this.parentWindow = new IntPtr(hwnd);
		}

		[DispId(4097)]
		public void SetCulture(int lcid)
		{
			// `GetCultureInfo` throws for an unknown LCID; the culture is set only on the calling
			// thread, though the static field changes for all instances.
			System.Globalization.CultureInfo culture =
				System.Globalization.CultureInfo.GetCultureInfo(lcid);
			ADXClickTwiceModule.CurrentCulture = culture;
			System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
		}

		#region ClickTwice events

		[Description("Occurs when the downloader loads the ClickTwice module.")]
		public event ADXClickTwiceInitialize_EventHandler OnInitialize;
		[Description("Occurs before the downloader uninstalls the previous version of the software if it is installed.")]
		public event ADXClickTwiceBeforeUninstall_EventHandler OnBeforeUninstall;
		[Description("Occurs before the downloader installs the software.")]
		public event ADXClickTwiceBeforeInstall_EventHandler OnBeforeInstall;
		[Description("Occurs after the downloader installed the software.")]
		public event ADXClickTwiceAfterInstall_EventHandler OnAfterInstall;
		[Description("Occurs when MSI calls an external user-interface (UI) handler.")]
		public event ADXClickTwiceInstallUIAction_EventHandler OnInstallUIAction;
		
		#endregion ClickTwice events

		#region Methods used by Native Plugin

		public void DoInitialize(string installerDirectory, string productName, string productCode,
			string installationUrl, string version, int languageID, string privileges, object[] values)
		{
			if (OnInitialize != null)
			{
				bool cancelValue = false;
				// The cancel flag is either a boxed `bool` or the address of a 32-bit int, where
				// any value above 0 means cancel; for example, a stored 1 gives true. The
				// conversion runs before the try block, so a wrong type reaches the caller instead
				// of the dialog.
				object val = values[0];
				if (val is long)
					cancelValue = Marshal.ReadInt32(new IntPtr((long)val)) > 0;
				else
					cancelValue = (bool)values[0];

				try
				{
					ADXClickTwiceInitializeEventArgs arg = new ADXClickTwiceInitializeEventArgs(
						installerDirectory, productName, productCode, installationUrl, version,
						languageID, privileges, cancelValue);
					OnInitialize(this, arg);

					// Write back through the same channel the flag came in on: 1 or 0 to memory,
					// or a boxed `bool` into the array.
					if (val is long)
						Marshal.WriteInt32(new IntPtr((long)val), arg.Cancel ? 1 : 0);
					else
						values[0] = arg.Cancel;
				}
				catch (Exception e)
				{
					ADXExceptionManager.ShowDialog(this, ADXExternalException.Wrap(e), MessageBoxButtons.OK,
						MessageBoxIcon.Error, ADXExceptionManager.UserErrorDefaultButton.Default);
				}
			}
		}

		public void DoBeforeUninstall(string productCode, string installLocation, object[] values)
		{
			if (OnBeforeUninstall != null)
			{
				string strValue = string.Empty;
				uint uiValue = 0;
				bool cancelValue = false;
				object val1 = values[0];
				object val2 = values[1];
				object val3 = values[2];
				// The fourth slot is optional and holds the semicolon-separated list of supported
				// applications; when only three values are passed, an empty string is used.
				object val4 = string.Empty;
				if (values.Length > 3)
					val4 = values[3];

				if (val1 is long)
				{
					// The slot holds a pointer to a Unicode string. The string is copied, its
					// buffer is freed and the slot is zeroed, so the slot owns no memory until the
					// new buffer is written at the end. If a handler throws, the slot stays zero.
					IntPtr ip = Marshal.ReadIntPtr(new IntPtr((long)val1));
					if (ip != IntPtr.Zero)
					{
						strValue = Marshal.PtrToStringUni(ip);
						Marshal.FreeHGlobal(ip);
						Marshal.WriteIntPtr(new IntPtr((long)val1), IntPtr.Zero);
					}
				}
				else
					strValue = (string)values[0];

				if (val2 is long)
					uiValue = (uint)Marshal.ReadInt32(new IntPtr((long)val2));
				else
					uiValue = (uint)values[1];

				if (val3 is long)
					cancelValue = Marshal.ReadInt32(new IntPtr((long)val3)) > 0;
				else
					cancelValue = (bool)values[2];

				try
				{
					ADXClickTwiceBeforeUninstallEventArgs arg = new ADXClickTwiceBeforeUninstallEventArgs(
						productCode, installLocation, strValue, (string)val4, uiValue, cancelValue);
					OnBeforeUninstall(this, arg);

					if (val1 is long)
						Marshal.WriteIntPtr(new IntPtr((long)val1), Marshal.StringToHGlobalUni(arg.MSIArguments));
					else
						values[0] = arg.MSIArguments;
					if (val2 is long)
						Marshal.WriteInt32(new IntPtr((long)val2), (int)arg.MSIUILevel);
					else
						values[1] = arg.MSIUILevel;
					if (val3 is long)
						Marshal.WriteInt32(new IntPtr((long)val3), arg.Cancel ? 1 : 0);
					else
						values[2] = arg.Cancel;
				}
				catch (Exception e)
				{
					ADXExceptionManager.ShowDialog(this, ADXExternalException.Wrap(e), MessageBoxButtons.OK,
						MessageBoxIcon.Error, ADXExceptionManager.UserErrorDefaultButton.Default);
				}
			}
		}

		/// <summary>
		/// Uses the same three-slot protocol as `DoBeforeUninstall` (arguments, UI level, cancel),
		/// without the product code, location and application list.
		/// </summary>
		public void DoBeforeInstall(object[] values)
		{
			if (OnBeforeInstall != null)
			{
				string strValue = string.Empty;
				uint uiValue = 0;
				bool cancelValue = false;
				object val1 = values[0];
				object val2 = values[1];
				object val3 = values[2];

				if (val1 is long)
				{
					IntPtr ip = Marshal.ReadIntPtr(new IntPtr((long)val1));
					if (ip != IntPtr.Zero)
					{
						strValue = Marshal.PtrToStringUni(ip);
						Marshal.FreeHGlobal(ip);
						Marshal.WriteIntPtr(new IntPtr((long)val1), IntPtr.Zero);
					}
				}
				else
					strValue = (string)values[0];

				if (val2 is long)
					uiValue = (uint)Marshal.ReadInt32(new IntPtr((long)val2));
				else
					uiValue = (uint)values[1];

				if (val3 is long)
					cancelValue = Marshal.ReadInt32(new IntPtr((long)val3)) > 0;
				else
					cancelValue = (bool)values[2];

				try
				{
					ADXClickTwiceBeforeInstallEventArgs arg = new ADXClickTwiceBeforeInstallEventArgs(strValue,
						uiValue, cancelValue);
					OnBeforeInstall(this, arg);

					if (val1 is long)
						Marshal.WriteIntPtr(new IntPtr((long)val1), Marshal.StringToHGlobalUni(arg.MSIArguments));
					else
						values[0] = arg.MSIArguments;
					if (val2 is long)
						Marshal.WriteInt32(new IntPtr((long)val2), (int)arg.MSIUILevel);
					else
						values[1] = arg.MSIUILevel;
					if (val3 is long)
						Marshal.WriteInt32(new IntPtr((long)val3), arg.Cancel ? 1 : 0);
					else
						values[2] = arg.Cancel;
				}
				catch (Exception e)
				{
					ADXExceptionManager.ShowDialog(this, ADXExternalException.Wrap(e), MessageBoxButtons.OK,
						MessageBoxIcon.Error, ADXExceptionManager.UserErrorDefaultButton.Default);
				}
			}
		}

		/// <summary>
		/// No values flow back, so a handler can only observe the install folder.
		/// </summary>
		public void DoAfterInstall(string installLocation)
		{
			if (OnAfterInstall != null)
			{
				try
				{
					ADXClickTwiceAfterInstallEventArgs arg = new ADXClickTwiceAfterInstallEventArgs(installLocation);
					OnAfterInstall(this, arg);
				}
				catch (Exception e)
				{
					ADXExceptionManager.ShowDialog(this, ADXExternalException.Wrap(e), MessageBoxButtons.OK,
						MessageBoxIcon.Error, ADXExceptionManager.UserErrorDefaultButton.Default);
				}
			}
		}

		/// <summary>
		/// The native handles arrive as `long` values and are wrapped in `IntPtr` for the handler;
		/// `values[0]` carries the result code in and out, as a boxed int or the address of an int.
		/// </summary>
		public void DoInstallUIAction(long productHandle, long message, long hRecord, byte style,
			byte iconType, byte defaultButton, object[] values)
		{
			if (OnInstallUIAction != null)
			{
				int iValue = 0;
				object val = values[0];
				if (val is long)
					iValue = Marshal.ReadInt32(new IntPtr((long)val));
				else
					iValue = (int)values[0];

				try
				{
					ADXClickTwiceInstallUIActionEventArgs arg = new ADXClickTwiceInstallUIActionEventArgs(
						new IntPtr(productHandle), message, new IntPtr(hRecord), style, iconType, defaultButton, iValue);
					OnInstallUIAction(this, arg);
					// The handler's `Result` replaces the incoming code, so a handler that leaves
					// it untouched passes the original value back unchanged.
					if (val is long)
						Marshal.WriteInt32(new IntPtr((long)val), (int)arg.Result);
					else
						values[0] = arg.Result;
				}
				catch (Exception e)
				{
					ADXExceptionManager.ShowDialog(this, ADXExternalException.Wrap(e), MessageBoxButtons.OK,
						MessageBoxIcon.Error, ADXExceptionManager.UserErrorDefaultButton.Default);
				}
			}
		}

		#endregion Methods used by Native Plugin
	}
}
