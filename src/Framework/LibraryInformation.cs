using System.Xml.Linq;

namespace Sage.STO.WebServices.Framework
{
    /// <summary>
    /// Builds the library information that tells the back end which company's data and which user
    /// a message is for.
    /// </summary>
    public static class LibraryInformation
    {
        public static string GetLibraryInformation(string userName, string password, string companyName, string flag)
        {
            return new XElement("LibraryInformation",
                new XAttribute("UserName", userName),
                new XAttribute("Password", password),
                new XAttribute("CompanyName", companyName),
                new XAttribute("Flag", flag)).ToString();
        }
    }
}
