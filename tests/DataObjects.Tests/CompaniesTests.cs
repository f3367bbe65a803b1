/*
 * Runs Companies create, update, delete and GetChanges against the in-memory back end and checks
 * both the returned results and what reads back from the first token. Each test uses its own
 * company data name, and the back end keeps one record store per name, so tests do not see each
 * other's records. CreateCompany puts the Name pair first, and the Changes helpers build group
 * lists and look up read-back items by field value.
 */
using System;
using System.Linq;
using System.Threading;
using Sage.STO.WebServices.DataObjects;
using Sage.STO.WebServices.Framework;
using Xunit;
using static DataObjects.Tests.Changes;
using static Sage.STO.WebServices.Framework.ERPTransactionActionEnum;

namespace DataObjects.Tests
{
    public class CompaniesTests
    {
        /// <summary>
        /// The name pair goes first and the caller's pairs follow, so every created company has a
        /// name, which the back end requires.
        /// </summary>
        static ERPTransactionResult CreateCompany(Companies companies, string name, params object[] values)
        {
            return companies.Create(Change("Company", Add, new object[] { "Name", name }.Concat(values).ToArray()), new CrudParameters());
        }

        [Fact]
        public void Create_InsertsCompanyWithPhonesAddressesEmailAndPeople()
        {
            Companies companies = new Companies("user", "password", "data/CompaniesCreate");

            // An extra "emails" change is put ahead of the phone group and the people group, and a
            // "fax" change with no fields sits among the phones. The test still expects every
            // sub-result to succeed, so these entries must not produce a failed sub-result.
            ERPTransactionResult result = CreateCompany(companies, "Acme", "Currency", "CAD",
                "phones", Group("phones", "phone", Change("fax", CreateTransaction), Change("phone", CreateTransaction, "type", "Business", "areacode", "604", "number", "5550100"))
                    .Prepend(Change("emails", Update)).ToList(),
                "addresses", Group("addresses", "address", Change("address", Add, "PrimaryAddress", true, "AddressLine1", "1 Main St")),
                "emails", Group("emails", "email", Change("email", CreateTransaction, "type", "Business", "EmailAddress", "info@acme.example")),
                "people", Group("people", "person",
                    Change("person", Add, "ForeignID", "P1", "FirstName", "Ann", "LastName", "Lee"),
                    Change("person", Add, "ForeignID", "P2", "FirstName", "Bob", "LastName", "Ray", "PrimaryPerson", true)).Prepend(Change("emails", Update)).ToList());

            Assert.Equal(ERPTransactionStatusEnum.Success, result.Status);
            // Guid.Parse throws if the id is not a GUID, which fails the test; the back end gives
            // each inserted record a new GUID.
            Guid.Parse(result.ERPID);
            ERPTransactionResult[] subResults = result.GetSubResults();
            Assert.All(subResults, subResult => Assert.Equal(ERPTransactionStatusEnum.Success, subResult.Status));
            // The first three sub-results are expected to be the phone (company id plus
            // "-Business"), the address (company id plus "-Street", since it has no Type) and the
            // e-mail, which carries the company id itself.
            Assert.Equal(new[] { result.ERPID + "-Business", result.ERPID + "-Street", result.ERPID }, subResults.Take(3).Select(subResult => subResult.ERPID));
            Guid.Parse(subResults[3].ERPID);
            Guid.Parse(subResults[4].ERPID);

            // The company name's separators become escaped backslashes, so both spellings name one store.
            ERPData company = Assert.Single(ReadBack(new Companies("user", "password", @"data\CompaniesCreate")));
            Assert.Equal(result.ERPID, company.DataList["ID"]);
            Assert.Equal("Acme", company.DataList["Name"]);
            Assert.Equal("CAD", company.DataList["Currency"]);
            // The business e-mail is expected to read back as a field of the company rather than
            // as a separate record.
            Assert.Equal("info@acme.example", company.DataList["EmailAddress"]);
            Assert.Equal("604", Item(company, "phones", "type", "Business").DataList["areacode"]);
            // The seven digits "5550100" are expected to come back split as "555-0100".
            Assert.Equal("555-0100", Item(company, "phones", "type", "Business").DataList["number"]);
            // The address was sent with no Type and is expected back with the type "street" in
            // lower case.
            Assert.Equal("1 Main St", Item(company, "addresses", "Type", "street").DataList["AddressLine1"]);
            // People are looked up by LastName holding the full name, and only Bob, whose change
            // set PrimaryPerson, should be primary.
            Assert.Equal(false, Item(company, "people", "LastName", "Ann Lee").DataList["PrimaryPerson"]);
            Assert.Equal(true, Item(company, "people", "LastName", "Bob Ray").DataList["PrimaryPerson"]);
            Assert.Equal(result.ERPID, Item(company, "people", "LastName", "Bob Ray").DataList["AccountID"]);
        }

