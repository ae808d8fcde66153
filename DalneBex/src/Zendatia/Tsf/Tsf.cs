using System;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Linq;

using Zendatia.Common;

namespace Zendatia.Tsf
{
	// 
	// TSF - Type Safe File format 
	// 
	// Each file (or data structure) written (or read) with the help TSF consists of:
	//		- Optional Header (4 bytes): 01 E1 74 73 (little endian) or 01 E1 73 74 (big endian)
	//		- Block Data (variable size)
	// 
	// Block Header - header of any TSF block
	// byte 1: upper 5 bits Block ID (1-30, 31 - the ID follows as encoded number)
	// byte 1: lower 3 bits Block Type
	// 	DataType.Byte (1 byte)
	// 	DataType.Int16 (2 bytes)
	// 	DataType.Int32 (4 bytes)
	// 	DataType.Int64 (8 bytes)
	// 	DataType.VarSize (encoded data size + data bytes)
	// 	DataType.Collection
	// 	DataType.Array (encoded item count)
	// 	DataType.Ext (extension byte + extension specific data)
	// byte 1 with Block ID 0: 00 - end of collection, array or data, 02 - skipped
	// 
	// Encoded number: one byte below FF, else FF + 2 bytes, FF FF FF + 4 bytes or 7 x FF + 8 bytes
	// 
	// Extensions
	//		Extension.FixedArray: encoded item size, encoded item count, items
	//		Extension.VarArray: encoded item count, then encoded size + data for each item
	// 

	/// <summary>
	/// Type Safe File format
	/// </summary>
	class Tsf
	{
		/// <summary>
		/// Internal status
		/// </summary>
		public enum Status
		{
			Data = 0,
			End = 1,
			EndOfStream = 2,
			Error = 3,		//  <- When an error occurred or the end of the stream was reached in an invalid state
		}

		/// <summary>
		/// Token returned by ReadToken
		/// </summary>
		public enum Token
		{
			None = 0,
			End = 1,
			EndOfStream = 2,
			Error = 3,
			EndOfArray = 4,
			EndOfCollection = 5,
			Data = 6,
			Collection = 7,
			Array = 8,
			Ext = 9,
		}

		/// <summary>
		/// Available block extensions
		/// </summary>
		public enum Extension
		{
			Default = 0x00,
			Null = 0x01,
			Redef = 0x02,
			FixedArray = 0x11,	// Array (of elements of the same size)
			VarArray = 0x12,	// Array of variable size elements
		}

		public enum HeaderType
		{
			None = 0,
			LittleEndian = 1,
			BigEndian = 2,
			/// <summary>
			/// Normal and Rev are turned into LittleEndian or BigEndian by Resolve before they are
			/// used.
			/// </summary>
			Normal,		// Byte order of the platform
			Rev,		// Reverse of the current platform
		}

		byte[] data;	// Serialized data or buffer to load to
		HeaderType ht;	// HeaderType signature type
		int pos;	// position in the data buffer
		/// <summary>
		/// True when the file byte order differs from the platform's; multi-byte values are then
		/// reversed on write and on read.
		/// </summary>
		bool reverse;	

		/// <summary>
		/// Once End, EndOfStream or Error is reached, ReadToken keeps returning it.
		/// </summary>
		Status status;
		int dataSize;	// size of the data currently read or of the current extension item
		int dataCount;  // remaining item count of the current extension array
		byte ext;	// current extension

		/// <summary>
		/// We track the nested collections and arrays item count and Ids
		/// This way we figure out if we're traversing an array or if it's just last collection's item
		/// </summary>
		struct LevelData
		{
			public int count;	// Collections and arrays item count tracked until 0
			public int currId;	// Last found Id in the collection or array
		}

		/// <summary>
		/// ReadToken fails with Error when nesting reaches this length, so at most 7 levels can be
		/// open.
		/// </summary>
		LevelData [] levelData = new LevelData[8];
		int level;	// current collection level
		int count;	// current collection/array item count
		int id;		// id found by ReadToken

		// constructor for writing
		public Tsf()
		{
		}

		// Constructor for writing
		public Tsf(int size, HeaderType ht)
		{
			Create (size, ht);
		}

		// constructor for reading
		public Tsf(byte [] data, int offset, int size)
		{
			Open(data, offset, size);
		}

		//------------------------------------------
		// GENERAL Functions
		//------------------------------------------
		public int DataSize
		{
			// Size of the block or extension item chosen by the last ReadToken or SelectNextItem.
			get
			{
				return dataSize;
			}
		}

		public int Pos
		{
			get
			{
				return pos;
			}
			// Not range-checked; Select uses it to rewind to the start of a token.
			set
			{
				pos = value;
			}
		}

		/// <summary>
		/// Three or seven FF markers start encoded numbers of 4 or 8 bytes.
		/// </summary>
		static byte [] prefix = new byte [] {0xFF, 0xFF, 0xFF, 0xFF, 0xff, 0xff, 0xff};

		HeaderType Resolve(HeaderType ht)
		{
			if (ht == HeaderType.Normal) {
				ht = BitConverter.IsLittleEndian ? HeaderType.LittleEndian : HeaderType.BigEndian;
			} else if (ht == HeaderType.Rev) {
				ht = BitConverter.IsLittleEndian ? HeaderType.BigEndian : HeaderType.LittleEndian;
			}
			return ht;
		}
		//-----------------------

		//------------------------------------------
		// WRITE Functions
		//------------------------------------------
		public void Create(int size, HeaderType ht)
		{
			ht = Resolve(ht);
			pos = 0;
			data = new byte[size];
			this.ht = ht;
			reverse = false;

			// A buffer under 4 bytes gets no header and is written in platform order.
			if (ht != HeaderType.None && size >= 4) {
				data[0] = 0x01;
				data[1] = 0xe1;
				if (ht == HeaderType.LittleEndian) {
					data[2] = 0x74;
					data[3] = 0x73;
				} else {
					data[2] = 0x73;
					data[3] = 0x74;
				}
				// For example, LittleEndian on a little-endian platform gives false, so nothing is
				// reversed.
				reverse = BitConverter.IsLittleEndian ^ (ht == HeaderType.LittleEndian);
				pos = 4;
			}
		}
		// Copy internal buffer into new buffer
		public byte[] ToBytes()
		{
			// Returns only the written part, header included.
			byte [] data1 = new byte[pos];
			Array.Copy(data, data1, pos );
			return data1;
		}

