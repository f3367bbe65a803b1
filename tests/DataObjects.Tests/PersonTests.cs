/*
 * xUnit tests that drive Person against a live back end and check the results by reading them back
 * through Companies. The constructor creates a company, and CreatePerson attaches every new person
 * to it through AccountID. The create, update and delete tests confirm each outcome by reading the
 * company and its "people" items. The stored-record test fetches a raw person record over
 * messaging and parses it with ProcessStoPersonTarget.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Sage.Messaging;
using Sage.STO.WebServices.DataObjects;
using Sage.STO.WebServices.Framework;
using Xunit;
using static DataObjects.Tests.Changes;
using static Sage.STO.WebServices.Framework.ERPTransactionActionEnum;

namespace DataObjects.Tests
{
    public class PersonTests
    {
        readonly Companies companies;
        readonly Person person;
        /// <summary>
        /// The Guid suffix gives each instance a distinct company name, so read-backs find only
        /// this test's records.
        /// </summary>
        readonly string companyName = "Person" + Guid.NewGuid();
        readonly string companyId;

        /// <summary>
        /// Each test gets a company of its own, which the persons join by AccountID.
        /// </summary>
        public PersonTests()
        {
            companies = new Companies("user", "password", companyName);
            person = new Person("user", "password", companyName);
            // The company's ERPID becomes the AccountID of every person this class creates.
            companyId = companies.Create(Change("Company", Add, "Name", "Acme"), new CrudParameters()).ERPID;
        }

        /// <summary>
        /// Puts the fixed LastName "Wu" and the AccountID first, then appends the caller's
        /// name/value pairs.
        /// </summary>
        ERPTransactionResult CreatePerson(params object[] values)
        {
            return person.Create(Change("Person", Create, new object[] { "LastName", "Wu", "AccountID", companyId }.Concat(values).ToArray()), new CrudParameters());
        }

        [Fact]
        public void Create_InsertsPersonWithPhoneAddressAndEmail()
        {
            // The phone and email use CreateTransaction while the address uses Create, so both
            // actions are accepted for nested groups.
            ERPTransactionResult result = CreatePerson("FirstName", "Dana", "Department", "Sales",
                "phones", Group("phones", "phone", Change("phone", CreateTransaction, "type", "Mobile", "areacode", "604", "number", "555-0199")),
                "addresses", Group("addresses", "address", Change("address", Create, "PrimaryAddress", true, "AddressLine1", "2 Oak Ave")),
                "emails", Group("emails", "email", Change("email", CreateTransaction, "EmailAddress", "dana@acme.example")));

            Assert.Equal(ERPTransactionStatusEnum.Success, result.Status);
            // Guid.Parse throws on a malformed ERPID, which makes this line an assertion.
            Guid.Parse(result.ERPID);
            // Sub-result IDs come from the person ID in the order phones, addresses, emails. For a
            // person ID "p", they are "p-Mobile", "p-Business" and "p".
            Assert.Equal(new[] { result.ERPID + "-Mobile", result.ERPID + "-Business", result.ERPID }, result.GetSubResults().Select(subResult => subResult.ERPID));
            // The person is read back through the company, which must hold exactly one person.
            ERPData read = Assert.Single(Items(Assert.Single(ReadBack(companies)), "people"));
            Assert.Equal(result.ERPID, read.DataList["ID"]);
            // FirstName and LastName come back joined in LastName: "Dana" plus "Wu" gives "Dana
            // Wu".
            Assert.Equal("Dana Wu", read.DataList["LastName"]);
            Assert.Equal("Sales", read.DataList["Department"]);
            Assert.Equal("555-0199", Item(read, "phones", "type", "Mobile").DataList["number"]);
            // An address sent with PrimaryAddress true reads back as the item whose Type is
            // "business".
            Assert.Equal("2 Oak Ave", Item(read, "addresses", "Type", "business").DataList["AddressLine1"]);
            // The email reads back as a flat EmailAddress field on the person, not as a group
            // item.
            Assert.Equal("dana@acme.example", read.DataList["EmailAddress"]);
        }

        [Fact]
        public void Update_ByLocalId_ChangesThePerson()
        {
            string id = CreatePerson().ERPID;

            ERPTransactionResult result = person.Update(Change("Person", Update, "LocalID", id, "Title", "Manager"), new CrudParameters());

            Assert.Equal(ERPTransactionStatusEnum.Success, result.Status);
            Assert.Equal(id, result.ERPID);
            ERPData read = Assert.Single(Items(Assert.Single(ReadBack(companies)), "people"));
            Assert.Equal("Manager", read.DataList["Title"]);
            Assert.Equal("Wu", read.DataList["LastName"]);

            // Clearing the name gives a Failed result with a message rather than an exception.
            ERPTransactionResult rejected = person.Update(Change("Person", Update, "LocalID", id, "LastName", ""), new CrudParameters());
            Assert.Equal(ERPTransactionStatusEnum.Failed, rejected.Status);
            Assert.Equal("A record needs a name.", rejected.Message);
        }

        [Fact]
        public void Delete_RemovesThePerson()
        {
            string id = CreatePerson().ERPID;

            // Unlike Create and Update, Delete takes no CrudParameters.
            ERPTransactionResult result = person.Delete(Change("Person", Delete, "LocalID", id));

            Assert.Equal(ERPTransactionStatusEnum.Success, result.Status);
            Assert.Empty(Items(Assert.Single(ReadBack(companies)), "people"));
        }

        [Fact]
        public void ProcessStoPersonTarget_ReadsStoredRecordWithPrimaryFlagFromItsCompany()
        {
            // The person is created as a nested item of a company update, with the primary flag
            // set. Its ID is the first sub-result's ERPID.
            ERPTransactionResult created = companies.Update(Change("Company", Update, "LocalID", companyId,
                "people", Group("people", "person", Change("person", Add, "ForeignID", "P1", "LastName", "Lee", "PrimaryPerson", true,
                    "addresses", Group("addresses", "address", Change("address", Create, "PrimaryAddress", true, "AddressCity", "Surrey"))))), new CrudParameters());
            string id = created.GetSubResults()[0].ERPID;
            string response = Messaging.SendMessage("GetPerson", LibraryInformation.GetLibraryInformation("user", "password", companyName, "false"), "<Person ID='" + id + "'/>");
            // Takes the XML of the first successful response and passes its root's first child
            // node, the person record, to the parser.
            string record = XElement.Parse(((IMessageResponse)new MessageResponseCollection(response).Successes.Item(0)).Xml).FirstNode.ToString();

            ERPData read = person.ProcessStoPersonTarget(record);

            Assert.Equal(ERPChangeTypeEnum.Person, read.ChangeType);
            Assert.Equal(id, read.DataList["ID"]);
            Assert.Equal(true, read.DataList["PrimaryPerson"]);
            Assert.Equal("Lee", read.DataList["LastName"]);
            Assert.Equal(companyId, read.DataList["AccountID"]);
            // Five phone items come back although none was sent.
            Assert.Equal(5, Items(read, "phones").Count);
            Assert.Equal(true, Item(read, "addresses", "Type", "business").DataList["PrimaryAddress"]);
            Assert.Equal("Surrey", Item(read, "addresses", "Type", "business").DataList["AddressCity"]);
            // The Token must parse as a DateTime.
            DateTime.Parse(read.Token);
        }

        [Fact]
        public void GetPersonDateParameter_WrapsTheDate()
        {
            // The date string is placed verbatim in a DateTimeStamp attribute, with no
            // reformatting.
            Assert.Equal("<Person DateTimeStamp=\"12/14/2026 10:00:00\"/>", Person.GetPersonDateParameter("12/14/2026 10:00:00"));
        }
    }
}
