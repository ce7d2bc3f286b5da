namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// The status update event handler
    /// </summary>
    public delegate void StatusUpdateEventHandler(object sender, StatusUpdateEventArgs e);
}
