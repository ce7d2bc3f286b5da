/*
 * Flag values for character classes with combinations predefined: 3 is lowercase plus uppercase, 5
 * and 6 add numerics to one case, and 7 is all three.
 */
using System;

namespace Callevan.Pos.Bridge.Utility
{
    [Flags]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "This is for internal use only.")]
    internal enum CharacterSet
    {
        LowercaseCharacters = 1,
        UppercaseCharacters = 2,
        Numerics = 4,
        AllCharacters = 3,
        LowercaseAlphanumeric = 5,
        UppercaseAlphanumeric = 6,
        All = 7
    }
}
