using System;
using System.Windows.Forms;
namespace ObroVik.Projects.Common
{
	/// <summary>
	/// Describes the product and module that code runs for.
	/// </summary>
	public interface IApplicationContext
	{
		string ProductName { get; }
		string ModuleName { get; }
		string TypeName { get; }
		/// <summary>
		/// An IWin32Window, so it can be passed as the parent to Utilities.MessageBox.
		/// </summary>
		IWin32Window ParentWindowHandle { get; }
	}
}
