using System;
using System.Security.Cryptography;

namespace Zendatia.Sicolog
{
    /// <summary>
    /// Base32 over the alphabet below, with no padding and only whole 5-byte groups, plus a SHA-256
    /// based checksum suffix.
    /// </summary>
    public static class SicologBase32
    {
        //Required Alphabet - 32 chars, no padding
        private static byte[] alphabet = GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567");

        /*
         * Gets the bytes of provided string with default encoding. If null, returns empty byte array.
         * @param str string - The string to convert to bytes.
         * @return byte[] - The resulting bytes.
         */
        private static byte[] GetBytes(string str)
        {
            //Ensure string not null
            if (str == null) str = "";

            // Each alphabet character must encode to a single byte, because decoding looks
            // characters up byte by byte.
            return System.Text.Encoding.Default.GetBytes(str);
        }

        /*
         * Decodes data bytes, checks checksum.
         * @param deviceNumber uint - The device number of the device
         * @param str string - The string with possibly some dashes and a checksum at the end to decode
         * @return byte[] - The decoded bytes
         */
        public static byte[] GetDataBytes(uint deviceNumber, string str)
        {
            str = RemoveDashes(str);
            // After the dashes are removed, the code is 32 data characters (20 bytes) followed by
            // 0 to 32 checksum characters.
            if (str.Length < 32 || str.Length > 64) return null;
            string checkSum = str.Substring(32), encString = str.Substring(0, 32);
            // Characters outside the alphabet are dropped, so a bad character shortens the result:
            // 31 valid characters decode to 15 bytes.
            byte[] result = ConvertFromBase32(encString);
            // The checksum length follows the supplied suffix. The comparison is ordinal, so the
            // suffix must be upper-case, while the data part may be in either case.
            if (str.Length != 0 && (GetChecksum(deviceNumber, result, checkSum.Length, null) != checkSum)) return null;
            return result;
        }

        /*
         * Computes a checksum for given data.
         * @param deviceNumber uint - The device number of the device
         * @param data byte[] - The data on which to perform hashing 
         * @param digits int - How many characters of the checksum to return
         * @param key byte[] - The key to use in the algorithm. If null, uses SHA256.
         * @return string - Resulting checksum as string.
         */
        public static string GetChecksum(uint deviceNumber, byte[] data, int digits, byte[] key = null)
        {
            // Hash input is the device number's 4 bytes in platform byte order, followed by the
            // data.
            var fullData = new byte[4 + data.Length];
            Array.Copy(BitConverter.GetBytes(deviceNumber), fullData, 4);
            Array.Copy(data, 0, fullData, 4, data.Length);
            byte[] result;
            // GetDataBytes always passes null, so activation codes use plain SHA-256.
            if (key == null) {
                SHA256 sha256 = new SHA256Managed();
                result = sha256.ComputeHash(fullData);
            } else {
                result = new byte[32];
                using (HMACSHA256 hmac = new HMACSHA256(key)) {
                    hmac.TransformBlock(fullData, 0, fullData.Length, fullData, 0);
                    // The hash is only final after TransformFinalBlock, even when it adds no
                    // bytes.
                    hmac.TransformFinalBlock(fullData, 0, 0);
                    Array.Copy(hmac.Hash, result, 32);
                }
            }
            var resultStr = new byte[digits];
            // Each character takes the low 5 bits of one hash byte, so digits may be at most 32.
            // For example, byte 0x4B gives index 11, which is 'L'.
            for (int i = 0; i < digits; i++) resultStr[i] = alphabet[result[i] & 0x1F];
            return GetString(resultStr);
        }

        /*
         * Assumes default encoding. If array null, returns empty string.
         * @param arr byte[] - The array to encode
         * @return string - The gained string.
         */
        private static string GetString(byte[] arr)
        {
            if (arr == null) return "";
            return System.Text.Encoding.Default.GetString(arr);
        }

        /*
         * Inserts dashes into the provided string after each set of five letters
         * @param str String The string that needs dashes inserted
         * @return string The string with dashes after each set of five letters.
         */
        public  static string InsertDashes(string str)
        {
            // The part count rounds up: 12 characters give 3 parts, "ABCDE-FGHIJ-KL", and an empty
            // string gives "".
            int i;

            //Split the new encoded string into parts
            var parts = new string[(str.Length + 4) / 5];

            for (i = 0; i < parts.Length; i++)
            {
                parts[i] = str.Substring(i * 5, Math.Min(5, str.Length - i * 5));
            }

            //Set the encoded string to empty
            str = "";

            //Add the encoded string back together with the dashes
            for (i = 0; i < parts.Length; i++)
            {
                str += parts[i];
                if ((i + 1) < parts.Length) str += "-";
            }

            //Returns the encoded string
            return str;
        }

