/*
 * Checks that every bit of flag is set in value; a zero flag always yields true.
 */
using System;

namespace Callevan.Pos.Bridge.Utility
{
    internal static class Compare
    {
        public static bool IsFlagSet<T>(this T value, T flag)
        {
            return ((int)Convert.ChangeType(value, TypeCode.Int32) & (int)Convert.ChangeType(flag, TypeCode.Int32)) == (int)Convert.ChangeType(flag, TypeCode.Int32);
        }
    }
}
