namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// The process referral event handler
    /// </summary>
    public delegate void ProcessReferralEventHandler(object sender, ProcessReferralEventArgs e);
}
