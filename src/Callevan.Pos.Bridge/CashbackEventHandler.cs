namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// The cash back event handler
    /// </summary>
    public delegate void CashbackEventHandler(object sender, CashbackEventArgs e);
}
