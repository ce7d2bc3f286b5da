namespace Callevan.Pos.Bridge
{
    /// <summary>
    /// The confirmation type reported by the Terminal.
    /// </summary>
    public enum ConfirmationType
    {
        /// <summary>
        /// Signature got from customer
        /// </summary>
        SignatureOkay,

        /// <summary>
        /// Pin reject okay.
        /// </summary>
        AllowPinBypass,

        /// <summary>
        /// Receipt Printed
        /// </summary>
        ReceiptPrintedOkay,

        /// <summary>
        /// Confirm cashier/machinist if they've removed receipt.
        /// </summary>
        RemoveReceiptConfirmation
    }
}
