using System;
using System.Security.Cryptography;
using System.Text;

namespace Callevan.Pos.Bridge.Utility
{
    /// <summary>
    /// cryptographically secure pseudo-random number generator (CSPRNG)
    /// </summary>
    internal static class CryptoRng
    {
        private static readonly RNGCryptoServiceProvider Crypto = new RNGCryptoServiceProvider();

        /// <summary>
        /// Generate a cryptographically secure number with range
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static int GetInt(int min, int max)
        {
            // Both bounds are inclusive and may come in either order: GetInt(1, 6) and GetInt(6,
            // 1) both give d = 6 and x = 1, so a value from 1 to 6.
            var d = max >= min ? max - min + 1 : min - max + 1;
            var x = max >= min ? min : max;
            return Math.Abs(GetInt() % d) + x;
        }

        /// <summary>
        /// Generate a cryptographically secure number
        /// </summary>
        /// <returns></returns>
        public static int GetInt()
        {
            var data = new byte[4];
            Crypto.GetBytes(data);
            // Any Int32 value, negative ones included.
            return BitConverter.ToInt32(data, 0);
        }

        /// <summary>
        /// Generate a random String with a given size and CharacterSet enum
        /// </summary>
        /// <param name="length"></param>
        /// <param name="characterSet"></param>
        /// <returns></returns>
        public static string GetString(int length, CharacterSet characterSet)
        {
            return GetString(length, characterSet.GetCharacterSet());
        }
        
        /// <summary>
        /// Generate a random String with a given size and character string
        /// </summary>
        /// <param name="length"></param>
        /// <param name="characterSet"></param>
        /// <returns></returns>
        public static string GetString(int length, string characterSet)
        {
            // An empty characterSet makes the modulo below divide by zero.
            var cslen = characterSet.Length;
            var seed = Math.Abs(GetInt());
            var result = new char[length];

            // Each character uses one base-cslen digit of the random value; once fewer than cslen
            // remain, a fresh value is drawn.
            for (int i = 0; i < length; i++)
            {
                result[i] = characterSet[seed % cslen];
                seed /= cslen;

                if (seed < cslen)
                    seed = Math.Abs(GetInt());
            }

            return new string(result);
        }
    }
}