		bool Write(byte b)
		{
			// The buffer never grows. On failure pos is not rolled back, so earlier parts of a
			// block stay written.
			if (pos + 1 > data.Length)
				return false;
			data[pos++] = b;
			return true;
		}

		bool Write(byte[] src, int srcOffset, int count)
		{
			if (pos + count > data.Length)
				return false;
			Array.Copy(src, srcOffset, data, pos, count);
			pos += count;
			return true;
		}

		// our data is sorted in memory depending on endianness. this function writes it in the file's order
		// endianness is automatically determined.
		bool WriteSorted(byte [] src, int srcOffset, int count)
		{
			if (reverse) {
				if (!Write(src, srcOffset, count))
					return false;
				// The copy in the buffer is reversed, so the caller's array is left unchanged.
				Array.Reverse(data, pos - count, count);	// here we self-reverse
				return true;
			} else 
				return Write(src, srcOffset, count);
		}

		// write encoded number. We trying to use one byte if possible.
		bool WriteNumber(ulong num)
		{

			// The bounds are strict because the all-FF value of each width marks the next width.
			// For example, 254 is FE, and 300 in a little-endian file is FF 2C 01. ulong.MaxValue
			// cannot be encoded.
			if (num < 0xff) {
				byte[] byteNum = new byte[] { (byte)num };
				return Write(byteNum, 0, 1); // always sorted for 1 byte
				
			} else if (num < 0xffff){

				byte [] shortNum = BitConverter.GetBytes((ushort)num);
				if (!Write(0xFF))
					return false;
				return WriteSorted(shortNum, 0, 2);
			} else if (num < 0xffffffff) {
				byte[] IntNum = BitConverter.GetBytes((uint)num);
				if (!Write(prefix, 0, 3))
					return false;
				return WriteSorted(IntNum, 0, 4);
			} else if (num < 0xffffffffffffffff) {
				byte [] ulongNum1 = BitConverter.GetBytes(num);
				if (!Write(prefix, 0, 7))
					return false;
				return WriteSorted(ulongNum1, 0, 8);
			} else
				return false;
		}

		// write Id and type combo in the form of [ID:5][TYPE:3], store extra encoded number with id in it if 31
		// return error if not successful
		bool WriteId(int id, int type)
		{
			// see above notation
			byte id5 = (byte)(id < 31 ? id : 31); 	// For ID >= 31 we write an extra encoded number.
			// For example, ID 5 with Int32 gives 0x2A, and ID 40 with VarSize gives FC then 28.
			// The reader needs IDs above 0 that strictly ascend within a collection.
			id5 = (byte)((id5 << 3) | type);

			// Short 5 bit ID + 3 bit Type
			if (!Write(id5))
				return false;
				
			if (id >= 31 && !WriteNumber((ulong)id))
			{
				return false;
			}

			return true;
		}

		// Write an array for future writing of Data block items
		public bool WriteArray(int id, int size)
		{
			// The reader rejects Array counts below 2, so a single item is written as a Collection
			// without a count. Each item is closed by WriteEnd, and no separate terminator follows
			// the last one.
			if (size == 0)
				return false;

			if (!WriteId(id, size == 1 ? (int)DataType.Collection : (int)DataType.Array))
				return false;

			return size <= 1 || WriteNumber((ulong)size);
		}

		public bool WriteEnd()
		{
			// A 0 byte closes one array item or collection; at top level it ends the data.
			return Write(0);
		}

		/// <summary>
		///  Write Data block into buffer, blocks of zero bytes only are not written.
		/// 
		///  block header: id, type (see WriteId, WriteNumber)
		///  Simply writes, no sorting
		/// 
		///  The block type is chosen by the data size: 1, 2, 4 and 8 bytes get their own
		///  type, all other sizes are written as variable size block
		/// </summary>
		/// <param name="id"></param>
		/// <param name="src"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		public bool Write(int id, byte[] src, int offset, int count)
		{

			int n;
			// Do not write empty blocks
			for (n=0; n < count; n++)
				if (src[offset + n] != 0)
					break;
			
			// An absent block therefore stands for all zeros: Select returns false and the caller
			// keeps its default. A count of 0 writes nothing.
			if (n == count)
				return true;
			
			// VarSize must not be used for 1, 2, 4 or 8 bytes, because the reader rejects those
			// sizes.
			switch (count)
			{
				case 0: return true;
				case 1: if (!WriteId(id, (int)DataType.Byte)) return false; break;
				case 2: if (!WriteId(id, (int)DataType.Int16)) return false; break;
				case 4: if (!WriteId(id, (int)DataType.Int32)) return false; break;
				case 8: if (!WriteId(id, (int)DataType.Int64)) return false; break;
				default:
					if (!WriteId(id, (int)DataType.VarSize))
						return false;
					if (!WriteNumber((ulong)count))
						return false;
					break;
			}
			return Write(src, offset, count);
		}

		/// <summary>
		/// Write block with specified info, also if it holds zero bytes only
		/// </summary>
		/// <param name="id">Item ID</param>
		/// <param name="src"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		public bool Write0(int id, byte[] src, int offset, int count)
		{
			// Unlike Write, this keeps all-zero blocks.
			switch (count)
			{
				case 0: return true;
				case 1: if (!WriteId(id, (int)DataType.Byte)) return false; break;
				case 2: if (!WriteId(id, (int)DataType.Int16)) return false; break;
				case 4: if (!WriteId(id, (int)DataType.Int32)) return false; break;
				case 8: if (!WriteId(id, (int)DataType.Int64)) return false; break;
				default:
					if (!WriteId(id, (int)DataType.VarSize))
						return false;
					if (!WriteNumber((ulong)count))
						return false;
					break;
			}
			return Write(src, offset, count);
		}

