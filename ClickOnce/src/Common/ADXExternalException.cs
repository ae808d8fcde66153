using System;
namespace ObroVik.Projects.Common
{
	/// <summary>
	/// An exception thrown by code outside the library, e.g. by an event handler of a module.
	/// </summary>
	[Serializable]
	public class ADXExternalException : Exception
	{
		/// <summary>
		/// Reuses the inner message, because the error dialog shows only Message. A null inner
		/// exception throws here.
		/// </summary>
		public ADXExternalException(Exception innerException)
			: base(innerException.Message, innerException)
		{
		}

		public static ADXExternalException Wrap(Exception e)
		{
			return new ADXExternalException(e);
		}
	}
}