        /*
         * Removes the dashes from a string
         * @param str string - The string that needs to have the dashes removed from it
         * @return string - The string without the dashes
         */
        public static string RemoveDashes(string str)
        {
            //Split the string by the dash
            string[] parts = str.Split('-');

            //Set the string to empty
            str = "";

            //Add the split parts of the string together as a normal string without any dashes
            for (int i = 0; i < parts.Length; i++)
            {
                // Dashes are removed wherever they occur, not only after every fifth character.
                str += parts[i];
            }

            //Returns the new string without the dashes
            return str;
        }

        /*
         * Converts a byte array body of data into base32 
         * @param src The bytes to encode into base32
         * @return string The encoded string
         */
        public static string ConvertToBase32(byte[] src)
        {
            //Only complete groups of 5 bytes are encoded
            int size = src.Length / 5;
            // Trailing 1 to 4 bytes are dropped: 22 bytes encode to 32 characters, the same as 20
            // bytes.
            int newSize = size * 8;
            byte[] dest = new byte[newSize];

            /*
             * Encodes the bytes into Base32, splitting each group of 5 bytes into 8 values of 5 bits.
             */
            int i = 0;
            int j = 0;
            while (i < newSize)
            {
                // The 5 bytes are read as 40 bits, most significant first, and cut into eight
                // values below 32, so each one indexes the alphabet.
                dest[i] = (byte)(src[j] >> 3);
                dest[i + 1] = (byte)(((src[j] & 0x07) << 2) | (src[j + 1] >> 6));
                dest[i + 2] = (byte)((src[j + 1] & 0x3F) >> 1);
                dest[i + 3] = (byte)(((src[j + 1] & 0x01) << 4) | (src[j + 2] >> 4));
                dest[i + 4] = (byte)(((src[j + 2] & 0x0F) << 1) | (src[j + 3] >> 7));
                dest[i + 5] = (byte)((src[j + 3] & 0x7F) >> 2);
                dest[i + 6] = (byte)(((src[j + 3] & 0x03) << 3) | (src[j + 4] >> 5));
                dest[i + 7] = (byte)(src[j + 4] & 0x1F);

                i += 8;
                j += 5;
            }

            /*
             * Converts the encoded Base32 string using the defined alphabet.
             */
            for (i = 0; i < dest.Length; i++)
            {
                dest[i] = alphabet[dest[i]];
            }

            return GetString(dest);
        }

        /*
         * Converts a provided Base32 string into a normal byte array of data
         * @param src The base32 encoded string to decode
         * @return byte[] The decoded byte array of data
         */
        public static byte[] ConvertFromBase32(string src)
        {
            // Upper-casing lets lower-case input decode.
            byte[] utfs = GetBytes(src.ToUpperInvariant());

            //Length of final byte array.
            int i, j;
            int length = 0;

            /*
             * For each character in the base32 encoded string, find it's index in the alphabet
             * and store it where the character was.
             */
            for (i = 0; i < utfs.Length; i++)
            {
                for (j = 0; j < alphabet.Length; j++)
                {
                    if (utfs[i] == alphabet[j])
                    {
                        break;
                    }
                }
                // Matches are packed to the front of the same array. Length never exceeds i, so
                // bytes not yet read are never overwritten.
                if (j != alphabet.Length)
                {
                    utfs[length++] = (byte)j;
                }
            }

            //New byte array
            var dest = new byte[length / 8 * 5];

            /*
             * Merges the strings back together and shifts them into a 5 bit byte space.
             */
            for (i = j = 0; i + 7 < length; i += 8)
            {
                // Exact inverse of the bit split in ConvertToBase32.
                dest[j] = (byte)((utfs[i] << 3) | (utfs[i + 1] >> 2));
                dest[j + 1] = (byte)(((utfs[i + 1] & 3) << 6) | (utfs[i + 2] << 1) | (utfs[i + 3] >> 4));
                dest[j + 2] = (byte)(((utfs[i + 3] & 0x0F) << 4) | (utfs[i + 4] >> 1));
                dest[j + 3] = (byte)(((utfs[i + 4] & 0x01) << 7) | (utfs[i + 5] << 2) | (utfs[i + 6] >> 3));
                dest[j + 4] = (byte)(((utfs[i + 6] & 0x07) << 5) | utfs[i + 7]);

                j += 5;
            }

            //Return the decoded bits in a normalized array
            return dest;
        }
    }
}
