using System;
using System.Text;

namespace Callevan.Pos.Bridge.Utility
{
    /// <summary>
    /// Provides support for Binary Coded Decimal data representation and manipulation.
    /// </summary>
    internal static class Bcd
    {
        /// <summary>
        /// Packs the absolute value as BCD, two decimal digits per byte, with the tens digit in the
        /// high nibble and the most significant byte first; e.g. 1234 with length 3 gives 00 12 34.
        /// Digits beyond 2 × length are dropped.
        /// </summary>
        public static byte[] GetBytes(long expression, int length)
        {
            if (length < 1) { throw new ArgumentException("Length must be greater than zero", nameof(length)); }
            // Math.Abs drops the sign and throws OverflowException for long.MinValue, which has no
            // positive counterpart.
            expression = Math.Abs(expression);
            var array = new byte[length];
            for (var i = length - 1; i >= 0; i--)
            {
                // t is 0 to 99 here, so each nibble is a single digit and Convert.ToByte cannot
                // overflow.
                var t = expression % 100;
                array[i] = Convert.ToByte(t / 10);
                array[i] = (byte)(array[i] << 4);
                array[i] |= Convert.ToByte(t % 10);
                expression = expression / 100;
            }
            return array;
        }

        /// <summary>
        /// Gets the byte array.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>Byte[].</returns>
        public static byte[] GetBytes(long expression)
        {
            // Ten bytes hold 20 digits, enough for the 19 digits of long.MaxValue.
            return GetBytes(expression, 10);
        }

        /// <summary>
        /// Gets the byte array.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="length">The length.</param>
        /// <returns>Byte[].</returns>
        public static byte[] GetBytes(int expression, int length)
        {
            if (length < 1) { throw new ArgumentException("Length must be greater than zero", nameof(length)); }
            // Throws OverflowException for int.MinValue, as the long overload does for
            // long.MinValue.
            expression = Math.Abs(expression);
            var array = new byte[length];
            for (var i = length - 1; i >= 0; i--)
            {
                var t = expression % 100;
                array[i] = Convert.ToByte(t / 10);
                array[i] = (byte)(array[i] << 4);
                array[i] |= Convert.ToByte(t % 10);
                expression = expression / 100;
            }
            return array;
        }

        /// <summary>
        /// Gets the byte array.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>Byte[].</returns>
        public static byte[] GetBytes(int expression)
        {
            // Five bytes hold the 10 digits of int.MaxValue.
            return GetBytes(expression, 5);
        }

        /// <summary>
        /// Gets the byte array.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="length">The length.</param>
        /// <returns>Byte[].</returns>
        public static byte[] GetBytes(short expression, int length)
        {
            if (length < 1) { throw new ArgumentException("Length must be greater than zero", nameof(length)); }
            expression = Math.Abs(expression);
            var array = new byte[length];
            for (var i = length - 1; i >= 0; i--)
            {
                var t = expression % 100;
                array[i] = Convert.ToByte(t / 10);
                array[i] = (byte)(array[i] << 4);
                array[i] |= Convert.ToByte(t % 10);
                expression = (short)(expression / 100);
            }
            return array;
        }

        /// <summary>
        /// Gets the byte array.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>Byte[].</returns>
        public static byte[] GetBytes(short expression)
        {
            // Three bytes hold 6 digits, one more than short.MaxValue needs.
            return GetBytes(expression, 3);
        }

        /// <summary>
        /// Returns an Int32 representation of the specified byte array.
        /// </summary>
        /// <param name="source">Source array.</param>
        /// <returns>System.Int32.</returns>
        public static int GetInt32(byte[] source)
        {
            // A null source fails on source.Length and also yields 0.
            try
            {
                return GetInt32(source, 0, source.Length);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns an Int32 representation of the specified byte array.
        /// </summary>
        /// <param name="source">Source array.</param>
        /// <param name="index">Start index.</param>
        /// <param name="length">Number of bytes to process.</param>
        /// <returns>System.Int32.</returns>
        public static int GetInt32(byte[] source, int index, int length)
        {
            // Reads from the last byte backwards, low nibble first, weighting each nibble by the
            // next power of ten; 00 12 34 gives 1234. Nibbles above 9 add their raw value. Any
            // exception returns 0, indistinguishable from a real zero.
            var digit = 1;
            var result = 0;
            try
            {
                for (var i = index + length - 1; i >= index; i--)
                {
                    var t = source[i];
                    result += (t & 0x0F) * digit;
                    digit *= 10;
                    result += (t >> 4) * digit;
                    digit *= 10;
                }
                return result;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the string representation of a range of a byte array.
        /// </summary>
        /// <param name="source">Source array.</param>
        /// <param name="index">Start index.</param>
        /// <param name="length">Number of bytes to process.</param>
        /// <returns>System.String.</returns>
        public static string GetString(byte[] source, int index, int length)
        {
            var sb = new StringBuilder();
            try
            {
                // Each byte prints as two hex characters, so valid BCD reads back as its decimal
                // digits with leading zeros: 00 12 34 gives "001234". A range outside the array
                // returns an empty string, not the part built so far.
                for (var i = index; i < index + length; i++) { sb.AppendFormat("{0:X2}", source[i]); }
                return sb.ToString();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns the string representation of a byte array.
        /// </summary>
        /// <param name="source">Source array.</param>
        /// <returns>System.String.</returns>
        public static string GetString(byte[] source)
        {
            var sb = new StringBuilder();
            try
            {
                foreach (var b in source)
                {
                    sb.AppendFormat("{0:X2}", b);
                }
                return sb.ToString();
            }
            catch { return string.Empty; }
        }
    }
}
