using System;
using System.IO;
using System.Runtime.InteropServices;


namespace Zendatia.Tsf
{
	/// <summary> Utc time with 1 second resolution.
	/// About 136 years after 1-Jan-1970 (midnight Thursday 1 Jan 1970) the ticks will overflow.
	/// </summary>
	public struct Utc
	{
		uint ticks;

		public uint Ticks {
			get { return ticks; }
		}

		public bool IsMinValue {
			get { return ticks == 1; }
		}

		public bool IsMaxValue {
			get { return ticks == uint.MaxValue; }
		}

		public bool IsZero {
			get { return ticks == 0; }
		}

		public readonly static Utc Zero = new Utc(0);

		public readonly static Utc MinValue = new Utc(1);

		public readonly static Utc MaxValue = new Utc(uint.MaxValue);


		public Utc(uint t)
		{
			this.ticks = t;
		}

		public Utc(System.DateTime dt)
		{
			// Subtracting half a second less than the epoch adds 0.5 s before the truncating
			// division, so this rounds to the nearest second: 10.6 s past the epoch gives (10.6 +
			// 0.5) / 1 = 11.
			long ticks = (dt.ToUniversalTime().Ticks - 621355967995000000) / 10000000;
			// 0 is kept for Zero, so times before the epoch plus half a second, or past the uint
			// range, become Zero rather than MinValue or MaxValue.
			if (ticks < 1 || ticks > uint.MaxValue) {
				this.ticks = 0;	// Utc.Zero
				return;
			}
			this.ticks = (uint)ticks;
		}

		public Utc(byte[] arr)
		{
			// Any length other than exactly 4 gives Zero. The bytes are read in native byte order,
			// so they must come from ToBytes on a machine with the same byte order.
			this.ticks = (arr.Length == 4 ? BitConverter.ToUInt32(arr, 0) : 0);
		}

		public static Utc Now {
			get {
				return new Utc(DateTime.UtcNow);
			}
		}

		public DateTime ToDateTime()
		{
			// The long literal makes the multiply run in 64 bits, so even uint.MaxValue (about
			// 4.3e16 .NET ticks) does not overflow.
			return new DateTime(ticks * 10000000L + 621355968000000000, DateTimeKind.Utc);
		}

		/// <summary> Convert to native endian byte array </summary>
		/// <returns>native endian 4 byte array </returns>
		public byte[] ToBytes()
		{
			return BitConverter.GetBytes(ticks);
		}

		/// <summary> Convert into utc date/time strings i.e "2012-09-20T16:32:54Z" </summary>
		/// <returns>UTC date/time string or empty string</returns>
		public override string ToString()
		{
			if (IsZero) {
				return string.Empty;
			} else {
				DateTime v = ToDateTime();
				return string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}Z", v.Year, v.Month, v.Day, v.Hour, v.Minute, v.Second);
			}
		}

		/// <summary> get UTC with lazy semi-concurrent control mechanizum</summary>
		/// <param name="fileName">full path file name shared to determine next UTC</param>
		/// <returns>UTC ticks max(current_utc, file_utc + 1)</returns>
		public static Utc GetNonce(string fileName, uint timeout = 5000)
		{
			uint ticks = Now.Ticks;

			int startingTickCount = Environment.TickCount;
			FileStream fs = null;
			if (File.Exists(fileName)) {
				while (true) {
					fs = null;
					try {
						fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
						byte[] work = new byte[4];
						if (fs.Read(work, 0, 4) == 4) {
							uint ticks2 = BitConverter.ToUInt32(work, 0);
							// The nonce is always strictly above the stored value: with now 100
							// and the file holding 100, it gives 101.
							if (ticks <= ticks2) {
								ticks = ticks2 + 1;
							}
						}
						// Go back to the start so the new value overwrites the 4 bytes just read.
						fs.Seek(0, SeekOrigin.Begin);
						fs.Write(BitConverter.GetBytes(ticks), 0, 4);
						break;
					} catch (IOException e) {
						// Only an IOException with this HRESULT is retried. Any other failure
						// leaves the loop and returns the computed ticks without saving them.
						if (Marshal.GetHRForException(e) != unchecked((int)0x80070020)) {
							break;
						}
						// The unsigned difference still measures elapsed milliseconds when
						// Environment.TickCount wraps past int.MaxValue.
						if (unchecked((uint)(Environment.TickCount - startingTickCount) > timeout)) {
							break;
						}
						continue;
					} catch {
					} finally {
						if (fs != null) {
							fs.Dispose();
						}
					}
					break;
				}
			} else {
				while (true) {
					fs = null;
					try {
						fs = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
						fs.Write(BitConverter.GetBytes(ticks), 0, 4);
						break;
					} catch (IOException e) {
						if (File.Exists(fileName)) {	// created by another caller since the check above: read its value
							// The recursive call takes the existing-file branch, so the result
							// also rises above what the other caller wrote.
							return GetNonce(fileName, timeout);
						}
						if (Marshal.GetHRForException(e) != unchecked((int)0x80070020)) {
							break;
						}
						if (unchecked((uint)(Environment.TickCount - startingTickCount) > timeout)) {
							break;
						}
						continue;
					} catch {
					} finally {
						if (fs != null) {
							fs.Dispose();
						}
					}
					break;
				}
			}
			return new Utc(ticks);
		}
	}
}