		/// <summary>
		///  Write sorted data 
		///  Blocks of zero bytes only are not written.
		///  Write Data block into buffer with the byte order of the file
		/// 
		///  block header: id, type (see WriteId, WriteSorted, WriteNumber)
		/// 
		///  The block type is chosen by the data size: 1, 2, 4 and 8 bytes get their own
		///  type, all other sizes are written as variable size block
		/// </summary>
		/// <param name="id"></param>
		/// <param name="src"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		public bool SortedWrite(int id, byte [] src, int offset, int count)
		{
			// Optimized - Do not write empty blocks
			int n;
			for (n=0; n < count; n++)
				if (src[offset + n] != 0)
					break;
			
			if (n == count)
				return true;

			switch (count)
			{
				case 0: return true;
				case 1: if (!WriteId(id, (int)DataType.Byte)) return false; break;
				case 2: if (!WriteId(id, (int)DataType.Int16)) return false; break;
				case 4: if (!WriteId(id, (int)DataType.Int32)) return false; break;
				case 8: if (!WriteId(id, (int)DataType.Int64)) return false; break;
				default:
					if (!WriteId(id, (int)DataType.VarSize))
						return false;
					if (!WriteNumber((ulong)count))
						return false;
					break;
			}
			return WriteSorted(src, offset, count);
		}

		public bool Write(int id, sbyte val)
		{
			byte [] val1 = new byte [1] { (byte)val };
			return Write(id, val1, 0, 1);
		}

		public bool Write(int id, byte val)
		{
			byte [] val1 = new byte [1] { val };
			return Write(id, val1, 0, 1);
		}

		public bool Write (int id, Int16 val)
		{
			// Values are narrowed to the smallest width that holds them. Readers sign-extend, so
			// the reader's signedness must match the writer's: 200 written as UInt16 is stored as
			// C8 and reads back through Int32 as -56.
			if (val >= -128 && val <= 127)
				return Write (id, (sbyte)val);
			
			byte[] val1 = BitConverter.GetBytes(val);
			return SortedWrite(id, val1, 0, 2);
		}

		public bool Write(int id, UInt16 val)
		{
			if (val >= 0 && val <= 255)
				return Write(id, (byte)val);
			byte[] val1 = BitConverter.GetBytes(val);
			return SortedWrite(id, val1, 0, 2);
		}

		public bool Write(int id, Int32 val)
		{
			if (val >= -32768 && val <= 32767)
				return Write(id, (Int16)val);
			byte[] val1 = BitConverter.GetBytes(val);
			return SortedWrite(id, val1, 0, 4);
		}

		public bool Write(int id, UInt32 val)
		{
			if (val >= 0 && val <= 65535)
				return Write(id, (UInt16)val);
			byte[] val1 = BitConverter.GetBytes(val);
			return SortedWrite(id, val1, 0, 4);
		}

		public bool Write(int id, Int64 val)
		{
			if (val >= -2147483648 && val <= 2147483647)
				return Write(id, (Int32)val);
			byte[] val1 = BitConverter.GetBytes(val);
			return SortedWrite(id, val1, 0, 8);
		}

		public bool Write(int id, UInt64 val)
		{
			if (val >= 0 && val <= 4294967295)
				return Write(id, (UInt32)val);
			byte[] val1 = BitConverter.GetBytes(val);
			return SortedWrite(id, val1, 0, 8);
		}

		public bool Write(int id, Single val)
		{
			// Floating-point values are never narrowed, unlike integers.
			byte[] val1 = BitConverter.GetBytes(val);
			return SortedWrite(id, val1, 0, 4);
		}

		public bool Write(int id, Double val)
		{
			byte[] val1 = BitConverter.GetBytes(val);
			return SortedWrite(id, val1, 0, 8);
		}

		public bool Write(int id, Uuid uuid)
		{
			// Not byte-reversed, and skipped when all sixteen bytes are zero.
			return Write(id, uuid.ToBytes(), 0, 16);
		}

		public void WriteFile(string fileName) {
			// FileMode.Create overwrites an existing file; only the first pos bytes are written.
			using (FileStream f = new FileStream(fileName, FileMode.Create)) {
				f.Write(data, 0, pos);
			}
		}

		/// <summary>
		/// Write the fixed array extension header for following WriteFixedArray item calls.
		/// 
		/// Block header with Tsf.DataType.Ext then 
		/// 	byte Tsf.Extension.FixedArray then 
		/// 	encoded item size in bytes
		/// 	encoded item count
		/// </summary>
		/// <param name="count"></param>
		/// <param name="itemSize">item size in bytes 1,2,4,8</param>
		/// <returns></returns>
		public bool WriteFixedArray(int id, int count, int itemSize)
		{
			// Kept for the item writers, which convert each value to this size. The number of
			// items written must equal count.
			dataSize = itemSize;
			if (!WriteId(id, (int)DataType.Ext))
				return false;
			if (!Write((byte)(Extension.FixedArray)))
				return false;
			if (!WriteNumber((ulong)itemSize))
				return false;
			return WriteNumber((ulong)count);
		}

		public bool WriteFixedArray(sbyte data)
		{
			switch (dataSize){
				case 1: return Write((byte)data);
				case 2: return WriteSorted(BitConverter.GetBytes((Int16)data), 0, 2);
				case 4: return WriteSorted(BitConverter.GetBytes((Int32)data), 0, 4);
				case 8: return WriteSorted(BitConverter.GetBytes((Int64)data), 0, 8);
				// Sets Error, so later ReadToken calls on this object return Error.
				default: status = Status.Error; break;
			}
			return false;
		}

