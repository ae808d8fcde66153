namespace Zendatia.Tsf
{
	/// <summary>
	/// Block Type: the lower 3 bits of a TSF block header
	/// </summary>
	public enum DataType
	{
		/// <summary>
		/// Values must fit in 3 bits, because WriteId puts them below the 5-bit ID.
		/// </summary>
		Byte = 0,
		Int16 = 1,
		Int32 = 2,
		Int64 = 3,
		VarSize = 4,
		Collection = 5,
		Array = 6,
		Ext = 7,
	}
}
