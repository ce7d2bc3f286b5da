/*
 * Converts any object to an int, returning 0 for null, DBNull, unparsable text or any exception.
 */
using System;

namespace Callevan.Pos.Bridge.Utility
{
    static class SafeConvert
    {
        public static int ToInt(this object expression)
        {
            try
            {
                if (expression is int) return (int)expression;
                if (expression == null || Convert.IsDBNull(expression))
                    return 0;
                // Parses the object's text form, so "12.5" or "99999999999" yield 0.
                if (int.TryParse(expression.ToString(), out int iResult))
                    return iResult;
                return 0;
            }
            catch { return 0; }
        }
    }
}