		public bool WriteFixedArray(Int16 data)
		{
			switch (dataSize){
				// Narrowing happens only when the value fits; otherwise nothing is written and
				// status becomes Error.
				case 1: if (data >= -128 && data <= 127) return Write((byte)data); break;
				case 2: return WriteSorted(BitConverter.GetBytes(data), 0, 2);
				case 4: return WriteSorted(BitConverter.GetBytes((Int32)data), 0, 4);
				case 8: return WriteSorted(BitConverter.GetBytes((Int64)data), 0, 8);
				default: break;
			}
			status = Status.Error;
			return false;
		}

		public bool WriteFixedArray(Int32 data)
		{
			switch (dataSize){
				case 1: if (data >= -128 && data <= 127) return Write((byte)data); break;
				case 2: if (data >= -32768 && data <= 32767) return WriteSorted(BitConverter.GetBytes((Int16)data), 0, 2); break;
				case 4: return WriteSorted(BitConverter.GetBytes(data), 0, 4);
				case 8: return WriteSorted(BitConverter.GetBytes((Int64)data), 0, 8);
				default: break;
			}
			status = Status.Error;
			return false;
		}

		public bool WriteFixedArray(Int64 data)
		{
			switch (dataSize){
				case 1: if (data >= -128 && data <= 127) return Write((byte)data); break;
				case 2: if (data >= -32768 && data <= 32767) return WriteSorted(BitConverter.GetBytes((Int16)data), 0, 2); break;
				case 4: if (data >= -2147483648 && data <= 2147483647) return WriteSorted(BitConverter.GetBytes((Int32)data), 0, 4); break;
				case 8: return WriteSorted(BitConverter.GetBytes(data), 0, 8);
				default: break;
			}
			status = Status.Error;
			return false;
		}

		public bool WriteFixedArray(byte data)
		{
			switch (dataSize){
				case 1: return Write(data);
				case 2: return WriteSorted(BitConverter.GetBytes((UInt16)data), 0, 2);
				case 4: return WriteSorted(BitConverter.GetBytes((UInt32)data), 0, 4);
				case 8: return WriteSorted(BitConverter.GetBytes((UInt64)data), 0, 8);
				default: status = Status.Error; break;
			}
			return false;
		}

		public bool WriteFixedArray(UInt16 data)
		{
			switch (dataSize){
				case 1: if (data <= 255) return Write((byte)data); break;
				case 2: return  WriteSorted(BitConverter.GetBytes(data), 0, 2);
				case 4: return WriteSorted(BitConverter.GetBytes((UInt32)data), 0, 4);
				case 8: return WriteSorted(BitConverter.GetBytes((UInt64)data), 0, 8);
				default: break;
			}
			status = Status.Error;
			return false;
		}

		public bool WriteFixedArray(UInt32 data)
		{
			switch (dataSize){
				case 1: if (data <= 255) return Write((byte)data); break;
				case 2: if (data <= 65535) return WriteSorted(BitConverter.GetBytes((UInt16)data), 0, 2); break;
				case 4: return WriteSorted(BitConverter.GetBytes(data), 0, 4);
				case 8: return WriteSorted(BitConverter.GetBytes((UInt64)data), 0, 8);
				default: break;
			}
			status = Status.Error;
			return false;
		}

		public bool WriteFixedArray(UInt64 data)
		{
			switch (dataSize){
				case 1: if (data <= 255) return Write((byte)data); break;
				case 2: if (data <= 65535) return WriteSorted(BitConverter.GetBytes((UInt16)data), 0, 2); break;
				case 4: if (data <= 4294967295) return WriteSorted(BitConverter.GetBytes((UInt32)data), 0, 4); break;
				case 8: return WriteSorted(BitConverter.GetBytes(data), 0, 8);
				default: break;
			}
			status = Status.Error;
			return false;
		}

		public bool WriteFixedArray(Single data)
		{
			switch (dataSize){
				case 4: return WriteSorted(BitConverter.GetBytes(data), 0, 4);
				// Widened to double.
				case 8: return WriteSorted(BitConverter.GetBytes((Double)data), 0, 8);
				default: status = Status.Error; break;
			}
			return false;
		}

		public bool WriteFixedArray(Double data)
		{
			switch (dataSize){
				// Narrowed to float, which can lose precision.
				case 4: return WriteSorted(BitConverter.GetBytes((float)data), 0, 4);
				case 8: return WriteSorted(BitConverter.GetBytes(data), 0, 8);
				default: status = Status.Error; break;
			}
			return false;
		}

		public bool WriteFixedArray(Uuid data)
		{
			if (dataSize != 16) {
				status = Status.Error;
				return false;
			}
			
			// Raw 16 bytes, not reversed; valid only for an item size of 16.
			return Write(data.ToBytes(), 0, 16);
		}

		/// <summary>
		/// Write the variable size array extension header for following WriteVarArray item calls.
		/// 
		/// Block header with Tsf.DataType.Ext then 
		/// 	byte Tsf.Extension.VarArray then 
		/// 	encoded item count
		/// Each item is written as encoded size followed by its data.
		/// </summary>
		/// <param name="count">Number of items in the array.</param>
		/// <returns></returns>
		public bool WriteVarArray(int id, int count)
		{
			// Unlike FixedArray there is no item size here; each item carries its own encoded
			// size.
			if (!WriteId(id, (int)DataType.Ext))
				return false;
			if (!Write((byte)(Extension.VarArray)))
				return false;
			return WriteNumber((ulong)count);
		}

		public bool WriteVarArray(byte[] data, int offset, int size) {
			if (!WriteNumber((ulong)size))
				return false;
			return Write(data, offset, size);
		}

		public bool WriteVarArraySorted(byte[] data, int offset, int size) {
			if (!WriteNumber((ulong)size))
				return false;
			return WriteSorted(data, offset, size);
		}

