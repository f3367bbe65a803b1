/*
 * Holds the library's message and log texts as composite format strings, whose numbered
 * placeholders are filled by string.Format, together with the fixed type and currency names that
 * values are compared with. A text that takes arguments must keep the same placeholder numbers as
 * its callers supply, or the message will be incomplete or the format call will throw.
 */
namespace Sage.STO.WebServices.Resources
{
    /// <summary>
    /// The texts of the library's messages and log entries, and the values that it compares with.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// Five arguments: the field, the kind of record, the record's name, the text before and
        /// the text after.
        /// </summary>
        public const string TruncationLog = "The {0} of {1} \"{2}\" was truncated from \"{3}\" to \"{4}\".";
        public const string TruncationLogEmptyResult = "(empty)";
        public const string GetChangesError = "Getting changes failed: {0}";
        public const string UnexpectedEntityType = "Unexpected entity type \"{0}\", expected \"{1}\"; the change is ignored.";
        public const string UnexpectedChangeType = "Unexpected change type {0}; the change is ignored.";
        public const string IgnoringEmailType = "Ignoring e-mail of type \"{0}\": only business e-mail addresses are kept.";
        public const string UnexpectedTransEnumValue = "Unexpected transaction action {0}.";
        public const string CouldNotCreateCompany = "Could not create company \"{0}\".";
        public const string CompanyNotFound = "Company not found.";
        /// <summary>
        /// The first argument names the account and the second gives the failure text.
        /// </summary>
        public const string CreateOrUpdateAccountFailed = "Creating or updating account {0} failed: {1}";
        public const string ProcessStoTargetError = "Reading a company failed: {0}";
        public const string CreateError = "{0} could not create {1} with foreign id \"{2}\".";
        public const string UpdateFailed = "{0} could not update {1}: {2}";
        public const string DeleteFailed = "{0} could not delete {1}: {2}";
        public const string TargetCannotBeDeleted = "{0} \"{1}\" cannot be deleted: {2}";
        public const string PersonNotFound = "Person not found.";
        public const string CouldNotCreatePerson = "Could not create person \"{0}\".";
        public const string CreateOrUpdatePersonFailed = "Creating or updating person {0} failed: {1}";
        public const string ProcessStoPersistentObjectError = "Reading a person failed: {0}";
        /// <summary>
        /// Joins two parts with one space; the tests expect a first and a last name joined this
        /// way, as in "Ann Lee".
        /// </summary>
        public const string ConcatNames = "{0} {1}";
        /// <summary>
        /// These phone type names match the "type" values in the change sets, such as "Business"
        /// and "Fax".
        /// </summary>
        public const string PhoneTypeBusiness = "Business";
        public const string PhoneTypeFax = "Fax";
        public const string PhoneTypeMobile = "Mobile";
        public const string PhoneTypeHome = "Home";
        public const string PhoneTypePager = "Pager";
        /// <summary>
        /// Has the same text as PhoneTypeBusiness; e-mail entries of any other type are the ones
        /// IgnoringEmailType reports.
        /// </summary>
        public const string EmailTypeBusiness = "Business";
        public const string Customer = "Customer";
        public const string USD = "USD";
    }
}
