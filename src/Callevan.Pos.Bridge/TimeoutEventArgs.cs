using System;

namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Provides information with a Timeout event.
    /// </summary>
    public class TimeoutEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the source of the timeout event.
        /// </summary>
        /// <value>The source of the timeout.</value>
        public TimeoutEventSource Source { get; }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>The count.</value>
        public int Count { get; }

        /// <summary>
        /// Gets the total duration since initial transmit.
        /// </summary>
        /// <value>The total duration.</value>
        public TimeSpan TotalDuration { get; }

        /// <summary>
        /// Gets or sets a value indicating whether to continue waiting (<c>true</c>) or an error (<c>false</c>).
        /// </summary>
        /// <value><c>true</c> to continue otherwise <c>false</c>.</value>
        public bool Continue { get; set; }

        /// <summary>
        /// Continue is not set here, so it starts false and a timeout counts as an error unless a
        /// handler opts in.
        /// </summary>
        internal TimeoutEventArgs(TimeoutEventSource timeoutEventSource,
            int count,
            TimeSpan duration)
        {
            Source = timeoutEventSource;
            Count = count;
            TotalDuration = duration;
        }
    }
}