		public bool WriteVarArray(sbyte data)
		{
			if (!WriteNumber(1))
				return false;
			
			return Write((byte)data);
		}

		public bool WriteVarArray(Int16 data)
		{
			// Items are narrowed like the Write overloads; the per-item size tells the reader the
			// width.
			if (data >= -128 && data <= 127)
				return WriteVarArray((sbyte)data);

			if (!WriteNumber(2))
				return false;

			return WriteSorted(BitConverter.GetBytes(data), 0, 2);
		}

		public bool WriteVarArray(Int32 data)
		{
			if (data >= -32768 && data <= 32767)
				return WriteVarArray((Int16)data);

			if (!WriteNumber(4))
				return false;

			return WriteSorted(BitConverter.GetBytes(data), 0, 4);
		}

		public bool WriteVarArray(Int64 data)
		{
			if (data >= -2147483648 && data <= 2147483647)
				return WriteVarArray((Int32)data);

			if (!WriteNumber(8))
				return false;

			return WriteSorted(BitConverter.GetBytes(data), 0, 8);
		}

		public bool WriteVarArray(byte data)
		{
			if (!WriteNumber(1))
				return false;
			
			return Write(data);
		}

		public bool WriteVarArray(UInt16 data)
		{
			if (data <= 255)
				return WriteVarArray((byte)data);

			if (!WriteNumber(2))
				return false;

			return WriteSorted(BitConverter.GetBytes(data), 0, 2);
		}

		public bool WriteVarArray(UInt32 data)
		{
			if (data <= 65535)
				return WriteVarArray((UInt16)data);

			if (!WriteNumber(4))
				return false;

			return WriteSorted(BitConverter.GetBytes(data), 0, 4);
		}

		public bool WriteVarArray(UInt64 data)
		{
			if (data <= 4294967295)
				return WriteVarArray((UInt32)data);

			if (!WriteNumber(8))
				return false;

			return WriteSorted(BitConverter.GetBytes(data), 0, 8);
		}

		public bool WriteVarArray(Single data)
		{
			if (!WriteNumber(4))
				return false;

			return WriteSorted(BitConverter.GetBytes(data), 0, 4);
		}

		public bool WriteVarArray(Double data)
		{
			if (!WriteNumber(8))
				return false;

			return WriteSorted(BitConverter.GetBytes(data), 0, 8);
		}

		public bool WriteVarArray(Uuid data)
		{
			if (!WriteNumber(16))
				return false;

			return Write(data.ToBytes(), 0, 16);
		}

		//------------------------------------------
		// END: WRITE Functions
		//------------------------------------------

		
		//------------------------------------------
		// READ Functions
		//------------------------------------------
		// Load TSF from a copy of an existing memory buffer
		public void Open(byte [] data, int offset, int size)
		{
			pos = 0;
			// The data is copied, so the caller's buffer may change afterwards. Size 0 gives an
			// empty buffer, and the first ReadToken returns EndOfStream.
			this.data = new byte[size];
			if (size != 0)
				Array.Copy(data, offset, this.data, 0, size);
			reverse = false;
			ReadHeader();
		}

		void ReadHeader()
		{
			// Without a recognised signature, pos stays 0 and data is read in platform order.
			if (data.Length >= 4 && data[0] == 1 && data[1] == 0xE1) {
				if (data[2] == 0x74 && data[3] == 0x73) { // Little endian
					reverse = !BitConverter.IsLittleEndian;
					pos = 4;
				} else if (data[2] == 0x73 && data[3] == 0x74) { // Big endian
					reverse = BitConverter.IsLittleEndian;
					pos = 4;
				}
			}
		}

		// Open for reading from file
		public void ReadFile(string fileName)
		{
			pos = 0;
			data = null;
			reverse = false;

			using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
				data = new byte[file.Length];
				file.Read (data, 0, data.Length);
				ReadHeader();
			}
		}

		public int Available 
		{
			get
			{
				return data.Length - pos;
			}
		}

		public bool Read(byte [] data, int offset, int size)
		{
			if (size == 0)
				return true;
			
			// All or nothing: on short data nothing is copied and pos stays where it was.
			if (Available < size)
				return false;
				
			Array.Copy(this.data, pos, data, offset, size);
			pos += size;
			return true;
		}

		public bool Read(ref byte[] bytes) {
			// Sized from the DataSize of the last token.
			bytes = new byte[DataSize];
			return Read(bytes, 0, DataSize);
		}

		public void SkipData()
		{
			// If fewer than dataSize bytes remain, pos does not move.
			if (Available >= dataSize)
				pos += dataSize;
		}

		// Read sorted data with adjustment to the current platform byte order into the given buffer
		public bool ReadSorted(byte [] data, int offset, int size)
		{
			if (!Read(data, offset, size))
				return false;
			
			// change the byte order if platform native endianess differs from the saved format one
			if (reverse)
				Array.Reverse(data, offset, size);
			return true;
		}

		/// <summary>
		/// Read encoded number: one byte, or after FF markers 2, 4 or 8 bytes in the byte order of the file
		/// </summary>
		/// <param name="num"></param>
		/// <returns></returns>
		bool GetNumber(ref ulong num)
		{
			byte[] bytes = new byte[8];
			if (!Read(bytes, 0, 1))
				return false;

			// Mirror of WriteNumber: the markers FF, FF FF and FF FF FF FF step up to 2, 4 and 8
			// bytes. An all-FF 8-byte value is rejected.
			if (bytes[0] != 0xFF) {
				num = bytes[0];
				return true;
			}
			
			// If 255 in encoded byte - we read next one and compare
			if (!ReadSorted(bytes, 0, 2))
				return false;
			
			ushort num1 = BitConverter.ToUInt16(bytes, 0);
			if (num1 != 0xffff) {
				num = num1;
				return true;
			}

			// If 255, 255 we have extend it to next 4 bytes!
			if (!ReadSorted(bytes, 0, 4))
				return false;

			uint num2 = BitConverter.ToUInt32(bytes, 0);
			if (num2 != 0xffffffff) {
				num = num2;
				return true;
			}

			// if 255, 255, 255, 255 - we have extend it to next 8
			if (!ReadSorted(bytes, 0, 8))
				return false;

			ulong num3 = BitConverter.ToUInt64(bytes, 0);
			if (num3 != 0xffffffffffffffff) {
				num = num3;
				return true;
			}

			return false;
		}

