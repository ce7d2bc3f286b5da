namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// Type definition for time-out event handler.
    /// </summary>
    /// <param name="sender">
    /// The event sender. This is usually the <see cref="TerminalBase"/> instance.
    /// </param>
    /// <param name="e">
    /// The <see cref="TimeoutEventArgs"/>.
    /// </param>
    public delegate void TimeoutEventHandler(object sender, TimeoutEventArgs e);
}
