namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Stores details about a terminal found on the network.
    /// </summary>
    public class DiscoveredTerminal
    {
        /// <summary>
        /// Gets the terminal name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; internal set; }

        /// <summary>
        /// Gets the hostname or IP address of the terminal.
        /// </summary>
        /// <value>The hostname.</value>
        public string Hostname { get; internal set; }

        /// <summary>
        /// Gets the port of the terminal.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; internal set; }

        /// <summary>
        /// Gets the serial number of the terminal.
        /// </summary>
        /// <value>The serial number.</value>
        public string SerialNumber { get; internal set; }

        /// <summary>
        /// Only this library creates discovered terminals and fills them through the internal
        /// setters, so callers can read them but not change them. Port stays 0 until set.
        /// </summary>
        internal DiscoveredTerminal()
        {
        }
    }
}