		// returns true if size is in range of the buffered data
		public bool IsAvailable(int size)
		{
			return Available >= size;
		}
		
		/// <summary>
		/// The main Tsf Reader function of which to call from any other derived functions.
		/// Reads the next block header.
		/// </summary>
		/// <returns>Returns Token - See Token enumeration - all tokens what can be read.
		/// EndOfStream - data end, Data - original data read</returns>
		public Token ReadToken()
		{
			byte [] bytes = new byte[1];
			ulong num = 0;

			// A terminal status is sticky.
			if (status >= Status.End)
				return (Token)this.status;

			// Reset for each token so that sizes from the previous block do not carry over.
			dataSize = 0;
			count = 0;
			ext = 0;
			dataCount = 0;

			while (true) {

				if (!Read(bytes, 0, 1)) {
					// Running out of data at top level is a normal end; inside a collection or
					// array it is an Error.
					if (level == 0) {
						this.status = Status.EndOfStream;
						return Token.EndOfStream;
					}
					break;
				}

				// Read Block ID and decode it if ID == 31 the next encoded number contains the ID
				// id 0 is the end of block: Token.End, Token.EndOfArray or Token.EndOfCollection
				id = bytes[0] >> 3;
				if (id == 0) {
					// 02 is a filler byte and is ignored; any other ID-0 byte except 00 is
					// invalid.
					if (bytes[0] == 2)
						continue;
					if (bytes[0] != 0)
						break;

					// A collection is an array with count 1, so its closing 00 reports EndOfArray.
					// EndOfCollection means an array item ended and more items follow at the same
					// level. currId is reset so the next item's IDs start over.
					levelData[level].currId = 0;
					if (level != 0) {
						if (--levelData[level - 1].count == 0) {
							level--;
							return Token.EndOfArray;
						} else
							return Token.EndOfCollection;
					}
					this.status = Status.End;
					return Token.End;
				}

				if (id == 31) {
					if (!GetNumber(ref num))
						break;
					// Extended IDs must be 31 or more and fit in an int; smaller IDs must use the
					// short form.
					id = (int)num;
					if (id < 31 || num > 0x7FFFFFFF)
						break;
				}

				// Ids must ascend within a collection
				if (id <= levelData[level].currId)
					break;
				levelData[level].currId = id;

				switch (bytes[0] & ((1 << 3) - 1))
				{
					// Read all size defined data items first
					// dataCount remains 0.
					case (int)DataType.Byte:
						// This only checks that the data is there; the caller must read or skip
						// dataSize bytes before the next token.
						if (IsAvailable(dataSize = 1))
							return Token.Data;
						break;

					case (int)DataType.Int16:
						if (IsAvailable(dataSize = 2))
							return Token.Data;
						break;

					case (int)DataType.Int32:
						if (IsAvailable(dataSize = 4))
							return Token.Data;
						break;

					case (int)DataType.Int64:
						if (IsAvailable(dataSize = 8))
							return Token.Data;
						break;

					case (int)DataType.VarSize:
						// The limit keeps the cast to int non-negative.
						if (!GetNumber(ref num) || num > 0x7FFFFFFF)
							break;
						dataSize = (int)num;
						// sizes 1, 2, 4 and 8 have their own block types
						if (dataSize == 1 || dataSize == 2 || dataSize == 4 || dataSize == 8 || !IsAvailable(dataSize))
							break;
						return Token.Data;

					case (int)DataType.Collection:
						levelData[level].count = count = 1;
						// Reaching level 8 is an Error.
						if (++level == levelData.Length)
							break;
						return Token.Collection;

					case (int)DataType.Array:
						if (!GetNumber(ref num) || num > 0x7FFFFFFF)
							break;
						count = (int)num;
						// Counts 0 and 1 are invalid, matching WriteArray.
						if (count <= 1)
							break;
						levelData[level].count = count;
						if (++level == levelData.Length)
							break;
						return Token.Array;

					case (int)DataType.Ext:
						// Clear data items - further Read(...)/SkipData() should initiate work on it
						if (!Read(bytes, 0, 1))
							break;

						// Ext - not included in levelData because Ext Types support only one level of data
						ext = bytes[0];
						switch (ext)
						{
							case (int)Extension.FixedArray:
								if (!GetNumber(ref num) || num > 0x7FFFFFFF)
									break;
								dataSize = (int)num;
								if (!GetNumber(ref num) || num > 0x7FFFFFFF)
									break;
								dataCount = (int)num;
								// Only the first item is checked here; SelectNextItem checks the
								// rest. A count of 0 is an Error.
								if ( dataCount == 0 || !IsAvailable(dataSize))
									break;
								return Token.Ext;
							case (int)Extension.VarArray:
								if (!GetNumber(ref num) || num > 0x7FFFFFFF)
									break;
								dataCount = (int)num;
								// The first item's size is read now, so after Token.Ext DataSize
								// refers to item 1.
								if (dataCount == 0 || !GetNumber(ref num) || num > 0x7FFFFFFF)
									break;
								dataSize = (int)num;
								return Token.Ext;
							default:
								// Other extensions pass only with a zero low nibble. They carry no
								// payload, and DataSize stays 0.
								if ((ext & 0x0f) != 0)
									break;
								return Token.Ext;
						}
						break;
				
					default:
						break;
				}
				break;
			}

			this.status = Status.Error;
			return Token.Error;
		}

