using System;

namespace Zendatia.Tsf
{
	/// <summary> Custom base32 string representations</summary>
	public static class Base32String
	{
		/// <summary> Character set for base32 encoding </summary>
		static char[] base32Charset = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ".ToCharArray();

		/// <summary> Get base32 character at the specified offset </summary>
		/// <param name="data">byte array of data representation </param>
		/// <param name="startIndex">index offset to refer </param>
		/// <param name="startBit">offset position in byte (0bit to 7bit)</param>
		/// <returns>base32 character</returns>
		static char ToBase32CharBE(byte[] data, int startIndex, int startBit)
		{
			// A group starts at bit startBit and runs toward higher bits. From startBit 4 up, it
			// spills into the low bits of the preceding byte, so startIndex must then be at least
			// 1.
			byte v = (byte)(data[startIndex] >> startBit);
			if (startBit >= 4) {
				v |= (byte)(data[startIndex - 1] << (8 - startBit));
			}
			return base32Charset[v & 31];
		}

		/// <summary> Set base32 character at the specified offset </summary>
		/// <param name="data">byte array of data representation </param>
		/// <param name="startIndex">index offset to refer </param>
		/// <param name="startBit">offset position in byte (0bit to 7bit)</param>
		/// <returns>true if succeeded</returns>
		static bool SetBase32CharBE(byte[] data, int startIndex, int startBit, char ch)
		{
			// Lowercase input is accepted.
			int v = Array.IndexOf(base32Charset, Char.ToUpper(ch));
			if (v < 0) {
				return false;
			}
			if (startBit <= 3) {
				data[startIndex] &= (byte)~(31 << startBit);
				data[startIndex] |= (byte)((byte)v << startBit);
			} else {
				data[startIndex] &= (byte)~(31 << startBit);
				data[startIndex] |= (byte)((byte)v << startBit);
				// The top (startBit - 3) bits of the value go into the low bits of the preceding
				// byte. Other bits stay as they were, so the target array must start zeroed.
				data[startIndex - 1] &= (byte)~(31 >> (8 - startBit));
				data[startIndex - 1] |= (byte)((byte)v >> (8 - startBit) & 31 >> (8 - startBit));
			}
			return true;
		}

		/// <summary> GUID to Base32 convertion</summary>
		/// <param name="bytes">Little endian 16 bytes byte array of GUID</param>
		/// <returns>29 length Base32 representation or empty string if conversion failed</returns>
		public static string FromUuidBytes(byte[] bytes)
		{
			// UUID version 4 has following data layout
			// xxxxxxxx - xxxx - 4xxx - cxxx - xxxxxxxxxxxx
			// where c <= 8..b (7 = 01x) variant bits

			// clone bytes
			byte[] b = (byte[])bytes.Clone();
			if (b == null || b.Length != 16) {
				return string.Empty;
			}

			// Only the top three bits of b[6] are checked (010). They are dropped below, and
			// ToUuidBytes puts 0x40 back.
			if ((b[6] & 0xe0 /*0x11100000*/) != 0x40 /*0x01000000*/) {
				return string.Empty;
			}

			// copy as big endian
			for (int i = 5; i >= 0; i--) {
				// Shifts b[0..6] right by three bits as one big-endian number and overwrites the
				// version bits in b[6]. Afterwards b[0] holds only five bits, which the first
				// group reads from bit 0.
				b[i + 1] &= 0x1f;
				b[i + 1] |= (byte)(b[i] << 5);
				b[i] >>= 3;
			}

			// convert to base32
			char[] c = new char[25];
			int oi = 0;
			int ob = 0;
			// 25 x 5 = 125 bits: five from b[0] plus all of b[1..15].
			for (int i = 0; i < 25; i++) {
				c[i] = Base32String.ToBase32CharBE(b, oi, ob);
				if (ob >= 5) {
					ob -= 5;
				} else {
					oi++;
					ob += 3;	// 8 - 5
				}
			}

			// The hyphens make 29 characters, and ToBytes and ToUuidBytes take the 25 without
			// them.
			return new string(c, 0, 5) + "-" + new string(c, 5, 5) + "-" + new string(c, 10, 5) + "-" + new string(c, 15, 5) + "-" + new string(c, 20, 5);
		}

		/// <summary> 25bit to Base32 convertion</summary>
		/// <param name="bytes">Little endian 4 bytes byte array</param>
		/// <returns>5 length Base32 representation or empty string if conversion failed</returns>
		public static string FromBytes25(byte[] bytes)
		{
			// bytes[0] is read as the most significant byte, and only its bit 0 fits in 25 bits.
			if (bytes.Length != 4 || (bytes[0] & 0xfe) != 0) {
				return string.Empty;
			}

			// convert to big endian 4 bytes array then to Base32
			int i;
			char[] c = new char[5];
			int oi = 1;
			int ob = 4;
			for (i = 0; i < 5; i++) {
				c[i] = Base32String.ToBase32CharBE(bytes, oi, ob);
				if (ob >= 5) {
					ob -= 5;
				} else {
					oi++;
					ob += 3;	// 8 - 5
				}
			}

			return new string(c, 0, 5);
		}

