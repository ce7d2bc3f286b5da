using System;
using System.Linq;
using System.Text;

namespace Callevan.Pos.Bridge.Utility
{
    /// <summary>
    /// Helper Methods for byte[] types
    /// </summary>
    internal static class ByteArray
    {
        /// <summary>
        /// The Ebcdic Code Page Encoding
        /// </summary>
        public static Encoding Ebcdic { get; } = CodePagesEncodingProvider.Instance.GetEncoding("IBM037");

        /// <summary>
        /// byte array Equality Comparision
        /// </summary>
        /// <param name="objA"></param>
        /// <param name="objB"></param>
        /// <returns></returns>
        public static bool Equals(byte[] objA, byte[] objB)
        {
            // Two null arrays count as equal; a single null never equals anything, not even an
            // empty array.
            if (objA == null && objB == null) { return true; }
            if (objA == null || objB == null) { return false; }
            if (objA.Rank != objB.Rank) { return false; }
            if (objA.Length != objB.Length) { return false; }
            // Compares byte by byte and stops at the first difference; the lengths already match,
            // so objB[i] stays in range.
            return !objA.Where((t, i) => t != objB[i]).Any();
        }

        /// <summary>
        /// Convert a portion of a byte[] to an Int16
        /// </summary>
        /// <param name="source"></param>
        /// <param name="index"></param>
        /// <param name="isLittleEndian"></param>
        /// <returns></returns>
        public static short GetInt16(byte[] source, int index, bool isLittleEndian)
        {
            var target = new byte[2];
            // Throws if fewer than two bytes remain after index, and leaves target untouched when
            // it does.
            Array.ConstrainedCopy(source, index, target, 0, 2);
            // Bytes are swapped only when the requested order differs from the host's; big-endian
            // 0x01 0x02 reads as 258.
            if (BitConverter.IsLittleEndian != isLittleEndian)
                Array.Reverse(target);
            return BitConverter.ToInt16(target, 0);
        }

        /// <summary>
        /// Convert a byte[] to an Int16
        /// </summary>
        /// <param name="source"></param>
        /// <param name="isLittleEndian"></param>
        /// <returns></returns>
        public static short GetInt16(byte[] source, bool isLittleEndian)
        {
            // The whole array is reversed and its first two bytes are read, so source should be
            // exactly two bytes when a swap happens.
            return BitConverter.ToInt16(BitConverter.IsLittleEndian != isLittleEndian ? source.Reverse().ToArray() : source, 0);
        }

        /// <summary>
        /// Convert a portion of a byte[] to an Int32
        /// </summary>
        /// <param name="source"></param>
        /// <param name="index"></param>
        /// <param name="length"></param>
        /// <param name="isLittleEndian"></param>
        /// <returns></returns>
        public static int GetInt32(byte[] source, int index, int length, bool isLittleEndian)
        {
            var target = new byte[4];
            // Fewer than four bytes land at the low-order end of the buffer and the rest stay
            // zero, so the value is never sign-extended. Big-endian 0x01 0x02 0x03 with length 3
            // becomes 00 01 02 03, which is 66051. length must be between 0 and 4.
            Array.ConstrainedCopy(source, index, target, isLittleEndian ? 0 : 4 - length, length);
            if (BitConverter.IsLittleEndian != isLittleEndian)
                Array.Reverse(target);
            return BitConverter.ToInt32(target, 0);
        }

        /// <summary>
        /// Convert a portion of a byte[] to an Int32
        /// </summary>
        /// <param name="source"></param>
        /// <param name="index"></param>
        /// <param name="isLittleEndian"></param>
        /// <returns></returns>
        public static int GetInt32(byte[] source, int index, bool isLittleEndian)
        {
            var target = new byte[4];
            // Reads exactly four bytes from index, with the same byte-order rule as GetInt16.
            Array.ConstrainedCopy(source, index, target, 0, 4);
            if (BitConverter.IsLittleEndian != isLittleEndian)
                Array.Reverse(target);
            return BitConverter.ToInt32(target, 0);
        }

        /// <summary>
        /// Convert a byte[] to an Int32
        /// </summary>
        /// <param name="source"></param>
        /// <param name="isLittleEndian"></param>
        /// <returns></returns>
        public static int GetInt32(byte[] source, bool isLittleEndian)
        {
            // The whole array is reversed, so source should be exactly four bytes when the
            // requested order differs from the host's.
            return BitConverter.ToInt32(BitConverter.IsLittleEndian != isLittleEndian ? source.Reverse().ToArray() : source, 0);
        }

