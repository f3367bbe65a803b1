using System.IO;

namespace Sage.STO.WebServices.Resources
{
    /// <summary>
    /// The metadata document: the length and description of each company and person field.
    /// </summary>
    internal static class MetaData
    {
        public static string CompanyAndPersonMetaData
        {
            get
            {
                using (StreamReader reader = new StreamReader(typeof(MetaData).Assembly.GetManifestResourceStream("MetaData.xml")))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