        [Fact]
        public void Update_ByLocalId_AppliesFieldsDeletesPhoneAndAddressAndChangesPeople()
        {
            Companies companies = new Companies("user", "password", "CompaniesUpdate");
            ERPTransactionResult created = CreateCompany(companies, "Acme",
                "phones", Group("phones", "phone", Change("phone", CreateTransaction, "type", "Business", "areacode", "604", "number", "5550100")),
                "addresses", Group("addresses", "address", Change("address", Add, "PrimaryAddress", true, "AddressLine1", "1 Main St")),
                "people", Group("people", "person",
                    Change("person", Add, "ForeignID", "P1", "LastName", "Lee", "PrimaryPerson", true),
                    Change("person", Add, "ForeignID", "P2", "LastName", "Ray")));
            string id = created.ERPID;
            // With no e-mail group, sub-result 2 is the first person (Lee) and 3 the second (Ray),
            // whom the update below deletes.
            string leeId = created.GetSubResults()[2].ERPID;

            // The phone is deleted by its type, while the address is deleted by the LocalID built
            // from the company id.
            ERPTransactionResult result = companies.Update(Change("Company", Update, "LocalID", id, "WebAddress", "www.acme.example",
                "phones", Group("phones", "phone", Change("phone", DeleteTransaction, "type", "Business")),
                "addresses", Group("addresses", "address", Change("address", Delete, "LocalID", id + "-Street")),
                "people", Group("people", "person",
                    Change("person", Add, "ForeignID", "P3", "LastName", "Cho"),
                    Change("person", Update, "LocalID", leeId, "Title", "Buyer"),
                    Change("person", Delete, "LocalID", created.GetSubResults()[3].ERPID))), new CrudParameters());

            Assert.Equal(ERPTransactionStatusEnum.Success, result.Status);
            Assert.Equal(id, result.ERPID);
            Assert.All(result.GetSubResults(), subResult => Assert.Equal(ERPTransactionStatusEnum.Success, subResult.Status));
            ERPData company = Assert.Single(ReadBack(companies));
            Assert.Equal("www.acme.example", company.DataList["WebAddress"]);
            // The deleted phone and address are still read back, but with blank values, so the
            // test checks for empty fields instead of missing entries.
            Assert.Equal("", Item(company, "phones", "type", "Business").DataList["number"]);
            Assert.Equal("", Item(company, "addresses", "Type", "street").DataList["AddressLine1"]);
            // Names are sorted before comparing because the read-back order of people is not
            // asserted; Ray is gone and Cho is added.
            Assert.Equal(new[] { "Cho", "Lee" }, Items(company, "people").Select(person => (string)person.DataList["LastName"]).OrderBy(name => name));
            Assert.Equal("Buyer", Item(company, "people", "ID", leeId).DataList["Title"]);
            // The update did not mention PrimaryPerson, and Lee is expected to keep it.
            Assert.Equal(true, Item(company, "people", "ID", leeId).DataList["PrimaryPerson"]);

            // The back end rejects an update whose Name is empty, and its error text is expected
            // to come back unchanged as the result's message.
            ERPTransactionResult rejected = companies.Update(Change("Company", Update, "LocalID", id, "Name", ""), new CrudParameters());
            Assert.Equal(ERPTransactionStatusEnum.Failed, rejected.Status);
            Assert.Equal("A record needs a name.", rejected.Message);
        }

        [Fact]
        public void Delete_RemovesTheCompany()
        {
            Companies companies = new Companies("user", "password", "CompaniesDelete");
            string id = CreateCompany(companies, "Acme").ERPID;

            ERPTransactionResult result = companies.Delete(Change("Company", Delete, "LocalID", id));

            Assert.Equal(ERPTransactionStatusEnum.Success, result.Status);
            Assert.Equal(id, result.ERPID);
            // After the delete, reading from the first token finds no company at all.
            Assert.Empty(ReadBack(companies));
        }

        [Fact]
        public void GetChanges_ReturnsAllOldestFirstThenOnlyWhatChangedAfterTheToken()
        {
            Companies companies = new Companies("user", "password", "CompaniesGetChanges");
            ERPTransactionResult first = CreateCompany(companies, "First",
                "people", Group("people", "person", Change("person", Add, "ForeignID", "P1", "LastName", "Lee")));
            // The back end stamps records to whole seconds, so each pause of more than a second
            // gives the next change a strictly later stamp.
            Thread.Sleep(1100);
            CreateCompany(companies, "Second");
            Thread.Sleep(1100);
            // Updating Lee through Person re-stamps the person, and a company is returned when it
            // or any of its people changed. That makes First the most recent, so the oldest-first
            // order becomes Second, First.
            new Person("user", "password", "CompaniesGetChanges").Update(
                Change("Person", Update, "LocalID", first.GetSubResults()[0].ERPID, "Title", "Buyer"), new CrudParameters());

            ERPDataList all = companies.GetChanges(SageStoDataWrapper.FIRSTTOKEN);
            Assert.True(all.AtEnd);
            Assert.Equal(new[] { "Second", "First" }, all.DataList.Select(company => (string)company.DataList["Name"]));
            // This is the newest record's token, and the filter keeps only records stamped
            // strictly after it, so nothing comes back until a later change is made.
            string token = all.DataList[1].Token;
            Assert.Empty(companies.GetChanges(token).DataList);

            Thread.Sleep(1100);
            CreateCompany(companies, "Third");
            // Third, created a second later, is the only company newer than the token.
            Assert.Equal("Third", Assert.Single(companies.GetChanges(token).DataList).DataList["Name"]);
        }
    }
}
