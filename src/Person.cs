/*
 * Converts person records between the synchronization framework's change objects and the XML
 * person records exchanged with the back end through named request messages. Outbound, Create and
 * Update both run CreateOrUpdatePerson, which either inserts a record holding only a name or
 * fetches the existing one. It then edits that record's XML string through ProcessPerson and the
 * inherited phone, address and email processors, and sends one update message with the result.
 * Inbound, ProcessStoTarget reads a record into an ERPData holding name, company, primary-contact
 * flag, five fixed phone slots and addresses. The XML string is passed by ref through every edit
 * step, so each step works on the output of the steps before it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Sage.Messaging;
using Sage.STO.WebServices.Framework;
using Sage.STO.WebServices.Resources;

namespace Sage.STO.WebServices.DataObjects
{
    /// <summary>
    /// The Person data object
    /// </summary>
    public class Person : SageStoDataWrapper
    {
        /// <summary>The person's primary person</summary>
        public static string CHANGE_PRIMARYPERSON = "PrimaryPerson";

        /// <summary>The person's unique ID</summary>
        public static string CHANGE_PERSON_ID = "ID";

        /// <summary>
        /// Change-list keys for person fields; Type, Department and ID are also read or written as
        /// XML attribute names under the same spelling, the others are mapped to different
        /// attributes below.
        /// </summary>
        public const string CHANGE_PERSON_TYPE = "Type";
        public const string CHANGE_PERSON_SALUTATION = "Salutation";
        public const string CHANGE_PERSON_FIRSTNAME = "FirstName";
        public const string CHANGE_PERSON_LASTNAME = "LastName";
        public const string CHANGE_PERSON_MIDDLENAME = "MiddleName";
        public const string CHANGE_PERSON_SUFFIX = "Suffix";
        public const string CHANGE_PERSON_GENDER = "Gender";
        public const string CHANGE_PERSON_TITLE = "Title";
        public const string CHANGE_PERSON_TITLECODE = "TitleCode";
        public const string CHANGE_PERSON_DEPARTMENT = "Department";
        public const string CHANGE_PERSON_STATUS = "Status";
        public const string CHANGE_PERSON_SOURCE = "Source";
        public const string CHANGE_PERSON_TERRITORY = "Territory";
        public const string CHANGE_PERSON_WEBSITE = "WebSite";
        public const string CHANGE_PERSON_ACCOUNTID = "AccountID";

        /// <summary>the get create and updated person messages action</summary>
        public static string GET_TARGETS_MESSAGE = "GetPersons";
        /// <summary>the get updated person messages by date action</summary>
        public static string GET_TARGETS_MESSAGE_BY_DATE = "GetPersonsUpdatedAfterDateTime";
        /// <summary>the get person message action</summary>
        private const string GET_TARGET_MESSAGE = "GetPerson";
        /// <summary>the person creation message action</summary>
        private const string CREATE_TARGET_MESSAGE = "InsertPerson";
        /// <summary>the person deletion message action</summary>
        private const string DELETE_TARGET_MESSAGE = "DeletePerson";
        /// <summary>the person update message action</summary>
        private const string UPDATE_TARGET_MESSAGE = "UpdatePerson";
        /// <summary>the person entity name</summary>
        private const string TARGET_ENTITY_TYPE = "Person";

        /// <summary>
        /// XML attribute names on the person record, as distinct from change-list keys; the record
        /// holds a single Name attribute, which receives the first and last name joined together.
        /// </summary>
        private const string PERSON_NAME = "Name";
        private const string PERSON_SORT_AS = "SortAs";
        private const string COMPANY_ID = "CompanyID";
        private const string WEB_ADDRESS = "WebAddress";
        private const string JOB_TITLE = "JobTitle";

        /// <summary>
        /// Each phone type maps to exactly one of these attributes, so a person holds at most one
        /// number per type; the Home type is stored in OtherPhone1.
        /// </summary>
        private const string BUSINESS_PHONE = "BusinessPhone";
        private const string BUSINESS_FAX = "BusinessFax";
        private const string OTHER_PHONE1 = "OtherPhone1";
        private const string MOBILE_PHONE = "MobilePhone";
        private const string PAGER = "Pager";

        /// <summary>
        /// One parser serves both directions: BuildPhone joins an area code and number into the
        /// stored string and reports truncation, and ParsePhone splits a stored string back into
        /// its parts.
        /// </summary>
        private PhoneParser _phoneParser = new PhoneParser();

        /// <summary>
        /// Virtual so a derived type can supply a name; this class returns null.
        /// </summary>
        protected virtual string DeleteLogEntityName { get { return null; } }

        #region SageStoDataWrapper Overrides

        /// <summary>
        /// The overrides in this region return the constants above as message action names and the
        /// entity type name.
        /// </summary>
        protected override string GetTargetsMessage
        {
            get { return GET_TARGETS_MESSAGE; }
        }

        protected override string GetTargetsMessageByDate
        {
            get { return GET_TARGETS_MESSAGE_BY_DATE; }
        }

        protected override string GetTargetMessage
        {
            get { return GET_TARGET_MESSAGE; }
        }

        /// <summary>
        /// Wraps the given text in a Person element, e.g. input X yields &lt;Person
        /// DateTimeStamp="X"/&gt;; the text is inserted unescaped, so it must not contain a double
        /// quote.
        /// </summary>
        protected override string GetDateParameter(string date)
        {
            return string.Format("<Person DateTimeStamp=\"{0}\"/>", date);
        }

        protected override string CreateTargetMessage
        {
            get { return CREATE_TARGET_MESSAGE; }
        }

        protected override string DeleteTargetMessage
        {
            get { return DELETE_TARGET_MESSAGE; }
        }

        protected override string UpdateTargetMessage
        {
            get { return UPDATE_TARGET_MESSAGE; }
        }

        protected override string TargetEntityType
        {
            get { return TARGET_ENTITY_TYPE; }
        }

        protected override string LibraryInformation
        {
            get
            {
                // Fetched anew on every read using the credentials given at construction, with
                // "false" as the fourth argument; CreateOrUpdatePerson reads this property once
                // per message it sends, so a single create or update triggers several fetches and
                // debug lines.
                string libraryInformation = STO.WebServices.Framework.LibraryInformation.GetLibraryInformation(this.UserName, this.Password, this.CompanyName, "false");
                Logger.Debug("Persons.LibraryInformation retrieved.");
                return libraryInformation;
            }
        }

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Person"/> class.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="companyName">Name of the company.</param>
        public Person(string userName, string password, string companyName)
            : base(userName, password, companyName)
        {
        }

        #endregion

        #region SageStoDataWrapper Virtuals

        /// <summary>
        /// Clears the single attribute mapped to the phone type by setting it to an empty string;
        /// the type comparison is case-insensitive because both sides are lowercased. A type
        /// matching none of the five branches changes nothing, yet a result is still returned.
        /// </summary>
        protected override ERPTransactionResult ProcessDeletePhone(ref string targetXml, string phoneType)
        {
            if (phoneType.ToLower() == Strings.PhoneTypeBusiness.ToLower())
            {
                SetAttributeValueToTargetXml(ref targetXml, BUSINESS_PHONE, string.Empty);
            }
            else if (phoneType.ToLower() == Strings.PhoneTypeFax.ToLower())
            {
                SetAttributeValueToTargetXml(ref targetXml, BUSINESS_FAX, string.Empty);
            }
            else if (phoneType.ToLower() == Strings.PhoneTypeMobile.ToLower())
            {
                SetAttributeValueToTargetXml(ref targetXml, MOBILE_PHONE, string.Empty);
            }
            else if (phoneType.ToLower() == Strings.PhoneTypeHome.ToLower())
            {
                SetAttributeValueToTargetXml(ref targetXml, OTHER_PHONE1, string.Empty);
            }
            else if (phoneType.ToLower() == Strings.PhoneTypePager.ToLower())
            {
                SetAttributeValueToTargetXml(ref targetXml, PAGER, string.Empty);
            }
            // Only Message is set; the phone type comes first and is followed by a space, the same
            // shape CreateOrUpdatePerson splits on when it rebuilds phone IDs.
            ERPTransactionResult result = new ERPTransactionResult();
            result.Message = string.Format("{0} Person phone deleted.", phoneType);
            return result;
        }

        protected override ERPTransactionResult ProcessCreateOrUpdatePhone(ref string targetXml, DataChange phoneChange, string phoneType)
        {
            // Both values are read with string.Empty passed as the fallback argument, so a change
            // that carries only a number still builds a phone string.
            string areaCode = STO.WebServices.Framework.Utilities.GetNamedValue(CHANGE_PHONE_AREACODE, phoneChange.ChangeList, string.Empty);
            string phoneNumber = STO.WebServices.Framework.Utilities.GetNamedValue(CHANGE_PHONE_NUMBER, phoneChange.ChangeList, string.Empty);
            bool Truncated = false;
            string phoneString = "";

            // Every branch follows one pattern: build the stored string, write it to the mapped
            // attribute, and log when BuildPhone reports truncation. The log gets the original
            // parts joined by a space, e.g. area code 555 and number 1234567 are logged as "555
            // 1234567", next to the shortened value that was actually written.
            if (phoneType.ToLower() == Strings.PhoneTypeBusiness.ToLower())
            {
                phoneString = _phoneParser.BuildPhone(areaCode, phoneNumber, ref Truncated);
                SetAttributeValueToTargetXml(ref targetXml, BUSINESS_PHONE, phoneString);
                if (Truncated)
                {
                    LogTruncation(areaCode + " " + phoneNumber, phoneString, targetXml, BUSINESS_PHONE, "");
                }
            }
            else if (phoneType.ToLower() == Strings.PhoneTypeFax.ToLower())
            {
                phoneString = _phoneParser.BuildPhone(areaCode, phoneNumber, ref Truncated);
                SetAttributeValueToTargetXml(ref targetXml, BUSINESS_FAX, phoneString);
                if (Truncated)
                {
                    LogTruncation(areaCode + " " + phoneNumber, phoneString, targetXml, BUSINESS_FAX, "");
                }
            }
            else if (phoneType.ToLower() == Strings.PhoneTypeMobile.ToLower())
            {
                phoneString = _phoneParser.BuildPhone(areaCode, phoneNumber, ref Truncated);
                SetAttributeValueToTargetXml(ref targetXml, MOBILE_PHONE, phoneString);
                if (Truncated)
                {
                    LogTruncation(areaCode + " " + phoneNumber, phoneString, targetXml, MOBILE_PHONE, "");
                }
            }
            else if (phoneType.ToLower() == Strings.PhoneTypeHome.ToLower())
            {
                phoneString = _phoneParser.BuildPhone(areaCode, phoneNumber, ref Truncated);
                SetAttributeValueToTargetXml(ref targetXml, OTHER_PHONE1, phoneString);
                if (Truncated)
                {
                    LogTruncation(areaCode + " " + phoneNumber, phoneString, targetXml, OTHER_PHONE1, "");
                }
            }
            else if (phoneType.ToLower() == Strings.PhoneTypePager.ToLower())
            {
                phoneString = _phoneParser.BuildPhone(areaCode, phoneNumber, ref Truncated);
                SetAttributeValueToTargetXml(ref targetXml, PAGER, phoneString);
                if (Truncated)
                {
                    LogTruncation(areaCode + " " + phoneNumber, phoneString, targetXml, PAGER, "");
                }
            }

            // An unmatched phone type writes nothing but still reports the phone as processed.
            ERPTransactionResult result = new ERPTransactionResult();
            result.Message = string.Format("{0} Person phone processed.", phoneType);
            return result;
        }

        /// <summary>
        /// Gets a list of Persons that were created and/or updated.
        /// </summary>
        /// <param name="lastIdentity">
        /// ID of the last Company processed 
        /// </param>
        /// <returns>
        /// A list of new and updated persons, in the form of ERPData objects.
        /// </returns>
        protected override ERPDataList GetCreatedAndUpdated(string lastIdentity)
        {
            // Always throws; persons are not listed on their own and are reached through the
            // company records, as the message says.
            throw new NotImplementedException("Get CreatedAndUpdated not implemented on Person.  Access through Companies instead.");
        }

        /// <summary>
        /// Processes the address change.
        /// </summary>
        /// <param name="oAddressChange">An <see cref="DataChange"/> representing an address change.</param>
        /// <param name='targetXml'>
        /// Target XML.
        /// </param>
        protected override ERPTransactionResult ProcessAddress(ref string targetXml, DataChange oAddressChange)
        {
            // Both preconditions are checked before the try, so they surface as argument
            // exceptions rather than the wrapped Exception thrown by the catch.
            Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Person.ProcessAddress({0})", oAddressChange));

            if (string.IsNullOrEmpty(targetXml)) { throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml"); }
            if (oAddressChange == null) { throw new ArgumentNullException("oAddressChange"); }

            ERPTransactionResult tResult = new ERPTransactionResult();

            try
            {
                //only procedd if its an address change
                if (oAddressChange.Entity.ToLower() != CHANGE_ADDRESS) { return null; }

                // The entity is lowercased before comparison, so a match requires CHANGE_ADDRESS
                // itself to be lower case; a non-address entity returns null rather than a result.
                switch (oAddressChange.ChangeType)
                {
                    case ERPTransactionActionEnum.Create:
                    case ERPTransactionActionEnum.Update:
                        // Create and Update are applied only when the change list holds a
                        // PrimaryAddress entry that Convert.ToBoolean reads as true (a bool true
                        // or the string "true"); that address is written into the person's
                        // Business address fields. Any other address yields a Skipped result.
                        if (oAddressChange.ChangeList.ContainsKey(Address.CHANGE_PRIMARYADDRESS)
                            && Convert.ToBoolean(oAddressChange.ChangeList[Address.CHANGE_PRIMARYADDRESS]))
                        {
                            tResult = ProcessAddressFields(ref targetXml, oAddressChange, "Business");
                        }
                        else
                        {
                            //set to skip and return
                            tResult.Action = oAddressChange.ChangeType;
                            // Missing IDs are replaced with fresh GUIDs, so the skipped result
                            // always carries non-empty foreign and local IDs.
                            tResult.ForeignID = !string.IsNullOrEmpty(oAddressChange.ForeignID) ? oAddressChange.ForeignID : Guid.NewGuid().ToString();
                            tResult.ERPID = !string.IsNullOrEmpty(oAddressChange.LocalID) ? oAddressChange.LocalID : Guid.NewGuid().ToString();
                            tResult.Message = "Address not processed: Only the addresses marked as the Primary Address or linked as Shipping, Remittance, or Other will be processed.";
                            tResult.Name = oAddressChange.Entity;
                            tResult.Status = ERPTransactionStatusEnum.Skipped;
                        }

                        break;
                    // Delete is passed to DeleteAddress; any other change type matches no case and
                    // returns the freshly constructed default result.
                    case ERPTransactionActionEnum.Delete:
                        tResult = DeleteAddress(ref targetXml, oAddressChange);
                        break;
                }

                Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Person.ProcessAddress({0})", oAddressChange));
                return tResult;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                // The rethrown exception keeps the original message and holds the original as its
                // inner exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds an address record from the person's own address attributes, all under the one
        /// token. The primary flag is true only when the lowercased Type attribute equals
        /// "business", e.g. Type "Business" gives true and Type "Home" gives false; the lowercased
        /// type is also stored.
        /// </summary>
        protected override ERPData ProcessStoAddress(string targetXml, string primaryKey, string token)
        {
            ERPData changes = new ERPData(token, ERPChangeTypeEnum.Person);

            changes.DataList.Add(CHANGE_PRIMARYKEY, primaryKey);

            string type = ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PERSON_TYPE).ToLower();
            changes.DataList.Add(Address.CHANGE_PRIMARYADDRESS, ("business" == type));

            changes.DataList.Add(CHANGE_PERSON_TYPE, type);
            changes.DataList.Add(Address.CHANGE_ADDRESS1, ExtractAttributeValueFromTargetXml(targetXml, Address.ADDRESS1));
            changes.DataList.Add(Address.CHANGE_ADDRESS2, ExtractAttributeValueFromTargetXml(targetXml, Address.ADDRESS2));
            changes.DataList.Add(Address.CHANGE_ADDRESS3, ExtractAttributeValueFromTargetXml(targetXml, Address.ADDRESS3));
            changes.DataList.Add(Address.CHANGE_ADDRESS4, ExtractAttributeValueFromTargetXml(targetXml, Address.ADDRESS4));
            changes.DataList.Add(Address.CHANGE_ADDRESSCITY, ExtractAttributeValueFromTargetXml(targetXml, Address.CITY));
            changes.DataList.Add(Address.CHANGE_ADDRESSSTATE, ExtractAttributeValueFromTargetXml(targetXml, Address.STATE));
            changes.DataList.Add(Address.CHANGE_ADDRESSPOSTCODE, ExtractAttributeValueFromTargetXml(targetXml, Address.POSTAL_CODE));
            changes.DataList.Add(Address.CHANGE_ADDRESSCOUNTRY, ExtractAttributeValueFromTargetXml(targetXml, Address.COUNTRY));

            return changes;
        }

        protected override ERPData ProcessStoTarget(string targetXml)
        {
            Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Person.ProcessStoPersistentObject({0})", targetXml));

            if (string.IsNullOrEmpty(targetXml))
            {
                throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml");
            }

            try
            {
                // DateStamp supplies the day and TimeStamp the time of day, combined to whole
                // seconds, so a TimeStamp of 14:05:09.500 contributes 14:05:09. The token is
                // DateTime.ToString, so its format follows the current culture. A missing or
                // unparsable attribute makes Parse throw, which the catch logs and rethrows.
                DateTime dateStamp = DateTime.Parse(ExtractAttributeValueFromTargetXml(targetXml, "DateStamp"));
                DateTime timeStamp = DateTime.Parse(ExtractAttributeValueFromTargetXml(targetXml, "TimeStamp"));
                DateTime dateTimeStamp = new DateTime(dateStamp.Year, dateStamp.Month, dateStamp.Day, timeStamp.Hour, timeStamp.Minute, timeStamp.Second);
                string token = dateTimeStamp.ToString();

                ERPData changes = new ERPData(token, ERPChangeTypeEnum.Person);

                // The primary flag needs a second request: it is true only when a GetCompany call
                // succeeds and the person's ID equals the company's PrimaryContactID. No company
                // ID, or no successful response, leaves it false.
                string CompanyID = ExtractAttributeValueFromTargetXml(targetXml, COMPANY_ID);
                bool PrimaryPerson = false;
                if (!string.IsNullOrEmpty(CompanyID))
                {
                    // The company ID is inserted unescaped into a single-quoted attribute; only
                    // the first successful response is read, through its root element's inner XML.
                    string companyResponse = Framework.Messaging.SendMessage("GetCompany", LibraryInformation, string.Format("<Company ID='{0}'/>", CompanyID));
                    MessageResponseCollection companyResponses = new MessageResponseCollection(companyResponse);
                    if (companyResponses.SuccessCount > 0)
                    {
                        XmlDocument companyDocument = new XmlDocument();
                        companyDocument.LoadXml(companyResponses.Successes.Item(0).Xml);
                        string companyTarget = companyDocument.DocumentElement.InnerXml;
                        PrimaryPerson = (ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PERSON_ID) == (ExtractAttributeValueFromTargetXml(companyTarget, "PrimaryContactID")));
                    }
                }

                // The primary key is read using the CHANGE_PRIMARYKEY key itself as the attribute
                // name, the same key used when messages look the record up.
                changes.DataList.Add(CHANGE_PRIMARYKEY, ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PRIMARYKEY));
                changes.DataList.Add(CHANGE_PRIMARYPERSON, PrimaryPerson);
                changes.DataList.Add(CHANGE_PERSON_WEBSITE, ExtractAttributeValueFromTargetXml(targetXml, WEB_ADDRESS));
                changes.DataList.Add(CHANGE_EMAIL_EMAILADDRESS, ExtractAttributeValueFromTargetXml(targetXml, CHANGE_EMAIL_EMAILADDRESS));
                // The whole Name attribute goes under the LastName key and no first name is
                // emitted, so a name sent out as first plus last comes back joined into the last
                // name.
                changes.DataList.Add(CHANGE_PERSON_LASTNAME, ExtractAttributeValueFromTargetXml(targetXml, PERSON_NAME));
                changes.DataList.Add(CHANGE_PERSON_ACCOUNTID, ExtractAttributeValueFromTargetXml(targetXml, COMPANY_ID));
                changes.DataList.Add(CHANGE_PERSON_DEPARTMENT, ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PERSON_DEPARTMENT));
                changes.DataList.Add(CHANGE_PERSON_TITLE, ExtractAttributeValueFromTargetXml(targetXml, JOB_TITLE));

                // Phones must be added before addresses only by convention; each method adds its
                // own entries to changes under the same token.
                ProcessStoPhones(targetXml, changes, token);
                ProcessStoAddresses(targetXml, changes, token);

                Logger.Debug("Sage.STO.WebServices.DataObjects.Person.ProcessStoPersistentObject complete.");

                return changes;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format(Strings.ProcessStoPersistentObjectError, ex.Message), ex);
                // Every failure is logged with the formatted error text and then rethrown to the
                // caller.
                throw ex;
            }
        }

        /// <summary>
        /// Processes the STO phone details, adding them to the <see cref="ERPData"/> aray as <see cref="ERPData"/>
        /// </summary>
        /// <param name="targetXml">The xml of the object</param>
        /// <param name="changes">The <see cref="STO.WebServices.Framework.ERPData"/> object to add the phone objects to</param>
        /// <param name="token">The token to be used with the newly generated <see cref="STO.WebServices.Framework.ERPData"/> objects</param>
        private void ProcessStoPhones(string targetXml, ERPData changes, string token)
        {
            // An existing phones list is taken out, extended and re-added, so entries already
            // present are kept; removing it first means the final Add at the end finds no existing
            // key.
            if (changes == null) { throw new ArgumentNullException("changes"); }
            List<ERPData> phones = null;
            if (changes.DataList.ContainsKey(CHANGE_PHONES))
            {
                phones = changes.DataList[CHANGE_PHONES] as List<ERPData>;
                changes.DataList.Remove(CHANGE_PHONES);
            }
            else
            {
                phones = new List<ERPData>();
            }

            // areaCode and number are reused across all five blocks and filled by ParsePhone
            // through ref before each entry is built.
            string numberString = "";
            string areaCode = "";
            string number = "";

            string primaryKey = ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PRIMARYKEY);

            // Five entries are always added, in the order Business, Fax, Mobile, Home, Pager, even
            // when the stored attribute is empty; the country code is always empty. Each key is
            // the person's key, a hyphen and the phone type, e.g. key K with the Business type
            // gives K- followed by Strings.PhoneTypeBusiness.
            numberString = ExtractAttributeValueFromTargetXml(targetXml, BUSINESS_PHONE);
            _phoneParser.ParsePhone(numberString, ref areaCode, ref number);

            ERPData phone = new ERPData(token, ERPChangeTypeEnum.Person);
            phone.DataList.Add(CHANGE_PHONE_TYPE, Strings.PhoneTypeBusiness);
            phone.DataList.Add(CHANGE_PHONE_COUNTRYCODE, "");
            phone.DataList.Add(CHANGE_PHONE_AREACODE, areaCode);
            phone.DataList.Add(CHANGE_PHONE_NUMBER, number);
            phone.DataList.Add(CHANGE_PRIMARYKEY, string.Format("{0}-{1}", primaryKey, Strings.PhoneTypeBusiness));
            phones.Add(phone);

            numberString = ExtractAttributeValueFromTargetXml(targetXml, BUSINESS_FAX);
            _phoneParser.ParsePhone(numberString, ref areaCode, ref number);

            phone = new ERPData(token, ERPChangeTypeEnum.Person);
            phone.DataList.Add(CHANGE_PHONE_TYPE, Strings.PhoneTypeFax);
            phone.DataList.Add(CHANGE_PHONE_COUNTRYCODE, "");
            phone.DataList.Add(CHANGE_PHONE_AREACODE, areaCode);
            phone.DataList.Add(CHANGE_PHONE_NUMBER, number);
            phone.DataList.Add(CHANGE_PRIMARYKEY, string.Format("{0}-{1}", primaryKey, Strings.PhoneTypeFax));
            phones.Add(phone);

            numberString = ExtractAttributeValueFromTargetXml(targetXml, MOBILE_PHONE);
            _phoneParser.ParsePhone(numberString, ref areaCode, ref number);

            phone = new ERPData(token, ERPChangeTypeEnum.Person);
            phone.DataList.Add(CHANGE_PHONE_TYPE, Strings.PhoneTypeMobile);
            phone.DataList.Add(CHANGE_PHONE_COUNTRYCODE, "");
            phone.DataList.Add(CHANGE_PHONE_AREACODE, areaCode);
            phone.DataList.Add(CHANGE_PHONE_NUMBER, number);
            phone.DataList.Add(CHANGE_PRIMARYKEY, string.Format("{0}-{1}", primaryKey, Strings.PhoneTypeMobile));
            phones.Add(phone);


            numberString = ExtractAttributeValueFromTargetXml(targetXml, OTHER_PHONE1);
            _phoneParser.ParsePhone(numberString, ref areaCode, ref number);

            phone = new ERPData(token, ERPChangeTypeEnum.Person);
            phone.DataList.Add(CHANGE_PHONE_TYPE, Strings.PhoneTypeHome);
            phone.DataList.Add(CHANGE_PHONE_COUNTRYCODE, "");
            phone.DataList.Add(CHANGE_PHONE_AREACODE, areaCode);
            phone.DataList.Add(CHANGE_PHONE_NUMBER, number);
            phone.DataList.Add(CHANGE_PRIMARYKEY, string.Format("{0}-{1}", primaryKey, Strings.PhoneTypeHome));
            phones.Add(phone);

            numberString = ExtractAttributeValueFromTargetXml(targetXml, PAGER);
            _phoneParser.ParsePhone(numberString, ref areaCode, ref number);

            phone = new ERPData(token, ERPChangeTypeEnum.Person);
            phone.DataList.Add(CHANGE_PHONE_TYPE, Strings.PhoneTypePager);
            phone.DataList.Add(CHANGE_PHONE_COUNTRYCODE, "");
            phone.DataList.Add(CHANGE_PHONE_AREACODE, areaCode);
            phone.DataList.Add(CHANGE_PHONE_NUMBER, number);
            phone.DataList.Add(CHANGE_PRIMARYKEY, string.Format("{0}-{1}", primaryKey, Strings.PhoneTypePager));
            phones.Add(phone);

            // Adds the list back under CHANGE_PHONES, the key that was removed above if it
            // existed.
            changes.DataList.Add(CHANGE_PHONES, phones);

        }

        #endregion

        #region private methods

        #region update person
        /// <summary>
        /// Updates the the person.
        /// </summary>
        /// <param name="dataChange">The <see cref="DataChange"/> object to update.</param>
        /// <returns>An <see cref="ERPTransactionResult"/> representing the result of the operation.</returns>
        private ERPTransactionResult UpdatePerson(DataChange dataChange, ref string primaryPersonId)
        {
            // Identical to CreatePerson; whether a record is inserted or fetched depends only on
            // whether LocalID is present, not on which of the two wrappers was called.
            return CreateOrUpdatePerson(dataChange, ref primaryPersonId);
        }

        #endregion

        #region create person
        /// <summary>
        /// Creates a new person.
        /// </summary>
        /// <param name="dataChange">The <see cref="DataChange"/> object tocreate.</param>
        /// <returns>An <see cref="ERPTransactionResult"/> representing the result of the operation.</returns>
        private ERPTransactionResult CreatePerson(DataChange dataChange, ref string primaryPersonId)
        {
            return CreateOrUpdatePerson(dataChange, ref primaryPersonId);
        }

        #endregion

        #region createOrUpdatePerson
        /// <summary>
        /// Creates or updates a person.
        /// </summary>
        /// <param name="dataChange">The <see cref="DataChange"/> object to process.</param>
        /// <returns>An <see cref="ERPTransactionResult"/> representing the result of the operation.</returns>
        private ERPTransactionResult CreateOrUpdatePerson(DataChange dataChange, ref string primaryPersonId)
        {
            // The path is: insert or fetch the record, edit its XML for person fields, phones,
            // addresses and emails, send one update message, then attach the phone, address and
            // email results as sub-results.
            Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Person.CreateOrUpdatePerson({0})", dataChange));

            if (dataChange == null) { throw new ArgumentNullException("dataChange"); }

            // Update and Delete need LocalID to find the existing record; a Create with a LocalID
            // set takes the fetch path below like an update.
            if ((dataChange.ChangeType == ERPTransactionActionEnum.Update) ||
                (dataChange.ChangeType == ERPTransactionActionEnum.Delete))
            {
                if (string.IsNullOrEmpty(dataChange.LocalID)) { throw new ArgumentOutOfRangeException("LocalID must be specified on Update or Delete.", "dataChange.LocalID"); }
            }

            ERPTransactionResult tResult = new ERPTransactionResult();
            tResult.Action = dataChange.ChangeType;
            tResult.ForeignID = dataChange.ForeignID;
            tResult.Name = dataChange.Entity;

            // One list is passed to every ProcessData call in this run.
            List<string> processed = new List<string>();

            try
            {
                string message = "";
                MessageResponseCollection responses;
                // No LocalID means a new record: an insert is sent carrying only the Name
                // attribute, holding the last name truncated to fit that attribute. The change
                // list must contain a LastName entry, otherwise the lookup throws and the catch
                // below logs and rethrows.
                if (string.IsNullOrEmpty(dataChange.LocalID))
                {
                    string lastName = dataChange.ChangeList[CHANGE_PERSON_LASTNAME].ToString();
                    lastName = TruncateIfNecessary(PERSON_NAME, lastName);
                    message = Framework.Messaging.SendMessage(CreateTargetMessage, LibraryInformation, CreateTargetXmlAttributeValue(PERSON_NAME, lastName));
                    responses = new MessageResponseCollection(message);
                    // A failed insert returns a Failed result with ERPID "N/A" instead of
                    // throwing, and nothing further is sent.
                    if (responses.SuccessCount < 1)
                    {
                        tResult.ERPID = "N/A";
                        tResult.Message = string.Format(Strings.CouldNotCreatePerson, lastName);
                        tResult.Status = ERPTransactionStatusEnum.Failed;

                        Logger.Error(string.Format(Strings.CouldNotCreatePerson, lastName));
                        return tResult;
                    }

                }
                else
                {
                    // With a LocalID the existing record is fetched by primary key; if it is not
                    // found the result is NotUpdated and no update is sent.
                    message = Framework.Messaging.SendMessage(GetTargetMessage, LibraryInformation, CreateTargetXmlAttributeValue(CHANGE_PRIMARYKEY, dataChange.LocalID));
                    responses = new MessageResponseCollection(message);

                    if (responses.SuccessCount < 1)
                    {
                        tResult.ERPID = dataChange.LocalID;
                        tResult.Message = Strings.PersonNotFound;
                        tResult.Status = ERPTransactionStatusEnum.NotUpdated;
                        return tResult;
                    }
                }

                // In both branches the working XML is the inner XML of the first successful
                // response's root element, so a create sends an insert followed by a full update
                // of the newly inserted record.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responses.Successes.Item(0).Xml);
                string target = doc.DocumentElement.InnerXml;

                // Person fields are written first; the phone, address and email steps then edit
                // the same string in turn.
                ProcessPerson(ref target, dataChange, processed, ref primaryPersonId);

                ERPTransactionResult[] phoneResult = null;
                // Each group runs only when ProcessData reports its key; the list is cast with as,
                // so it must be a List of DataChange.
                if (ProcessData(dataChange, processed, CHANGE_PHONES))
                {
                    phoneResult = ProcessMainPhones(ref target, dataChange.ChangeList[CHANGE_PHONES] as List<DataChange>);
                }

                ERPTransactionResult[] addressResult = null;
                if (ProcessData(dataChange, processed, CHANGE_ADDRESSES))
                {
                    addressResult = ProcessAddresses(ref target, dataChange.ChangeList[CHANGE_ADDRESSES] as List<DataChange>);
                }

                ERPTransactionResult[] emailResult = null;
                if (ProcessData(dataChange, processed, CHANGE_EMAILS))
                {
                    emailResult = ProcessEmails(ref target, dataChange.ChangeList[CHANGE_EMAILS] as List<DataChange>);
                }


                // All edits reach the back end in this single message; any error response throws,
                // so the sub-results gathered so far are discarded and the catch rethrows.
                message = Framework.Messaging.SendMessage(UpdateTargetMessage, LibraryInformation, target);
                responses = new MessageResponseCollection(message);
                if (responses.ErrorCount > 0)
                {
                    throw new Exception(responses.Errors.Item(0).Message);
                }

                // The ERPID is read from the final XML, which for a new record is the key the back
                // end assigned on insert.
                tResult.ERPID = ExtractAttributeValueFromTargetXml(target, CHANGE_PRIMARYKEY);
                tResult.Message = "Person processed.";
                tResult.Status = ERPTransactionStatusEnum.Success;

                if (phoneResult != null)
                {
                    foreach (ERPTransactionResult item in phoneResult)
                    {
                        // Phone results whose ERPID starts with "0-" are given the person's key
                        // plus the first word of their message; e.g. message "Business Person
                        // phone processed." on person K gives "K-Business", the same key pattern
                        // ProcessStoPhones builds.
                        if (item.ERPID.Substring(0, 2) == "0-")
                        {
                            string[] parts = item.Message.Split(" ".ToCharArray());
                            item.ERPID = string.Format("{0}-{1}", tResult.ERPID, parts[0]);
                        }
                        tResult.AddSubResult(item);
                    }
                }

                // Address and email results are attached unchanged and in the order they were
                // returned.
                if (addressResult != null && addressResult.Length > 0)
                {
                    foreach (ERPTransactionResult item in addressResult)
                    {
                        tResult.AddSubResult(item);
                    }
                }

                if (emailResult != null && emailResult.Length > 0)
                {
                    foreach (ERPTransactionResult item in emailResult)
                    {
                        tResult.AddSubResult(item);
                    }
                }

                Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Person.CreateOrUpdatePerson({0})", dataChange));

            }
            catch (Exception ex)
            {
                Logger.Error(string.Format(Strings.CreateOrUpdatePersonFailed, dataChange, ex.Message), ex);
                // The error is logged here and rethrown; Create and Update catch it and turn it
                // into a Failed result.
                throw ex;
            }

            return tResult;
        }

        #endregion

        #region process person

        /// <summary>
        /// Processes the Person's data
        /// </summary>
        /// <param name='targetXml'>
        /// Person object Xml.
        /// </param>
        /// <param name='change'>
        /// <see cref="DataChange"/> containing the changes to process.
        /// </param>
        private void ProcessPerson(ref string targetXml, DataChange change, List<string> processed, ref string primaryPersonId)
        {
            // targetXml must already hold the fetched or inserted record, since every step below
            // reads or writes its attributes.
            if (change == null) { throw new ArgumentNullException("change"); }
            if (string.IsNullOrEmpty(targetXml)) { throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml"); }

            // Because of ||, the first-name check runs only when the last-name check returns
            // false. Either way both names are read straight from the change list, and a missing
            // one becomes empty.
            if (ProcessData(change, processed, CHANGE_PERSON_LASTNAME) ||
                ProcessData(change, processed, CHANGE_PERSON_FIRSTNAME))
            {
                bool truncated = false;
                string firstName = change.ChangeList.ContainsKey(CHANGE_PERSON_FIRSTNAME) ? change.ChangeList[CHANGE_PERSON_FIRSTNAME].ToString() : string.Empty;
                string lastName = change.ChangeList.ContainsKey(CHANGE_PERSON_LASTNAME) ? change.ChangeList[CHANGE_PERSON_LASTNAME].ToString() : string.Empty;
                // Joins the names, reporting when the result had to be shortened; SortAs is then
                // derived from the stored, possibly shortened, name, so the two attributes always
                // agree.
                string name = NameParser.ConcatenateName(firstName,
                                                         lastName,
                                                         ref truncated);
                if (truncated)
                {
                    LogTruncation(string.Format(Strings.ConcatNames, firstName,
                                                         lastName),
                                                         name, targetXml, PERSON_NAME, "");
                }

                SetAttributeValueToTargetXml(ref targetXml, PERSON_NAME, name);
                SetAttributeValueToTargetXml(ref targetXml, PERSON_SORT_AS, NameParser.CreateSortName(name));


            }

            // Key-to-attribute mapping: AccountID to CompanyID, Department to Department, Title to
            // JobTitle, WebSite to WebAddress; each value is written through ToString.
            if (ProcessData(change, processed, CHANGE_PERSON_ACCOUNTID))
            {
                SetAttributeValueToTargetXml(ref targetXml, COMPANY_ID, change.ChangeList[CHANGE_PERSON_ACCOUNTID].ToString());
            }

            if (ProcessData(change, processed, CHANGE_PERSON_DEPARTMENT))
            {
                SetAttributeValueToTargetXml(ref targetXml, CHANGE_PERSON_DEPARTMENT, change.ChangeList[CHANGE_PERSON_DEPARTMENT].ToString());
            }

            if (ProcessData(change, processed, CHANGE_PERSON_TITLE))
            {
                SetAttributeValueToTargetXml(ref targetXml, JOB_TITLE, change.ChangeList[CHANGE_PERSON_TITLE].ToString());
            }

            if (ProcessData(change, processed, CHANGE_PERSON_WEBSITE))
            {
                SetAttributeValueToTargetXml(ref targetXml, WEB_ADDRESS, change.ChangeList[CHANGE_PERSON_WEBSITE].ToString());
            }

            // When the flag is processed, primaryPersonId becomes this record's ID if the value is
            // true and empty if it is false; when the flag is not processed the caller's value is
            // left as it was.
            if (ProcessData(change, processed, CHANGE_PRIMARYPERSON))
            {
                object value = STO.WebServices.Framework.Utilities.GetNamedValue(CHANGE_PRIMARYPERSON, change.ChangeList);
                bool primaryPerson = System.Convert.ToBoolean(value);
                primaryPersonId = primaryPerson ? ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PERSON_ID) : string.Empty;
            }
        }

        #endregion

        #endregion

        #region public methods
        /// <summary> Returns a person date parameter </summary>
        public static string GetPersonDateParameter(string date)
        {
            // Builds the same string as GetDateParameter but is static, so it can be called
            // without a Person instance.
            return string.Format("<Person DateTimeStamp=\"{0}\"/>", date);
        }

        /// <summary>
        /// Public entry point to the protected record-to-ERPData conversion, so other types can
        /// convert person XML they already hold.
        /// </summary>
        public ERPData ProcessStoPersonTarget(string targetXml)
        {
            return ProcessStoTarget(targetXml);
        }

        #endregion

        #region SageStoDataWrapper Implementation

        /// <summary>
        /// Creates a <see cref="Person"/> object.
        /// </summary>
        /// <param name="dataChange">An <see cref="DataChange"/> representing the Person to create.</param>
        /// <returns>An <see cref="ERPTransactionResult"/> representing the result of the operation.</returns>
        public override ERPTransactionResult Create(DataChange dataChange, CrudParameters crudParams)
        {
            // The primary person ID is copied into a local because a property cannot be passed by
            // ref, then written back so the caller's CrudParameters sees any change
            // CreateOrUpdatePerson made.
            Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Person.Create({0}, {1}, {2})", dataChange, crudParams.ForeignId, crudParams.PrimaryPersonId));

            if (dataChange == null) { throw new ArgumentNullException("dataChange"); }

            ERPTransactionResult tResult = new ERPTransactionResult();

            try
            {
                string primary = crudParams.PrimaryPersonId;
                tResult = CreatePerson(dataChange, ref primary);
                crudParams.PrimaryPersonId = primary;
                Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Person.Create({0}, {1}, {2})", dataChange, crudParams.ForeignId, crudParams.PrimaryPersonId));
            }
            catch (Exception ex)
            {
                // Any exception becomes a Failed result carrying the exception message and an
                // empty ERPID; here the foreign ID comes from crudParams, while Update takes it
                // from dataChange.
                tResult.Action = dataChange.ChangeType;
                tResult.ForeignID = crudParams.ForeignId;
                tResult.ERPID = string.Empty;
                tResult.Message = ex.Message;
                tResult.Name = dataChange.Entity;
                tResult.Status = ERPTransactionStatusEnum.Failed;

                Logger.Error(string.Format(Strings.CreateError, this.GetType().FullName, dataChange, crudParams.ForeignId), ex);
            }

            return tResult;
        }

        /// <summary>
        /// Updates a <see cref="Person"/> object.
        /// </summary>
        /// <param name="dataChange">An <see cref="DataChange"/> representing the Person to update.</param>
        /// <param name="crudParams">The parameters of the operation.</param>
        /// <returns>An <see cref="ERPTransactionResult"/> representing the result of the operation.</returns>
        public override ERPTransactionResult Update(DataChange dataChange, CrudParameters crudParams)
        {
            Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Person.Update({0}, {1}, {2})", dataChange, crudParams.ForeignId, crudParams.PrimaryPersonId));

            if (dataChange == null) { throw new ArgumentNullException("dataChange"); }
            // Checked before the try, so a missing LocalID surfaces as an exception to the caller
            // rather than as a Failed result.
            if (string.IsNullOrEmpty(dataChange.LocalID)) { throw new ArgumentOutOfRangeException("dataChange", "Update requires property LocalID to be present."); }

            ERPTransactionResult tResult = new ERPTransactionResult();

            try
            {
                string primary = crudParams.PrimaryPersonId;
                tResult = UpdatePerson(dataChange, ref primary);
                crudParams.PrimaryPersonId = primary;
                Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Person.Update({0}, {1}, {2})", dataChange, crudParams.ForeignId, crudParams.PrimaryPersonId));
            }
            catch (Exception ex)
            {
                tResult.Action = dataChange.ChangeType;
                tResult.ForeignID = dataChange.ForeignID;
                tResult.ERPID = string.Empty;
                tResult.Message = ex.Message;
                tResult.Name = dataChange.Entity;
                tResult.Status = ERPTransactionStatusEnum.Failed;

                Logger.Error(string.Format(Strings.UpdateFailed, this.GetType().FullName, dataChange, ex.Message), ex);
            }

            return tResult;
        }

        /// <summary>
        /// Deletes a <see cref="Person"/> object.
        /// </summary>
        /// <param name="dataChange">An <see cref="DataChange"/> representing the Person to delete.</param>
        public override ERPTransactionResult Delete(DataChange dataChange)
        {
            Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Person.Delete({0})", dataChange));

            if (dataChange == null) { throw new ArgumentNullException("dataChange"); }

            // The IDs are filled in before the request, so a failed delete still reports which
            // record it tried; on success Message and Status keep their defaults.
            ERPTransactionResult tResult = new ERPTransactionResult();
            tResult.Action = dataChange.ChangeType;
            tResult.ForeignID = dataChange.ForeignID;
            tResult.Name = dataChange.Entity;
            tResult.ERPID = dataChange.LocalID;

            try
            {
                // The delete request identifies the record only by its primary key, taken from
                // LocalID.
                string Response = Framework.Messaging.SendMessage(DeleteTargetMessage, LibraryInformation, CreateTargetXmlAttributeValue(CHANGE_PRIMARYKEY, dataChange.LocalID));
                MessageResponseCollection res = new MessageResponseCollection(Response);

                // Every error is logged on its own line, but only the first one is placed in the
                // thrown exception, whose message becomes the result message in the catch.
                if (res.ErrorCount > 0)
                {
                    foreach (IErrorResponse err in res.Errors)
                    {
                        Logger.Error(string.Format(Strings.TargetCannotBeDeleted, this.TargetEntityType, dataChange.LocalID, err.Message));
                    }

                    throw new Exception(string.Format(Strings.TargetCannotBeDeleted, this.TargetEntityType, dataChange.LocalID, res.Errors.Item(0).Message));
                }

                Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Person.Delete({0})", dataChange));
            }
            catch (Exception ex)
            {
                tResult.Message = ex.Message;
                tResult.Status = ERPTransactionStatusEnum.Failed;

                Logger.Error(string.Format(Strings.DeleteFailed, this.GetType().FullName, dataChange, ex.Message), ex);
            }

            return tResult;
        }

        #endregion

    }
}
