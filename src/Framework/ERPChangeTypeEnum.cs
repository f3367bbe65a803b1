namespace Sage.STO.WebServices.Framework
{
    /// <summary>
    /// The kind of record that a read back change holds.
    /// </summary>
    public enum ERPChangeTypeEnum
    {
        Add,
        Person
    }
}
