namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Available card types.
    /// </summary>
    public enum CardType
    {
        /// <summary>
        /// This card has not yet been identified.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Visa credit / deferred debit card.
        /// </summary>
        Visa,

        /// <summary>
        /// Visa debit card.
        /// </summary>
        VisaDebit,

        /// <summary>
        /// Visa Electron debit card.
        /// </summary>
        Electron,

        /// <summary>
        /// Mastercard credit / deferred debit card.
        /// </summary>
        Mastercard,

        /// <summary>
        /// Mastercard debit card.
        /// </summary>
        MastercardDebit,

        /// <summary>
        /// Maestro debit card (issued outside of the UK).
        /// </summary>
        Maestro,

        /// <summary>
        /// Maestro debit card (UK issued).
        /// </summary>
        MaestroUK,

        /// <summary>
        /// Solo debit card.
        /// </summary>
        Solo,

        /// <summary>
        /// Laser debit card.
        /// </summary>
        Laser,

        /// <summary>
        /// JCB credit / deferred debit card.
        /// </summary>
        JCB,

        /// <summary>
        /// American Express credit / deferred debit card.
        /// </summary>

        AmericanExpress,

        /// <summary>
        /// Diners credit / deferred debit card.
        /// </summary>
        Diners,

        /// <summary>
        /// Another card. Card type is not known to the terminal.
        /// </summary>
        Other,

        /// <summary>
        /// Discover credit / deferred debit card.
        /// </summary>
        Discover
    }
}
