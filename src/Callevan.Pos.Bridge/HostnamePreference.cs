namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Specifies the preference that should be given to the Hostname during a connection refresh
    /// </summary>
    public enum HostnamePreference
    {
        /// <summary>
        /// The last connection type used will be used again.
        /// </summary>
        NoPreference,

        /// <summary>
        /// The Hostname will be the preferred connection method during a refresh.
        /// </summary>
        PreferHostname,

        /// <summary>
        /// The Ip Address will be the preferred connection method during a refresh
        /// </summary>
        PreferIpAddress
    }
}
