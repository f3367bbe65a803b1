/*
 * xUnit tests of the rules Companies and Person apply to their input: length truncation with trace
 * warnings, required LocalIDs and names, unknown IDs, invalid nested actions, and entries that are
 * skipped or ignored. The constructor creates no company, so ReadBack starts empty for each test's
 * own company name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Sage.STO.WebServices.DataObjects;
using Sage.STO.WebServices.Framework;
using Xunit;
using static DataObjects.Tests.Changes;
using static Sage.STO.WebServices.Framework.ERPTransactionActionEnum;

namespace DataObjects.Tests
{
    public class RuleTests
    {
        readonly string companyName = "Rules" + Guid.NewGuid();
        readonly Companies companies;
        readonly Person person;

        public RuleTests()
        {
            companies = new Companies("user", "password", companyName);
            person = new Person("user", "password", companyName);
        }

        /// <summary>
        /// Collects WriteLine messages and ignores Write. Trace listeners are process-wide and
        /// xUnit runs test classes in parallel, so the list is locked and tests check it with
        /// Contains rather than exact equality.
        /// </summary>
        class WarningListener : TraceListener
        {
            public readonly List<string> Messages = new List<string>();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                lock (Messages)
                {
                    Messages.Add(message);
                }
            }
        }

        [Fact]
        public void Create_TruncatesToMetaDataLengthsAndLogsAWarning()
        {
            string name = new string('N', 70);
            // SourceLevels.Warning passes warnings and anything more severe (errors, critical).
            WarningListener listener = new WarningListener { Filter = new EventTypeFilter(SourceLevels.Warning) };
            Trace.Listeners.Add(listener);
            try
            {
                companies.Create(Change("Company", Add, "Name", name,
                    "addresses", Group("addresses", "address", Change("address", Add, "PrimaryAddress", true, "AddressCity", new string('C', 40)))), new CrudParameters());
            }
            finally
            {
                // Removing the listener in finally detaches it from the global collection even if
                // Create throws.
                Trace.Listeners.Remove(listener);
            }

            ERPData company = Assert.Single(ReadBack(companies));
            // Name is capped at 60 characters: 70 'N's are stored as the first 60.
            Assert.Equal(name.Substring(0, 60), company.DataList["Name"]);
            // City is capped at 30, so 40 'C's become 30. A primary company address reads back
            // with Type "street".
            Assert.Equal(new string('C', 30), Item(company, "addresses", "Type", "street").DataList["AddressCity"]);
            // The message shows the truncated value, then the original, then the truncated value
            // again.
            Assert.Contains(string.Format("The name of company \"{0}\" was truncated from \"{1}\" to \"{0}\".", name.Substring(0, 60), name), listener.Messages);
            Assert.Contains(listener.Messages, message => message.StartsWith("The street city of company"));
        }

        [Fact]
        public void Update_WithoutLocalId_Throws()
        {
            // A missing LocalID throws ArgumentOutOfRangeException instead of returning a failed
            // result.
            Assert.Throws<ArgumentOutOfRangeException>(() => companies.Update(Change("Company", Update, "Name", "Acme"), new CrudParameters()));
            Assert.Throws<ArgumentOutOfRangeException>(() => person.Update(Change("Person", Update, "LastName", "Lee"), new CrudParameters()));
        }

        [Fact]
        public void Update_OfUnknownLocalId_WarnsForCompanyAndIsNotUpdatedForPerson()
        {
            string id = Guid.NewGuid().ToString();
            // The same unknown ID gives Warning for a company but NotUpdated for a person.
            Assert.Equal(ERPTransactionStatusEnum.Warning, companies.Update(Change("Company", Update, "LocalID", id), new CrudParameters()).Status);
            Assert.Equal(ERPTransactionStatusEnum.NotUpdated, person.Update(Change("Person", Update, "LocalID", id), new CrudParameters()).Status);
        }

        [Fact]
        public void Create_WithoutName_Fails()
        {
            ERPTransactionResult company = companies.Create(Change("Company", Add, "Name", ""), new CrudParameters());
            ERPTransactionResult created = person.Create(Change("Person", Create, "LastName", ""), new CrudParameters());

            // The tuple checks status and ERPID together; a failed create reports the ERPID "N/A".
            Assert.Equal((ERPTransactionStatusEnum.Failed, "N/A"), (company.Status, company.ERPID));
            Assert.Equal((ERPTransactionStatusEnum.Failed, "N/A"), (created.Status, created.ERPID));
            // A failed create stores nothing.
            Assert.Empty(ReadBack(companies));
        }

        [Fact]
        public void Delete_OfUnknownId_FailsWithTheBackEndsMessage()
        {
            string id = Guid.NewGuid().ToString();
            ERPTransactionResult company = companies.Delete(Change("Company", Delete, "LocalID", id));
            ERPTransactionResult deleted = person.Delete(Change("Person", Delete, "LocalID", id));

            Assert.Equal(ERPTransactionStatusEnum.Failed, company.Status);
            // The back end's not-found message is nested inside the cannot-be-deleted message.
            Assert.Equal(string.Format("Company \"{0}\" cannot be deleted: Company \"{0}\" was not found.", id), company.Message);
            Assert.Equal(ERPTransactionStatusEnum.Failed, deleted.Status);
            Assert.Equal(string.Format("Person \"{0}\" cannot be deleted: Person \"{0}\" was not found.", id), deleted.Message);
        }

        [Fact]
        public void Create_WithAPersonChangeOfNoTransaction_Fails()
        {
            // One nested person with NoTransaction fails the whole company create.
            ERPTransactionResult result = companies.Create(Change("Company", Add, "Name", "Acme",
                "people", Group("people", "person", Change("person", NoTransaction, "LastName", "Lee"))), new CrudParameters());

            Assert.Equal(ERPTransactionStatusEnum.Failed, result.Status);
            Assert.Contains("Unexpected transaction action NoTransaction.", result.Message);
        }

        [Fact]
        public void Create_SkipsAnUntypedAddressAndLeavesANonBusinessEmailAlone()
        {
            ERPTransactionResult result = companies.Create(Change("Company", Add, "Name", "Acme",
                "addresses", Group("addresses", "address", Change("address", Add, "AddressLine1", "1 Main St")),
                "emails", Group("emails", "email", Change("email", CreateTransaction, "type", "Home", "EmailAddress", "home@acme.example"))), new CrudParameters());

            Assert.Equal(ERPTransactionStatusEnum.Success, result.Status);
            // The address has no PrimaryAddress, so it is the single Skipped sub-result, while the
            // company itself succeeds. The Home email adds no sub-result.
            Assert.Equal(ERPTransactionStatusEnum.Skipped, Assert.Single(result.GetSubResults()).Status);
            ERPData company = Assert.Single(ReadBack(companies));
            // A non-business email leaves the company's EmailAddress empty.
            Assert.Equal("", company.DataList["EmailAddress"]);
            // A skipped address leaves no "addresses" key at all.
            Assert.False(company.DataList.ContainsKey("addresses"));
        }
    }
}
