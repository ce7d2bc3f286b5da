using System.Text;
using System.Threading;

namespace Callevan.Pos.Bridge.Utility
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Null character
        /// </summary>
        public const string NUL = "\x00";

        /// <summary>
        /// Start of Text (STX)
        /// </summary>
        public const string STX = "\x02";

        /// <summary>
        /// End of Text (ETX)
        /// </summary>
        public const string ETX = "\x03";

        /// <summary>
        /// File Separator(FS), Information Separator Four (IS4)
        /// </summary>
        public const string FS = "\x1C";

        /// <summary>
        /// Group Separator (GS), Information Separator Three (IS3)
        /// </summary>
        public const string GS = "\x1D";

        /// <summary>
        /// Record Separator (RS), Information Separator Two (IS2)
        /// </summary>
        public const string RS = "\x1E";

        /// <summary>
        /// Unit Separator (US), Information Separator One (IS1)
        /// </summary>
        public const string US = "\x1F";

        /// <summary>
        /// Lower Case Characters
        /// </summary>
        public const string LowercaseCharacters = "abcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Uppercase Characters
        /// </summary>
        public const string UppercaseCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Numeric Characters
        /// </summary>
        public const string NumericCharacters = "0123456789";

        /// <summary>
        /// Pre-defined Alphanumeric Characters
        /// </summary>
        public static string AlphaNumericCharacters => LowercaseCharacters + UppercaseCharacters + NumericCharacters;

        /// <summary>
        /// Returns a character set string given CharacterSet enum values.
        /// </summary>
        /// <param name="characterSet"></param>
        /// <returns></returns>
        public static string GetCharacterSet(this CharacterSet characterSet)
        {
            // Sets are always appended lowercase, then uppercase, then digits, whatever the flag
            // order; with no flags the result is an empty string.
            var cs = new StringBuilder();
            if (characterSet.IsFlagSet(CharacterSet.LowercaseCharacters))
                cs.Append(LowercaseCharacters);
            if (characterSet.IsFlagSet(CharacterSet.UppercaseCharacters))
                cs.Append(UppercaseCharacters);
            if (characterSet.IsFlagSet(CharacterSet.Numerics))
                cs.Append(NumericCharacters);
            return cs.ToString();
        }

        /// <summary>
        /// Check if given string is empty.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsEmpty(this string value)
        {
            // A whitespace-only string counts as empty.
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Check if given string is not empty.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsNotEmpty(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Returns a range of characters from the left of the string
        /// </summary>
        /// <param name="value"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string Left(this string value, int length)
        {
            // Null, empty and whitespace-only input gives an empty string, and a negative length
            // throws from Substring.
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            if (length > value.Length)
                return value;
            // "abcdef".Left(2) gives "ab".
            return value.Substring(0, length);
        }

        /// <summary>
        /// Removes a number of characters from the end of the string
        /// </summary>
        /// <param name="value"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string RemoveEnd(this string value, int length)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // Removing as many characters as the string holds, or more, gives an empty string;
            // "abcdef".RemoveEnd(2) gives "abcd".
            if (value.Length <= length)
                return string.Empty;
            return value.Remove(value.Length - length);
        }

        /// <summary>
        /// Removes a number of characters from the start of the string
        /// </summary>
        /// <param name="value"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string RemoveStart(this string value, int length)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // "abcdef".RemoveStart(2) gives "cdef"; a length at or past the end gives an empty
            // string.
            if (value.Length <= length)
                return string.Empty;
            return value.Substring(length);
        }

        /// <summary>
        /// Swaps the two halves of a four character string (XXYY becomes YYXX)
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ReverseXXYY(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;
            // Only four-character strings are swapped: "1225" becomes "2512". Other lengths come
            // back unchanged.
            if (value.Length == 4)
                return Right(value, 2) + Left(value, 2);
            return value;
        }

        /// <summary>
        /// Returns a range of characters from the right of the string
        /// </summary>
        /// <param name="value"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string Right(this string value, int length)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            if (length > value.Length)
                return value;
            // "abcdef".Right(2) gives "ef".
            return value.Substring(value.Length - length);
        }

        /// <summary>
        /// Safe strings are not empty, are trimmed of spaces and null padding
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string SafeTrim(this string value)
        {
            // Only NUL and space are trimmed, from both ends; tabs and newlines stay. Null and
            // empty input comes back as it was, not as an empty string.
            return !string.IsNullOrEmpty(value) ? value.Trim(NUL[0], ' ') : value;
        }

        /// <summary>
        /// Convert a string of words to proper case
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ToProper(this string value)
        {
            // Uses the current thread's culture. ToTitleCase leaves words that are all uppercase
            // unchanged, so "HELLO world" becomes "HELLO World".
            return string.IsNullOrWhiteSpace(value)
                ? value
                : Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(value);
        }
    }
}
