namespace Sage.STO.WebServices.Framework
{
    /// <summary>
    /// The outcome of a change. Success and Successful are the default value, so a result whose
    /// status is never set reports success.
    /// </summary>
    public enum ERPTransactionStatusEnum
    {
        Success,
        Successful = Success,
        Warning,
        Skipped,
        NotUpdated,
        Failed
    }
}
