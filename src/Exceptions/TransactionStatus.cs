namespace Elnerex.Wildcat.AceClient.Exceptions
{
    /// <summary>
    /// indicate if the transactin is succeeded or failed
    /// </summary>
    public enum TransactionStatus
    {
        /// <summary>
        /// Success is 0, so an unset status reads as Success.
        /// </summary>
        Success,
        failed
    }
}
