namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Terminal State.
    /// </summary>
    public enum TerminalState
    {
        /// <summary>
        /// Terminal Not Connected.
        /// </summary>
        NotConnected = 0,

        /// <summary>
        /// Terminal Idle.
        /// </summary>
        Idle = 1,

        /// <summary>
        /// Terminal is Busy.
        /// </summary>
        Busy = 2,

        /// <summary>
        /// Terminal State Unknown.
        /// </summary>
        Unknown = 3
    }
}