		/// <summary> 64bit to Base32 convertion</summary>
		/// <param name="bytes">Little endian 8 bytes byte array</param>
		/// <returns>13 length Base32 representation or empty string if conversion failed</returns>
		public static string FromBytes64(byte[] bytes)
		{
			// b[0] stays zero. 13 x 5 = 65 bits, so the first character carries one padding bit
			// and is always one of the first 16 charset characters, 2 to H.
			byte[] b = new byte[9];
			Array.Copy(bytes, 0, b, 1, 8);		// copy as big endian

			// convert to base32
			int i;
			char[] c = new char[13];
			int oi = 1;
			int ob = 4;
			for (i = 0; i < 13; i++) {
				c[i] = Base32String.ToBase32CharBE(b, oi, ob);
				if (ob >= 5) {
					ob -= 5;
				} else {
					oi++;
					ob += 3;	// 8 - 5
				}
			}

			return new string(c, 0, 13);
		}

		/// <summary> 32bit to Base32 convertion</summary>
		/// <param name="bytes">Little endian 4 bytes byte array</param>
		/// <returns>7 length Base32 representation or empty string if conversion failed </returns>
		public static string FromBytes32(byte[] bytes)
		{
			// 35 bits hold 32. The first character takes three zero bits from b[0] and the top two
			// bits of b[1], so it is always 2 to 5.
			byte[] b = new byte[5];
			Array.Copy(bytes, 0, b, 1, 4);		// copy as big endian

			// convert to base32
			int i;
			char[] c = new char[7];
			int oi = 1;
			int ob = 6;
			for (i = 0; i < 7; i++) {
				c[i] = Base32String.ToBase32CharBE(b, oi, ob);
				if (ob >= 5) {
					ob -= 5;
				} else {
					oi++;
					ob += 3;	// 8-5
				}
			}

			return new string(c, 0, 7);
		}

		/// <summary>Based on a byte[] length returnes a base32 string </summary>
		/// <param name="bytes">byte[] from Key, E6K, Audit.tsf etc. must by 4, 8 or 16</param>
		/// <returns>string based base32 encoded</returns>
		public static string FromBytes(byte[] bytes)
		{
			// A 16-byte array can still give an empty string if its version bits are rejected.
			switch (bytes.Length) {
			case 8: return FromBytes64(bytes);
			case 4: return FromBytes32(bytes);
			case 16: return FromUuidBytes(bytes);
			default: return string.Empty;
			}
		}

		/// <summary> Base32 to GUID (Variant 1) UUID V4 convertion</summary>
		/// <param name="base32String">25 length Base32 representation </param>
		/// <returns>Little endian 16 bytes GUID or null if conversion failed</returns>
		public static byte[] ToUuidBytes(string base32String)
		{
			// UUID version 4 has following data layout
			// xxxxxxxx - xxxx - 4xxx - cxxx - xxxxxxxxxxxx
			// where c <= 8..b (7 = 01x) variant bits

			// convert to big endian GUID
			byte[] b = new byte[16];
			int i;
			int oi = 0;
			int ob = 0;
			for (i = 0; i < 25; i++) {
				// Only the first 25 characters are read, and a shorter string throws.
				if (!Base32String.SetBase32CharBE(b, oi, ob, base32String[i])) {
					return null;
				}
				if (ob >= 5) {
					ob -= 5;
				} else {
					oi++;
					ob += 3;	// 8-5
				}
			}

			// copy to little endian GUID
			for (i = 0; i < 6; i++) {
				// Ascending order is required: b[i + 1] is read before its own shift, so its top
				// three bits move into b[i].
				b[i] <<= 3;
				b[i] |= (byte)(b[i + 1] >> 5);
			}

			// set version 4 b7 - b4
			b[6] = (byte)(0x40 | (b[6] & 0x1f));

			return b;
		}

		/// <summary> Base32 to 64bit convertion</summary>
		/// <param name="s">13 length Base32 representation </param>
		/// <returns>Little endian 8 bytes byte array</returns>
		public static byte[] ToBytes64(string s)
		{
			// convert to big endian 64bit
			byte[] b = new byte[9];
			int i;
			int oi = 1;
			int ob = 4;
			for (i = 0; i < 13; i++) {
				if (!Base32String.SetBase32CharBE(b, oi, ob, s[i])) {
					return null;
				}
				if (ob >= 5) {
					ob -= 5;
				} else {
					oi++;
					ob += 3;	// 8-5
				}
			}
			// A first character above H sets this padding byte, and the string is rejected.
			if (b[0] != 0) {
				return null;
			}

			// reduce
			byte[] c = new byte[8];
			Array.Copy(b, 1, c, 0, 8);
			return c;
		}

		/// <summary> Base32 to 32bit convertion</summary>
		/// <param name="s">7 length Base32 representation </param>
		/// <returns>Little endian 4 bytes byte array </returns>
		public static byte[] ToBytes32(string s)
		{
			// convert to big endian 32bit
			byte[] b = new byte[7];
			int i;
			int oi = 1;
			int ob = 6;
			for (i = 0; i < 7; i++) {
				if (!Base32String.SetBase32CharBE(b, oi, ob, s[i])) {
					return null;
				}
				if (ob >= 5) {
					ob -= 5;
				} else {
					oi++;
					ob += 3;	// 8-5
				}
			}
			// A first character above 5 sets b[0], and the string is rejected.
			if (b[0] != 0) {
				return null;
			}

			// reduce
			byte[] c = new byte[4];
			Array.Copy(b, 1, c, 0, 4);
			return c;
		}

		/// <summary> Base32 to byte[] convertion</summary>
		/// <param name="s"> string must be 7, 13 or 25 </param>
		/// <returns>byte[] or null if conversion failed</returns>
		public static byte[] ToBytes(string s)
		{
			switch (s.Length) {
			case 13: return ToBytes64(s);
			case 7: return ToBytes32(s);
			case 25: return ToUuidBytes(s);
			default: return null;
			}
		}
	}
}
