namespace Sage.STO.WebServices.Framework
{
    /// <summary>
    /// The operation that a change asks for. Add, Create, Update and Delete are aliases of the
    /// transaction values, because one change set passes through switches on both families.
    /// </summary>
    public enum ERPTransactionActionEnum
    {
        CreateTransaction,
        UpdateTransaction,
        DeleteTransaction,
        NoTransaction,
        Add = CreateTransaction,
        Create = CreateTransaction,
        Update = UpdateTransaction,
        Delete = DeleteTransaction
    }
}