		// continue reading VarArray or FixedArray extensions
		// returns true and dataSize = next block size, or returns false (and sets this.status = Error on invalid data) if no other data left
		public bool SelectNextItem()
		{
			// dataCount includes the current item. For example, with count 3, item 1 is selected
			// after Token.Ext; the next two calls return true and the third returns false.
			if (dataCount == 0)
				return false;

			if (--dataCount == 0)
				return false;

			switch (ext) {
				case (int)Extension.VarArray:
					ulong num = 0;
					// VarArray items read their own size; FixedArray items reuse dataSize.
					if (GetNumber(ref num) && num <= 0x7FFFFFFF) {
						dataSize = (int)num;
						if (IsAvailable(dataSize))
							return true;
					}
					break;

				case (int)Extension.FixedArray:
					if (IsAvailable(dataSize)) {
						return true;
					}
					break;

				default:
					break;					
			}

			status = Status.Error;
			return false;
		}


		#region Read Overloads
		public bool Read(ref sbyte data)
		{
			long data1 = 0;
			// Read through the Int64 reader, then range-checked. When out of range, the bytes are
			// consumed but data is left unchanged.
			if (!Read(ref data1))
				return false;

			if (data1 > 127)
				return false;

			if (data1 < -128)
				return false;

			data = (sbyte)data1;

			return true;
		}

		public bool Read(ref Int16 data)
		{
			long data1 = 0;
			if (!Read(ref data1))
				return false;

			if (data1 > 32767)
				return false;
			if (data1 < -32768)
				return false;

			data = (Int16)data1;

			return true;
		}

		public bool Read(ref Int32 data)
		{
			long data1 = 0;
			if (!Read(ref data1))
				return false;
			
			if (data1 > 2147483647)
				return false;
			
			if (data1 < -2147483648)
				return false;

			data = (Int32)data1;

			return true;
		}

		/// <summary>
		/// Sign-extends 1, 2 and 4 byte data, so the single byte FB gives -5. Other sizes skip the
		/// block and return false.
		/// </summary>
		public bool Read(ref Int64 data)
		{
			byte[] bytes = new byte[8];

			switch (dataSize)
			{
				case 1:
					Read(bytes, 0, 1);
					data = (sbyte)bytes[0];
					return true;
				
				case 2:
					ReadSorted(bytes, 0, 2);
					data = BitConverter.ToInt16(bytes, 0);
					return true;

				case 4:
					ReadSorted(bytes, 0, 4);
					data = BitConverter.ToInt32(bytes, 0);
					return true;
				
				case 8:
					ReadSorted(bytes, 0, 8);
					data = BitConverter.ToInt64(bytes, 0);
					return true;
			}
			SkipData();
			return false;
		}

		public bool Read(ref byte data)
		{
			ulong data1 = 0;
			if (!Read(ref data1))
				return false;

			if (data1 > 0xff)
				return false;

			data = (byte)data1;

			return true;
		}

		public bool Read(ref UInt16 data)
		{
			ulong data1 = 0;
			if (!Read(ref data1))
				return false;

			if (data1 > 0xffff)
				return false;

			data = (UInt16)data1;
			
			return true;
		}

		public bool Read(ref UInt32 data)
		{
			ulong data1 = 0;
			if (!Read(ref data1))
				return false;

			if (data1 > 0xffffffff)
				return false;

			data = (UInt32)data1;
			return true;
		}

		/// <summary>
		/// Zero-extends, so the single byte FB gives 251.
		/// </summary>
		public bool Read(ref UInt64 data)
		{
			byte[] bytes = new byte[8];

			switch (dataSize)
			{
				case 1:
					Read(bytes, 0, 1);
					data = bytes[0];
					return true;
				
				case 2:
					ReadSorted(bytes, 0, 2);
					data = BitConverter.ToUInt16(bytes, 0);
					return true;

				case 4:
					ReadSorted(bytes, 0, 4);
					data = BitConverter.ToUInt32(bytes, 0);
					return true;
				
				case 8:
					ReadSorted(bytes, 0, 8);
					data = BitConverter.ToUInt64(bytes, 0);
					return true;

			}
			SkipData();
			return false;
		}

		public bool Read(ref float data)
		{
			byte[] bytes = new byte[8];

			switch (dataSize)
			{
				case 4:
					ReadSorted(bytes, 0, 4);
					data = BitConverter.ToSingle(bytes, 0);
					return true;
				
				case 8:
					ReadSorted(bytes, 0, 8);
					data = (float)BitConverter.ToDouble(bytes, 0);
					return true;

				// Integer writers may have narrowed a whole value to 1 or 2 bytes, which are read
				// as signed.
				case 1:
					ReadSorted(bytes, 0, 1);
					data = (sbyte)bytes[0];
					return true;
				
				case 2:
					ReadSorted(bytes, 0, 2);
					data = BitConverter.ToInt16(bytes, 0);
					return true;

			}
			SkipData();
			return false;
		}

		public bool Read(ref double data)
		{
			byte[] bytes = new byte[8];

			switch (dataSize)
			{
				case 8:
					ReadSorted(bytes, 0, 8);
					data = BitConverter.ToDouble(bytes, 0);
					return true;
				
				case 4:
					ReadSorted(bytes, 0, 4);
					data = BitConverter.ToSingle(bytes, 0);
					return true;

				case 1:
					ReadSorted(bytes, 0, 1);
					data = (sbyte)bytes[0];
					return true;
				
				case 2:
					ReadSorted(bytes, 0, 2);
					data = BitConverter.ToInt16(bytes, 0);
					return true;
					
			}
			SkipData();
			return false;
		}

		public bool Read(ref Uuid data)
		{
			byte[] bytes = new byte[16];

			switch (dataSize)
			{
				// Only 16-byte blocks are accepted; bytes are taken as stored, without reversing.
				case 16:
					Read(bytes, 0, 16);
					data = new Uuid(bytes);
					return true;

			}
			SkipData();
			return false;
		}
		#endregion

