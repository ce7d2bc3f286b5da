using System;
using System.Net.Sockets;
using System.Web;

namespace Callevan.Pos.Bridge.Utility
{
    internal static class Net
    {
        /// <summary>
        /// Helper method for construction simple URL
        /// </summary>
        /// <remarks>
        /// stackoverflow.com/questions/4669692
        /// </remarks>
        /// <param name="uri">Uri Instance</param>
        /// <param name="name">KeyName</param>
        /// <param name="value">Value assigned to key</param>
        /// <returns></returns>
        public static Uri AddQuery(this Uri uri, string name, bool value)
        {
            var n = HttpUtility.ParseQueryString(uri.Query);
            // Removing first replaces every existing value for name rather than adding a second
            // one.
            n.Remove(name);
            // Booleans are written in lowercase, "true" or "false".
            n.Add(name, value ? "true" : "false");
            // The collection's ToString URL-encodes names and values when it rebuilds the query.
            return new UriBuilder(uri) { Query = n.ToString() }.Uri;
        }

        /// <summary>
        /// Helper method for construction simple URL
        /// </summary>
        /// <remarks>
        /// stackoverflow.com/questions/4669692
        /// </remarks>
        /// <param name="uri">Uri Instance</param>
        /// <param name="name">KeyName</param>
        /// <param name="value">Value assigned to key</param>
        /// <returns></returns>
        public static Uri AddQuery(this Uri uri, string name, string value)
        {
            var n = HttpUtility.ParseQueryString(uri.Query);
            n.Remove(name);
            n.Add(name, value);
            return new UriBuilder(uri) { Query = n.ToString() }.Uri;
        }

        /// <summary>
        /// Check Port is open Stackoverflow.com/questions/11754147/check-if-port-is-open
        /// </summary>
        /// <param name="host">Host</param>
        /// <param name="port">Port</param>
        /// <param name="timeout">Timeout</param>
        /// <returns>Returns true if port is open</returns>
        internal static bool IsPortOpen(string host, int port, int timeout)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    var result = c.BeginConnect(host, port, null, null);

                    // timeout is in milliseconds; a connect still pending when it runs out gives
                    // false.
                    var success = result.AsyncWaitHandle.WaitOne(timeout);
                    if (!success) { return false; }

                    // EndConnect throws when the connection was refused, and the catch turns that
                    // into false.
                    c.EndConnect(result);

                    return success;
                }
            }
            catch
            {
                // Any failure, including a host that cannot be resolved, reports the port as
                // closed.
                return false;
            }
        }
    }
}
