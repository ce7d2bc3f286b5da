namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// The confirmation request event handler
    /// </summary>
    public delegate void ConfirmationRequestEventHandler(object sender, ConfirmationRequestEventArgs e);
}
