namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Simple tri-state enum to define a value as unknown, true or false.
    /// </summary>
    public enum TriState
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// True.
        /// </summary>
        True = 1,

        /// <summary>
        /// False.
        /// </summary>
        False = 2
    }
}
