namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// International Currency Codes. See <see href="http://www.iso.org/iso/home/standards/currency_codes.htm">
    /// www.iso.org/iso/home/standards/currency_codes.htm</see>.
    /// </summary>
    public enum CurrencyCode
    {
        /// <summary>
        /// This currency code has not been set.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Canadian Dollar.
        /// </summary>
        CanadianDollar = 124,

        /// <summary>
        /// Euro.
        /// </summary>
        Euro = 978,

        /// <summary>
        /// Pound Sterling.
        /// </summary>
        PoundSterling = 826,

        /// <summary>
        /// US Dollar.
        /// </summary>
        UnitedStatesDollar = 840
    }
}
