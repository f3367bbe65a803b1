namespace Sage.STO.WebServices.Framework
{
    /// <summary>
    /// Sends a message to the CRM back end and returns its response XML.
    /// </summary>
    public static class Messaging
    {
        public static string SendMessage(string messageName, string libraryInformation, string parameterXml)
        {
            return Stubs.CrmBackEnd.HandleMessage(messageName, libraryInformation, parameterXml);
        }
    }
}
