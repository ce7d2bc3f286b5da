namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Card input methods.
    /// </summary>
    public enum CardInputMethod
    {
        /// <summary>
        /// Unknown input method.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Card details keyed manually.
        /// </summary>
        Keyed,

        /// <summary>
        /// Card swiped through terminal.
        /// </summary>
        Swiped,

        /// <summary>
        /// Card chipped on the terminal.
        /// </summary>
        Chip,

        /// <summary>
        /// Card tapped to the terminal (PayPass / Contactless endorsed).
        /// </summary>
        Contactless
    }
}