		#region Read Routines
		/// <summary>
		/// Return true and stops to the ID encountered.
		/// Otherwise Read returns false and position marks at the last element
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public bool Select(int id)
		{
			// Closed or incomplete file reading
			if (status >= Status.End)
				return false;

			// Next item - if left from last iteration (set counter to 0, choose next item)
			if (dataCount != 0)
				while (SelectNextItem())
					SkipData();

			// Leftover extension items are skipped first. Because IDs ascend, meeting a higher ID
			// or the end of the level means the ID is absent; the reader is then rewound to that
			// token so the next call sees it again.
			int lev = level;

			while (true) {
				// Start of each token, used for rewinding.
				int pos = this.Pos;
				switch (ReadToken()) {
					//
					// If any data is encountered at this level, check if compares against requested Id.
					//
					case Token.Data:
					case Token.Ext:
						if (level == lev && this.id >= id) {
							if (this.id == id)
								return true;
							Pos = pos;
							dataCount = 0;
							// Cleared so that re-reading the same ID passes the ascending check.
							levelData[level].currId = 0;
							return false;
						}
						// Lower IDs and anything in nested levels are skipped, along with all
						// their extension items.
						do
							SkipData();
						while (SelectNextItem());
						break;

					case Token.Collection:
					case Token.Array:
						if (level == lev + 1) { // Is the collection or array at the selected level?
							if (this.id >= id) {
								// place this.Pos at the element start, returns false and resumes on next read element 
								Pos = pos;
								// Undoes the level entered by ReadToken.
								level--;
								levelData[level].currId = 0;
								return false;
							}
						}
						break;
					case Token.EndOfCollection:
						if (level == lev) {
							// End of the current collection, hence we return false and let normal collection element iteration to work out
							Pos = pos;
							// Restores the parent count that ReadToken decremented; it is
							// decremented again when the 00 is read a second time.
							levelData[level - 1].count++;
							levelData[level].currId = 0;
							return false;
						}
						break;
					case Token.EndOfArray:
						if (level + 1 == lev) {	// Is the array we are enumerating elements of?
							// place this.Pos before the end - undoing EndOfArray
							Pos = pos;
							// Re-enters the level ReadToken left and restores its count.
							levelData[level++].count++;
							levelData[level].currId = 0;
							return false;
						}
						break;
					// End, EndOfStream and Error return without rewinding.
					default:
						return false;
				}
			}
		}
		
		/// <summary>
		/// Similiarly to Select...
		/// 
		/// If Array ID encountered returns item count
		/// Else - 0
		/// </summary>
		/// <param name="id">ID of the array to count</param>
		/// <returns></returns>
		public int ReadArraySize(int id)
		{
			// Closed or incomplete file reading
			if (status >= Status.End)
				return 0;

			// Next item - if left from last iteration (set counter to 0, choose next item)
			if (dataCount != 0)
				while (SelectNextItem())
					SkipData();

			// Like Select, but on a match it stays inside the array, with the level raised, and
			// returns its count: 1 for a collection. Data blocks never match, and absent IDs
			// return 0.
			int lev = level;

			while (true) {
				int pos = this.Pos;
				switch (ReadToken()) {
					//
					// If any data is encountered at this level, check if compares against requested Id.
					//
					case Token.Data:
					case Token.Ext:
						if (level == lev && this.id >= id) {
							Pos = pos;
							dataCount = 0;
							levelData[level].currId = 0;
							return 0;
						}
						do
							SkipData();
						while (SelectNextItem());
						break;

					//
					// A collection counts as array of one item
					//
					case Token.Collection:
					case Token.Array:
						if (level == lev + 1) { // Is the array at the selected level?
							if (this.id >= id) {
								if (this.id == id)
									return count;

								// place this.Pos at the array element start, returns 0 and resumes on next read element 
								Pos = pos;
								level--;
								levelData[level].currId = 0;
								return 0;
							}
						}
						break;
					case Token.EndOfCollection:
						if (level == lev) {
							// End of the current collection, hence we return 0 and let normal collection element iteration to work out
							Pos = pos;
							levelData[level - 1].count++;
							levelData[level].currId = 0;
							return 0;
						}
						break;
					case Token.EndOfArray:
						if (level + 1 == lev) {	// Is the array we are enumerating elements of?
							// place this.Pos before the end - undoing EndOfArray
							Pos = pos;
							levelData[level++].count++;
							levelData[level].currId = 0;
							return 0;
						}
						break;
					default:
						return 0;
				}
			}
		}

		// Skip collection or array and any nested data
		// Quite the same as select
		bool SkipCollectionOrArray(bool skipCollectionOnly)
		{
			// Closed or incomplete file reading
			if (status >= Status.End)
				return false;

			// Next item - if left from last iteration (set counter to 0, choose next item)
			if (dataCount != 0)
				while (SelectNextItem())
					SkipData();

			// Call this when already inside the collection or array. With skipCollectionOnly it
			// also stops at the end of an array item that is not the last; otherwise it stops only
			// when the array itself closes. A single collection closes with EndOfArray, so both
			// modes stop there.
			int lev = this.level;

			while (true) {
				switch (ReadToken()) {
					case Token.Data:
					case Token.Ext:
						do
							SkipData();
						while (SelectNextItem());
						break;

					case Token.Collection:
					case Token.Array:
						// Nested levels are walked through; their ends occur at deeper levels and
						// do not stop the loop.
						break;
					case Token.EndOfCollection:
						if (skipCollectionOnly) {
							if (level == lev)
								return true;
						}
						break;
					case Token.EndOfArray:
						if (level + 1 == lev)	// Is the array we are enumerating elements of?
							return true;
						break;    

					default:
						return false;
				}
			}
		}

		// We Skip entire collection - including collections and arrays encountered there
		public bool SkipCollection()
		{
			return SkipCollectionOrArray(true);
		}

		// We skip entire array - including collections and arrays encountered there
		public bool SkipArray()
		{
			return SkipCollectionOrArray(false);
		}
		#endregion
	}
}
