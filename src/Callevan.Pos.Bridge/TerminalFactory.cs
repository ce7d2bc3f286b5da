using Callevan.Pos.Bridge.Terminal;
using System;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Allows the creation of specific terminal implementations.
    /// </summary>
    public static class TerminalFactory
    {
        /// <summary>
        /// Creates a TerminalBase for the specified port.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>A device-specific implementation of TerminalBase</returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static TerminalBase Create(int port)
        {
            // Each AutoDetectPort must be a distinct constant, because equal values would be
            // duplicate case labels and fail to compile.
            switch (port)
            {
                case PaxWebLink.AutoDetectPort: return new PaxWebLink();
                case KineticSmart.AutoDetectPort: return new KineticSmart();
                case SpireSPx.AutoDetectPort: return new SpireSPx();
                case Simulator.AutoDetectPort: return new Simulator();

                // Any other value throws instead of returning null, so callers never receive a
                // null terminal.
                default: throw new ArgumentOutOfRangeException(nameof(port), "Unknown port number");
            }
        }
    }
}
