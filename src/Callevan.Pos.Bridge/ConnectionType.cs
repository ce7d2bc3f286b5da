namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Connection Types
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// This connection type has not been set.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The connection to the terminal is persistent.
        /// </summary>
        Persistent = 1,

        /// <summary>
        /// Ad-hoc connection.
        /// </summary>
        AdHoc = 2
    }
}
