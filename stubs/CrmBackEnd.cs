// Stand-in for the CRM back end, a server that can't be had here: it keeps, in memory, one set of
// company and person records for each company name that the library information names, and
// answers the messages that the library sends with response XML that MessageResponses.cs reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Stubs
{
    public static class CrmBackEnd
    {
        private static readonly Dictionary<string, string[]> BlankFields = new Dictionary<string, string[]>
        {
            { "Company", new[] { "CRMType", "Currency", "WebAddress", "EmailAddress", "PrimaryPhone", "PrimaryFax", "OtherPhone1", "PrimaryContactID" } },
            { "Person", new[] { "SortAs", "CompanyID", "Department", "JobTitle", "WebAddress", "EmailAddress", "BusinessPhone", "BusinessFax", "MobilePhone", "OtherPhone1", "Pager" } }
        };

        private static readonly Dictionary<string, Dictionary<string, XElement>> Stores = new Dictionary<string, Dictionary<string, XElement>>();

        public static string HandleMessage(string messageName, string libraryInformation, string parameterXml)
        {
            lock (Stores)
            {
                string companyName = (string)XElement.Parse(libraryInformation).Attribute("CompanyName");
                Dictionary<string, XElement> records;
                if (!Stores.TryGetValue(companyName, out records))
                {
                    records = new Dictionary<string, XElement>();
                    Stores.Add(companyName, records);
                }

                XElement parameter = string.IsNullOrEmpty(parameterXml) ? null : XElement.Parse(parameterXml);
                if (messageName == "GetCompaniesAndPersonsForCompany")
                {
                    return Success(GetCompaniesAndPersons(records, parameter));
                }

                string id = (string)parameter.Attribute("ID");
                XElement record;
                if ((messageName.StartsWith("Insert") || messageName.StartsWith("Update")) && string.IsNullOrEmpty((string)parameter.Attribute("Name")))
                {
                    return Error("A record needs a name.");
                }
                if (messageName.StartsWith("Insert"))
                {
                    record = new XElement(parameter.Name, new XAttribute("ID", Guid.NewGuid().ToString()), parameter.Attribute("Name"),
                        BlankFields[parameter.Name.LocalName].Select(field => new XAttribute(field, "")));
                    return Success(Store(records, record));
                }
                if (id == null || !records.TryGetValue(id, out record) || record.Name != parameter.Name)
                {
                    return Error(string.Format("{0} \"{1}\" was not found.", parameter.Name, id));
                }
                if (messageName.StartsWith("Get"))
                {
                    return Success(record);
                }
                if (messageName.StartsWith("Update"))
                {
                    return Success(Store(records, parameter));
                }
                records.Remove(id);
                return "<Responses />";
            }
        }

        private static XElement Store(Dictionary<string, XElement> records, XElement record)
        {
            DateTime now = DateTime.Now;
            record.SetAttributeValue("DateStamp", now.ToString("yyyy-MM-dd"));
            record.SetAttributeValue("TimeStamp", now.ToString("HH:mm:ss"));
            records[(string)record.Attribute("ID")] = record;
            return record;
        }

        private static DateTime Stamp(XElement record)
        {
            return DateTime.Parse((string)record.Attribute("DateStamp")) + TimeSpan.Parse((string)record.Attribute("TimeStamp"));
        }

        private static XElement GetCompaniesAndPersons(Dictionary<string, XElement> records, XElement filter)
        {
            DateTime after = filter == null ? DateTime.MinValue : DateTime.Parse((string)filter.Attribute("Data"));
            XElement companies = new XElement("Companies");
            foreach (XElement company in records.Values.Where(record => record.Name == "Company"))
            {
                XElement[] persons = records.Values.Where(record => record.Name == "Person"
                    && (string)record.Attribute("CompanyID") == (string)company.Attribute("ID")).ToArray();
                if (Stamp(company) > after || persons.Any(person => Stamp(person) > after))
                {
                    companies.Add(new XElement(company.Name, company.Attributes(), company.Elements("Address"), persons));
                }
            }
            return companies;
        }

        private static string Success(XElement record)
        {
            return new XElement("Responses", new XElement("Response", record)).ToString(SaveOptions.DisableFormatting);
        }

        private static string Error(string message)
        {
            return new XElement("Responses", new XElement("Error", new XAttribute("Message", message))).ToString(SaveOptions.DisableFormatting);
        }
    }
}
