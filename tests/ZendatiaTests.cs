/*
 * Checks encoders and a binary format by round trips: dashed, checksummed SicologBase32 codes,
 * Base32String text for 4, 8 and 16 byte inputs, Utc values and file-backed nonces, and Tsf
 * written and read in both byte orders. Each test encodes a value, decodes it and compares, then
 * feeds damaged or undersized input and expects null, false or an empty string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zendatia.Common;
using Zendatia.Sicolog;
using Zendatia.Tsf;

namespace Tests
{
    public class ZendatiaTests
    {
        [Fact]
        public void SicologBase32RoundTripsAndChecksTheChecksum()
        {
            byte[] data = { 0xFF, 0x00, 0x80, 0x7F, 0x01, 0x10, 0x20, 0x30, 0x40, 0x50 };
            string text = SicologBase32.ConvertToBase32(data);
            // Ten bytes are 80 bits, and at five bits per character that gives 16 characters.
            Assert.Equal(16, text.Length);
            Assert.Equal(data, SicologBase32.ConvertFromBase32(SicologBase32.InsertDashes(text).ToLower()));
            // A dash goes after each group of five characters, so eleven make two full groups and
            // one left over.
            Assert.Equal("ABCDE-FGHIJ-K", SicologBase32.InsertDashes("ABCDEFGHIJK"));

            byte[] key = new byte[20];
            // A 20-byte key encodes to 32 characters before the checksum is appended; GetDataBytes
            // with the same first argument, 7, verifies it and returns the key.
            string code = SicologBase32.InsertDashes(SicologBase32.ConvertToBase32(key) + SicologBase32.GetChecksum(7, key, 6));
            Assert.Equal(key, SicologBase32.GetDataBytes(7, code));
            // Changing the last character, which belongs to the checksum, makes GetDataBytes
            // return null rather than throw, as do a truncated code and one with extra groups.
            Assert.Null(SicologBase32.GetDataBytes(7, code.Substring(0, code.Length - 1) + (code.EndsWith("A") ? "B" : "A")));
            Assert.Null(SicologBase32.GetDataBytes(7, code.Substring(0, 20)));
            Assert.Null(SicologBase32.GetDataBytes(7, code + "-AAAAA-AAAAA-AAAAA-AAAAA-AAAAA-AAAAA"));

            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Turkish culture maps the case of i differently from the invariant culture, so this
            // shows decoding does not depend on the thread culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                Assert.Equal(data, SicologBase32.ConvertFromBase32(text.ToLowerInvariant()));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Base32StringRoundTripsAndRejectsForeignCharacters()
        {
            byte[] b32 = { 0x78, 0x56, 0x34, 0x12 };
            byte[] b64 = { 0xEF, 0xCD, 0xAB, 0x89, 0x67, 0x45, 0x23, 0x01 };
            byte[] uuid = Guid.NewGuid().ToByteArray();
            // Keeping the low five bits and forcing the top three to 010 puts byte 6 in 0x40 to
            // 0x5F; setting it to 0x10 below makes FromUuidBytes return an empty string.
            uuid[6] = (byte)(0x40 | (uuid[6] & 0x1F));
            Assert.Equal(b32, Base32String.ToBytes(Base32String.FromBytes(b32)));
            Assert.Equal(b64, Base32String.ToBytes(Base32String.FromBytes(b64)));
            string uuidText = Base32String.FromBytes(uuid);
            // The 16-byte form is 29 characters with dashes, and ToBytes also reads it with the
            // dashes removed.
            Assert.Equal(29, uuidText.Length);
            Assert.Equal(uuid, Base32String.ToBytes(uuidText.Replace("-", "")));

            Assert.Null(Base32String.ToBytes("1234567"));
            uuid[6] = 0x10;
            Assert.Equal(string.Empty, Base32String.FromUuidBytes(uuid));
        }

        [Fact]
        public void UtcConvertsAndGivesAscendingNonces()
        {
            DateTime time = new DateTime(2012, 9, 20, 16, 32, 54, DateTimeKind.Utc);
            Utc utc = new Utc(time);
            Assert.Equal(time, utc.ToDateTime());
            Assert.Equal("2012-09-20T16:32:54Z", utc.ToString());
            Assert.Equal(utc.Ticks, new Utc(utc.ToBytes()).Ticks);

            string file = Path.GetTempFileName();
            // The stored value is 1000 ticks ahead of now, so getting stored plus one, then plus
            // two, shows GetNonce counts on from the file and writes the new value back.
            uint later = Utc.Now.Ticks + 1000;
            File.WriteAllBytes(file, BitConverter.GetBytes(later));
            Assert.Equal(later + 1, Utc.GetNonce(file).Ticks);
            Assert.Equal(later + 2, Utc.GetNonce(file).Ticks);
            File.Delete(file);
        }

        [Theory]
        [InlineData(false, new byte[] { 0x01, 0xE1, 0x74, 0x73, 0x0A, 0xA0, 0x86, 0x01, 0x00 })]
        [InlineData(true, new byte[] { 0x01, 0xE1, 0x73, 0x74, 0x0A, 0x00, 0x01, 0x86, 0xA0 })]
        public void TsfReadsBackWhatItWrote(bool bigEndian, byte[] start)
        {
            byte[] guid = Guid.NewGuid().ToByteArray();
            Tsf.HeaderType headerType = bigEndian ? Tsf.HeaderType.BigEndian : Tsf.HeaderType.LittleEndian;
            Tsf writer = new Tsf(256, headerType);
            Assert.True(writer.Write(1, 100000));
            // WriteArray takes a field id and element count; each WriteEnd closes the innermost
            // open element, and the last one closes the top level.
            Assert.True(writer.WriteArray(2, 1));
            Assert.True(writer.Write(1, (byte)7));
            Assert.True(writer.WriteArray(3, 1));
            Assert.True(writer.Write(40, 0x123456789AL));
            Assert.True(writer.WriteEnd());
            Assert.True(writer.WriteEnd());
            Assert.True(writer.WriteArray(3, 2));
            Assert.True(writer.Write(1, (short)-1000));
            Assert.True(writer.WriteEnd());
            Assert.True(writer.Write(1, 2.5));
            Assert.True(writer.WriteEnd());
            Assert.True(writer.Write(4, new Uuid(guid)));
            Assert.True(writer.WriteEnd());
            byte[] bytes = writer.ToBytes();
            // Only the leading bytes are compared, since the Uuid bytes are random.
            Assert.Equal(start, bytes.Take(start.Length));

            Tsf full = new Tsf(7, headerType);
            Assert.True(full.Write(1, (short)-1000));
            // Seven bytes fit the header and the short but not the end marker, while five fit an
            // empty body and its end exactly.
            Assert.False(full.WriteEnd());
            full = new Tsf(5, headerType);
            Assert.True(full.WriteEnd());
            Assert.Equal(5, full.ToBytes().Length);

            Tsf reader = new Tsf(bytes, 0, bytes.Length);
            int i32 = 0; byte b = 0; long i64 = 0; short i16 = 0; double d = 0; Uuid uuid = new Uuid();
            Assert.True(reader.Select(1) && reader.Read(ref i32));
            // SkipArray leaves an array, and SkipCollection moves past the current element to the
            // next one.
            Assert.Equal(1, reader.ReadArraySize(2));
            Assert.True(reader.Select(1) && reader.Read(ref b));
            Assert.Equal(1, reader.ReadArraySize(3));
            Assert.True(reader.Select(40) && reader.Read(ref i64));
            Assert.True(reader.SkipArray());
            Assert.True(reader.SkipArray());
            Assert.Equal(2, reader.ReadArraySize(3));
            Assert.True(reader.Select(1) && reader.Read(ref i16));
            Assert.True(reader.SkipCollection());
            Assert.True(reader.Select(1) && reader.Read(ref d));
            Assert.True(reader.SkipArray());
            Assert.True(reader.Select(4) && reader.Read(ref uuid));
            // No field 5 was written, so Select reports false after the last field.
            Assert.False(reader.Select(5));

            Assert.Equal(100000, i32);
            Assert.Equal(7, b);
            Assert.Equal(0x123456789AL, i64);
            Assert.Equal(-1000, i16);
            Assert.Equal(2.5, d);
            Assert.Equal(guid, uuid.ToBytes());
        }
    }
}