        /// <summary>
        /// Get the data portion of a LLVAR character array
        /// </summary>
        /// <param name="source"></param>
        /// <param name="index"></param>
        /// <param name="totalLength"></param>
        /// <returns></returns>
        public static byte[] GetLLVAR(byte[] source, int index, out int totalLength)
        {
            int length;
            // decode length
            if ((source[index] & 0x80) == 0x80)
            {
                // A set high bit marks a two-digit length held in two bytes whose low nibbles are
                // decimal digits: 0xF1 0xF2 gives 12. C# evaluates operands left to right, so the
                // first byte is the tens digit and index ends past both.
                length = (source[index++] & 0x0F) * 10 + (source[index++] & 0x0F);
                // totalLength counts the prefix as well as the data, so callers can step past the
                // whole field.
                totalLength = length + 2;
            }
            else
            {
                // Otherwise the length is one byte, decoded by Bcd.GetInt32, and the prefix takes
                // one byte.
                length = Bcd.GetInt32(source, index, 1);
                index++;
                totalLength = length + 1;
            }

            var target = new byte[length];
            // Throws if fewer than length bytes follow the prefix.
            Array.ConstrainedCopy(source, index, target, 0, length);
            return target;
        }

        /// <summary>
        /// Get the data portion of a LLLVAR character array
        /// </summary>
        /// <param name="source"></param>
        /// <param name="index"></param>
        /// <param name="totalLength"></param>
        /// <returns></returns>
        public static byte[] GetLLLVAR(byte[] source, int index, out int totalLength)
        {
            int length;
            // decode length
            if ((source[index] & 0x80) == 0x80)
            {
                // Three digit bytes, hundreds first: 0xF1 0xF2 0xF3 gives 123 and a totalLength of
                // 126.
                length = (source[index++] & 0x0F) * 100 + (source[index++] & 0x0F) * 10 + (source[index++] & 0x0F);
                totalLength = length + 3;
            }
            else
            {
                // Otherwise the length takes two bytes, decoded by Bcd.GetInt32.
                length = Bcd.GetInt32(source, index, 2);
                index += 2;
                totalLength = length + 2;
            }

            var target = new byte[length];
            Array.ConstrainedCopy(source, index, target, 0, length);
            return target;
        }

        /// <summary>
        /// Convert a byte[] to a String
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string GetString(byte[] source)
        {
            // With the ASCII encoding, bytes above 0x7F decode to '?'.
            return Encoding.ASCII.GetString(source);
        }

        /// <summary>
        /// Convert a portion of a byte[] to a UInt16
        /// </summary>
        /// <param name="source"></param>
        /// <param name="index"></param>
        /// <param name="isLittleEndian"></param>
        /// <returns></returns>
        public static ushort GetUInt16(byte[] source, int index, bool isLittleEndian)
        {
            var target = new byte[2];
            Array.ConstrainedCopy(source, index, target, 0, 2);
            // Same byte-order rule as GetInt16, but unsigned: 0xFF 0xFF gives 65535, not -1.
            if (BitConverter.IsLittleEndian != isLittleEndian)
                Array.Reverse(target);
            return BitConverter.ToUInt16(target, 0);
        }

        /// <summary>
        /// Convert a byte[] to a UInt16
        /// </summary>
        /// <param name="source"></param>
        /// <param name="isLittleEndian"></param>
        /// <returns></returns>
        public static ushort GetUInt16(byte[] source, bool isLittleEndian)
        {
            // The whole array is reversed, so source should be exactly two bytes when a swap
            // happens.
            return BitConverter.ToUInt16(BitConverter.IsLittleEndian != isLittleEndian ? source.Reverse().ToArray() : source, 0);
        }

        /// <summary>
        /// Convert a portion of a byte[] to an UInt32
        /// </summary>
        /// <param name="source"></param>
        /// <param name="index"></param>
        /// <param name="isLittleEndian"></param>
        /// <returns></returns>
        public static uint GetUInt32(byte[] source, int index, bool isLittleEndian)
        {
            var target = new byte[4];
            Array.ConstrainedCopy(source, index, target, 0, 4);
            if (BitConverter.IsLittleEndian != isLittleEndian)
                Array.Reverse(target);
            return BitConverter.ToUInt32(target, 0);
        }

        /// <summary>
        /// Convert a byte[] to an UInt32
        /// </summary>
        /// <param name="source"></param>
        /// <param name="isLittleEndian"></param>
        /// <returns></returns>
        public static uint GetUInt32(byte[] source, bool isLittleEndian)
        {
            return BitConverter.ToUInt32(BitConverter.IsLittleEndian != isLittleEndian ? source.Reverse().ToArray() : source, 0);
        }

        /// <summary>
        /// Convert bytes array to upper case hex string
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToHex(this byte[] bytes)
        {
            var b = new StringBuilder();

            foreach (var t in bytes)
            {
                // Two uppercase hex digits per byte with no separator: {0x0A, 0xFF} gives "0AFF".
                b.Append($"{t:X2}");
            }

            return b.ToString();
        }

        /// <summary>
        /// Convert a byte array to hex char string
        /// </summary>
        /// <remarks>
        /// https://stackoverflow.com/questions/9624257/print-hex-value-of-message-bytes-in-c-sharp-as-individual-hex-octets/9624327
        /// </remarks>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static string Visualise(this byte[] buffer)
        {
            var sb = new StringBuilder();
            var mark = false;
            foreach (byte b in buffer)
            {
                sb.Append($"{b:X2}");
                // A space follows every second byte: {0x01, 0x02, 0x03} gives "0102 03", and an
                // even count leaves a trailing space.
                if (mark)
                    sb.Append(" ");
                mark = !mark;
            }
            return sb.ToString();
        }
    }
}
