using System;

namespace Zendatia.Common
{
	/// <summary> UUID as its 16 bytes </summary>
	public struct Uuid
	{
		byte[] bytes;

		/// <param name="bytes">16 bytes of the UUID</param>
		public Uuid(byte[] bytes)
		{
			// Copied so that later changes to the caller's array do not reach the stored UUID.
			this.bytes = (byte[])bytes.Clone();
		}

		/// <returns>copy of the 16 bytes of the UUID</returns>
		public byte[] ToBytes()
		{
			return (byte[])bytes.Clone();
		}
	}
}
