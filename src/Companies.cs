/*
 * Maps a company (account) record between change records and an XML messaging back end, in both
 * directions. On the write path, Create and Update both go through CreateOrUpdateAccount, which
 * either inserts a company by name or fetches one by LocalID. It then edits that record's XML in
 * place (company fields, phones, addresses, emails, people) and sends the edited XML back in one
 * update message, collecting sub-results. On the read path, GetCreatedAndUpdated asks for the
 * company list, filtered by date once a token exists, and ProcessStoTarget turns each company
 * element into an ERPData with phones, addresses, people and a timestamp token. The target XML
 * string is the shared state: helpers take it by ref, and only the final send uses the accumulated
 * result.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Sage.STO.WebServices.Framework;
using Sage.STO.WebServices.Resources;

namespace Sage.STO.WebServices.DataObjects
{
   /// <summary>
   /// Provides the data wrapper functionality for the Company entity
   /// </summary>
   /// <remarks>
   /// All public methods, enums and constants are the API for this entity.
   /// </remarks>
   public class Companies : SageStoDataWrapper
   {
      #region Constants

      /// <summary>
      /// These names are used both as change-list keys and as attribute names on the company
      /// element; account type is the exception, read from the AccountType key but written to and
      /// read from the CRMType attribute.
      /// </summary>
      public static string CHANGE_ACCOUNTNAME = "Name";
      public static string CHANGE_ACCOUNTTYPE = "AccountType";
      public static string CHANGE_CRMTYPE = "CRMType";
      public static string CHANGE_CURRENCY = "Currency";
      public static string CHANGE_WEBSITE = "WebAddress";
      public const string CHANGE_PERSON_PRIMARYPERSON = "PrimaryPerson";
      public const string MSG_ENTITYNOTFOUND = "Entity cannot be found.";
      /// <summary>
      /// Lowercase on purpose: ProcessPeople lowercases the entity name before comparing it with
      /// CHANGE_PEOPLE, while CHANGE_PERSON is used as-is as a key inside a people change list.
      /// </summary>
      public const string CHANGE_PEOPLE = "people";
      public const string CHANGE_PERSON = "person";

      #endregion

      #region Private Fields

      /// <summary>
      /// Built on first use by PersonDataWrapper and then reused for every person add, update and
      /// delete handled by this instance.
      /// </summary>
      private Person _personDataWrapper;
      private string _localID = String.Empty;
      /// <summary>
      /// Message names sent through the messaging layer; the protected override properties below
      /// return them for the base class to use.
      /// </summary>
      private const string GET_TARGETS_MESSAGE = "GetCompaniesAndPersonsForCompany";
      private const string GET_TARGETS_MESSAGE_BY_DATE = "GetCompaniesUpdatedAfterDateTime";
      private const string GET_TARGET_MESSAGE = "GetCompany";
      private const string CREATE_TARGET_MESSAGE = "InsertCompany";
      private const string DELETE_TARGET_MESSAGE = "DeleteCompany";
      private const string UPDATE_TARGET_MESSAGE = "UpdateCompany";
      private const string TARGET_ENTITY_TYPE = "Company";
      /// <summary>
      /// The three company phone attributes. Business maps to PrimaryPhone, fax to PrimaryFax and
      /// mobile to OtherPhone1, both when reading (ProcessStoPhones) and when writing
      /// (ProcessCreateOrUpdatePhone, ProcessDeletePhone).
      /// </summary>
      private const string PRIMARY_PHONE = "PrimaryPhone";
      private const string PRIMARY_FAX = "PrimaryFax";
      private const string OTHER_PHONE1 = "OtherPhone1";
      private const string PRIMARY_CONTACT_ID = "PrimaryContactID";
      /// <summary>
      /// Splits a stored phone string into area code and number on read, and rebuilds one from the
      /// two parts on write, reporting whether the result was truncated.
      /// </summary>
      private PhoneParser _phoneParser = new PhoneParser();

      #endregion

      #region Protected Properties

      //Messages templates are obtained from constants defined at the top of the class
      //these properties are used in the base class methods.      

      /// <summary>
      /// The Person data wrapper associated with this Companies datawrapper.
      /// </summary>
      /// <value>The Person data wrapper.</value>
      protected Person PersonDataWrapper
      {
         get
         {
            // Created with this wrapper's own credentials and company name, so person calls run
            // against the same back end as the company calls.
            if (_personDataWrapper == null)
            {
               _personDataWrapper = new Person(this.UserName, this.Password, this.CompanyName);
            }
            return _personDataWrapper;
         }
      }

      /// <summary>
      /// The message string located in the constants at the top of the class
      /// Returns the MessageTemplate used to fetch all targets
      /// </summary>
      protected override string GetTargetsMessage
      {
         get
         {
            return GET_TARGETS_MESSAGE;
         }
      }

      /// <summary>
      /// The message string located in the constants at the top of the class
      /// Returns the MessageTemplate used to fetch all targets modified after a specific datetime
      /// </summary>
      protected override string GetTargetsMessageByDate
      {
         get
         {
            return GET_TARGETS_MESSAGE_BY_DATE;
         }
      }

      /// <summary>
      /// The message string located in the constants at the top of the class
      /// Returns the MessageTemplate used to get a single target
      /// </summary>
      protected override string GetTargetMessage
      {
         get
         {
            return GET_TARGET_MESSAGE;
         }
      }

      /// <summary>
      /// Wraps the date in a Company element's DateTimeStamp attribute; GetCreatedAndUpdated in
      /// this class filters with GetDateFilterParameter instead.
      /// </summary>
      protected override string GetDateParameter(string date)
      {
         return String.Format("<Company DateTimeStamp=\"{0}\"/>", date);
      }

      /// <summary>
      /// The message string located in the constants at the top of the class
      /// Returns the MessageTemplate used to create a target
      /// </summary>
      protected override string CreateTargetMessage
      {
         get
         {
            return CREATE_TARGET_MESSAGE;
         }
      }

      /// <summary>
      /// The message string located in the constants at the top of the class
      /// Returns the MessageTemplate used to delete a target
      /// </summary>
      protected override string DeleteTargetMessage
      {
         get
         {
            return DELETE_TARGET_MESSAGE;
         }
      }

      /// <summary>
      /// The message string located in the constants at the top of the class
      /// Returns the MessageTemplate used to update a target
      /// </summary>
      protected override string UpdateTargetMessage
      {
         get
         {
            return UPDATE_TARGET_MESSAGE;
         }
      }

      protected override string TargetEntityType
      {
         get
         {
            return TARGET_ENTITY_TYPE;
         }
      }

      protected override string LibraryInformation
      {
         get
         {
            // Not cached: every read of this property fetches library information again, so one
            // CreateOrUpdateAccount call fetches it at least twice (lookup or insert, then
            // update).
            string libraryInformation = Sage.STO.WebServices.Framework.LibraryInformation.GetLibraryInformation(this.UserName, this.Password, this.CompanyName, "false");
            Sage.STO.WebServices.Framework.Logger.Debug("Companies.LibraryInformation retrieved.");
            return libraryInformation;
         }
      }

      #endregion

      #region Private Methods

      /// <summary>
      /// Wraps the sync token in a Filter element named DateTimeStampFilter; GetCreatedAndUpdated
      /// uses it once the token is past the first one.
      /// </summary>
      private string GetDateFilterParameter(string date)
      {         
         return String.Format("<Filter Name=\"DateTimeStampFilter\" Data=\"{0}\"/>", date);
      }

      #endregion
      
      #region Public Methods

      /// <summary>
      /// Initializes a new instance of the <see cref="Companies"/> class.
      /// </summary>
      /// <param name="userName">Name of the user.</param>
      /// <param name="password">The password.</param>
      /// <param name="companyName">Name of the company.</param>
      /// <remarks>
      /// This is used when the client needs to instantiate the data class for direct method calls.
      /// </remarks>
      public Companies(string userName, string password, string companyName)
         : base(userName, password, companyName)
      {
      }

      #endregion

      #region Protected Methods

      /// <summary>
      /// UpdateAccount and CreateAccount are identical. Whether a company is inserted or fetched is
      /// decided inside CreateOrUpdateAccount by whether LocalID is empty, not by which of the two
      /// is called.
      /// </summary>
      private ERPTransactionResult UpdateAccount(DataChange dataChange)
      {
         return CreateOrUpdateAccount(dataChange);
      }

      private ERPTransactionResult CreateAccount(DataChange dataChange)
      {
         return CreateOrUpdateAccount(dataChange);
      }

      /// <summary>
      /// Runs every "people" change in the list through ProcessPerson, one person child at a time,
      /// and collects the non-null results. targetXml is only read here, for the company key. On
      /// return, primaryPersonId holds the id from the last child that reported a non-empty primary
      /// person id, or is left unchanged if none did.
      /// </summary>
      private ERPTransactionResult[] ProcessPeople(ref string targetXml, List<DataChange> changes, ref string primaryPersonId)
      {
         if (string.IsNullOrEmpty(targetXml)) { throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml"); }
         if (changes == null) { throw new ArgumentNullException("changes"); }

         List<ERPTransactionResult> transactionResults = new List<ERPTransactionResult>();
         ERPTransactionResult result = null;

         foreach (DataChange dataChange in changes)
         {

            // A change whose entity is not "people" is skipped, and the loop moves on.
            if (dataChange.Entity.ToLower() != CHANGE_PEOPLE)
            {
               continue;
            }

            //we should always have a child person when people is passed
            //in a change record.
            if (dataChange.ChangeList.Count < 1 || dataChange.ChangeList[CHANGE_PERSON] == null)
            {
               throw new Exception("There were no people specified in the person node. There is nothing to update.");
            }

            // The person entry is expected to be a List<DataChange>; each element is one person
            // add, update or delete.
            List<DataChange> childChanges = dataChange.ChangeList[CHANGE_PERSON] as List<DataChange>;

            foreach (DataChange childChange in childChanges)
            {
               // Overwrites whatever account id the person change carried, so every person is
               // linked to the company whose XML is being edited.
               childChange.ChangeList[Person.CHANGE_PERSON_ACCOUNTID]
                    = ExtractAttributeValueFromTargetXml(targetXml, SageStoDataWrapper.CHANGE_PRIMARYKEY);
               // Starts empty for each child so that only an id set by this child counts. For
               // children A (sets P1), B (sets nothing) and C (sets P3), the caller ends up with
               // P3.
               string primaryPerId = string.Empty;
               result = ProcessPerson(childChange, ref primaryPerId);

               if (result != null)
               {
                  transactionResults.Add(result);

                  if (primaryPerId != string.Empty)
                  {
                     primaryPersonId = primaryPerId;
                  }
               }
            }
         }
         return transactionResults.ToArray();
      }

      /// <summary>
      /// Dispatches one person change by type. Add needs a foreign id. Add and Update both call the
      /// person wrapper's Create with a CrudParameters holding the foreign id (empty for Update)
      /// and the current primary person id, then read PrimaryPersonId back from it. Delete leaves
      /// primaryPersonId untouched.
      /// </summary>
      private ERPTransactionResult ProcessPerson(DataChange change, ref string primaryPersonId)
      {
         Sage.STO.WebServices.Framework.Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Companies.ProcessPerson({0})", change));
         if (change == null) { throw new ArgumentNullException("change"); }

         ERPTransactionResult result = null;

         switch (change.ChangeType)
         {
            case ERPTransactionActionEnum.Add:
               {
                  if (!change.ChangeList.ContainsKey(CHANGES_FOREIGNID))
                  {
                     throw new Exception("No foreign id was specified in the DataChange object.");
                  }

                  string foreignId = change.ChangeList[CHANGES_FOREIGNID].ToString();

                  CrudParameters crudParams = new CrudParameters(foreignId, primaryPersonId);

                  result = this.PersonDataWrapper.Create(change, crudParams);

                  // The CrudParameters object is also the output channel: whatever PrimaryPersonId
                  // the person wrapper left on it becomes the caller's new value.
                  primaryPersonId = crudParams.PrimaryPersonId;
                  break;
               }
            case ERPTransactionActionEnum.Update:
               {
                  CrudParameters crudParams = new CrudParameters(string.Empty, primaryPersonId);

                  result = this.PersonDataWrapper.Create(change, crudParams);

                  primaryPersonId = crudParams.PrimaryPersonId;
                  break;
               }
            case ERPTransactionActionEnum.Delete:
               {
                  result = this.PersonDataWrapper.Delete(change);
                  break;
               }
            // Any other change type is logged and thrown, so the company update that called this
            // never reaches its final send.
            default:
               {
                  Logger.Error(string.Format(Strings.UnexpectedTransEnumValue, change.ChangeType));
                  throw new ArgumentOutOfRangeException(String.Format(Strings.UnexpectedTransEnumValue, change.ChangeType));
               }
         }

         Sage.STO.WebServices.Framework.Logger.Debug("Sage.STO.WebServices.DataObjects.Companies.ProcessPerson called successfully.");
         return result;
      }

      #endregion

      #region Private Methods

      /// <summary>
      /// Core write path. It locates the company (insert by name, or fetch by LocalID), takes the
      /// returned element's inner XML as the target, then applies company fields, phones,
      /// addresses, emails and people to it in that order. The result is sent as one update, and
      /// the phone, address, email and person results are attached as sub-results. Errors are
      /// logged and rethrown for Create or Update to turn into a Failed result.
      /// </summary>
      private ERPTransactionResult CreateOrUpdateAccount(DataChange dataChange)
      {
         Sage.STO.WebServices.Framework.Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Companies.CreateOrUpdateAccount({0})", dataChange));

         if (dataChange == null) { throw new ArgumentNullException("dataChange"); }

         // Delete also passes through this check, so any Update or Delete without a LocalID is
         // rejected before anything is sent.
         if (dataChange.ChangeType == ERPTransactionActionEnum.Update || dataChange.ChangeType == ERPTransactionActionEnum.Delete)
         {
            if (string.IsNullOrEmpty(dataChange.LocalID))
            {
               throw new ArgumentOutOfRangeException("LocalID must be specified on Update or Delete.", "dataChange.LocalID");
            }
         }

         // Filled in before any message is sent, so the early not-created and not-found returns
         // still report the action, foreign id and entity name.
         ERPTransactionResult result = new ERPTransactionResult();

         result.Action = dataChange.ChangeType;
         result.ForeignID = dataChange.ForeignID;
         result.Name = dataChange.Entity;

         // One list is shared by every ProcessData call below, including the ones inside
         // ProcessCompany.
         List<string> processed = new List<string>();

         try
         {
            string xmlResponse = "";
            Sage.Messaging.MessageResponseCollection mrc;
            // No LocalID means insert. Only the name, truncated to the field limit, goes into the
            // insert. Every other field reaches the back end through the update message sent at
            // the end, applied to the XML the insert returned. The change list must contain a Name
            // entry.
            if (string.IsNullOrEmpty(dataChange.LocalID))
            {
               string accountName = dataChange.ChangeList[CHANGE_ACCOUNTNAME].ToString();
               accountName = TruncateIfNecessary(CHANGE_ACCOUNTNAME, accountName);

               xmlResponse = Sage.STO.WebServices.Framework.Messaging.SendMessage(CreateTargetMessage, LibraryInformation, CreateTargetXmlAttributeValue(CHANGE_ACCOUNTNAME, accountName));

               mrc = new Sage.Messaging.MessageResponseCollection(xmlResponse);

               if (mrc.SuccessCount < 1)
               {
                  // A failed insert returns a Failed result with ERPID "N/A" instead of throwing,
                  // and nothing else is sent.
                  result.ERPID = "N/A";
                  result.Message = String.Format(Strings.CouldNotCreateCompany, accountName);
                  result.Status = ERPTransactionStatusEnum.Failed;
                  Logger.Error(String.Format(Strings.CouldNotCreateCompany, accountName));
                  return result;
               }
            }
            else
            {
               xmlResponse = Sage.STO.WebServices.Framework.Messaging.SendMessage(GetTargetMessage, LibraryInformation, CreateTargetXmlAttributeValue(CHANGE_PRIMARYKEY, dataChange.LocalID));

               mrc = new Sage.Messaging.MessageResponseCollection(xmlResponse);

               // An unknown LocalID is reported as a Warning carrying that LocalID, and no update
               // is attempted.
               if (mrc.SuccessCount < 1)
               {
                  result.ERPID = dataChange.LocalID;
                  result.Message = Strings.CompanyNotFound;
                  result.Status = ERPTransactionStatusEnum.Warning;
                  return result;
               }
            }

            XmlDocument xmlResponseDocument = new XmlDocument();
            // Only the first success response is used. Taking the document element's inner XML
            // strips the response wrapper, leaving the company element as the target.
            xmlResponseDocument.LoadXml(mrc.Successes.Item(0).Xml);

            string targetXml = xmlResponseDocument.DocumentElement.InnerXml;

            // Each step below edits targetXml in place; none of the company edits reach the back
            // end until the single update send after the people step.
            ProcessCompany(ref targetXml, dataChange, processed);

            //process the phones
            ERPTransactionResult[] phoneResults = null;
            if (ProcessData(dataChange, processed, CHANGE_PHONES))
            {
               phoneResults = ProcessMainPhones(ref targetXml, dataChange.ChangeList[CHANGE_PHONES] as List<DataChange>);
            }

            //process the addresses            
            ERPTransactionResult[] addressResults = null;
            if (ProcessData(dataChange, processed, CHANGE_ADDRESSES))
            {
               addressResults = ProcessAddresses(ref targetXml, dataChange.ChangeList[CHANGE_ADDRESSES] as List<DataChange>);
            }

            //process the emails
            ERPTransactionResult[] emailResults = null;
            if (ProcessData(dataChange, processed, CHANGE_EMAILS))
            {
               emailResults = ProcessEmails(ref targetXml, dataChange.ChangeList[CHANGE_EMAILS] as List<DataChange>);
            }

            //process the people
            ERPTransactionResult[] personResults = null;
            string primaryPersonId;
            if (ProcessData(dataChange, processed, CHANGE_PEOPLE))
            {
               primaryPersonId = string.Empty;
               // Person changes are sent by the person wrapper during this call, before the
               // company update itself is sent.
               personResults = ProcessPeople(ref targetXml, dataChange.ChangeList[CHANGE_PEOPLE] as List<DataChange>, ref primaryPersonId);

               if (primaryPersonId != string.Empty)
               {
                  //Set the primary person
                  SetAttributeValueToTargetXml(ref targetXml, PRIMARY_CONTACT_ID, primaryPersonId);
               }
            }

            //call the target XML
            mrc = new Sage.Messaging.MessageResponseCollection(Sage.STO.WebServices.Framework.Messaging.SendMessage(UpdateTargetMessage
               , LibraryInformation
               , targetXml));
            // The first error is rethrown; the catch below logs it and throws it on to Create or
            // Update.
            if (mrc.ErrorCount > 0)
            {
               throw new Exception(mrc.Errors.Item(0).Message);
            }

            // For an insert, this is the key from the record the insert returned, because
            // targetXml was built from that response.
            result.ERPID = ExtractAttributeValueFromTargetXml(targetXml, SageStoDataWrapper.CHANGE_PRIMARYKEY);
            result.Message = "Account processed.";
            result.Status = ERPTransactionStatusEnum.Success;

            //Update the subresult collection
            if (phoneResults != null)
            {
               foreach (ERPTransactionResult aResult in phoneResults)
               {
                  // Phone results whose ERPID starts with "0-" get an id built from the company
                  // key and the first word of their message, which the phone helpers start with
                  // the phone type. For company key 42 and the message "Fax Company phone
                  // processed.", the ERPID becomes "42-Fax".
                  if (aResult.ERPID.Substring(0, 2) == "0-")
                  {
                     string[] toks = aResult.Message.Split(" ".ToCharArray());
                     aResult.ERPID = string.Format("{0}-{1}", result.ERPID, toks[0]);
                  }

                  result.AddSubResult(aResult);
               }
            }

            // Address, email and person results are attached unchanged.
            if (addressResults != null && addressResults.Length > 0)
            {
               foreach (ERPTransactionResult aResult in addressResults)
               {
                  result.AddSubResult(aResult);
               }
            }

            if (emailResults != null && emailResults.Length > 0)
            {
               foreach (ERPTransactionResult aResult in emailResults)
               {
                  result.AddSubResult(aResult);
               }
            }

            if (personResults != null && personResults.Length > 0)
            {
               foreach (ERPTransactionResult aResult in personResults)
               {
                  result.AddSubResult(aResult);
               }
            }
         }
         catch (Exception e)
         {
            Logger.Error(String.Format(Strings.CreateOrUpdateAccountFailed, dataChange, e.Message), e);
            // Rethrowing keeps the failure visible to Create or Update, which turn it into a
            // Failed result.
            throw e;
         }

         Sage.STO.WebServices.Framework.Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Companies.CreateOrUpdateAccount({0})", dataChange));
         return result;
      }

      #endregion

      #region Protected Methods

      /// <summary>
      /// Adds three phone entries (business, fax, mobile) read from the company attributes to the
      /// target, always all three even when an attribute is empty. Each gets a key of the form
      /// "&lt;company key&gt;-&lt;phone type&gt;". Any phones already listed are kept and the three
      /// are appended after them. The key is removed first so it can be added back with the
      /// combined list at the end.
      /// </summary>
      private void ProcessStoPhones(string targetXml, ERPData changes, string token)
      {
         if (changes == null) { throw new ArgumentNullException("changes"); }

         List<ERPData> phones = null;
         if (changes.DataList.ContainsKey(CHANGE_PHONES))
         {
            phones = changes.DataList[CHANGE_PHONES] as List<ERPData>;
            changes.DataList.Remove(CHANGE_PHONES);
         }
         else
            //Create a phone collection, the phones are always expected
            phones = new List<ERPData>();

         //process the phone
         string phoneString = "";
         // These are reused for all three phones; each ParsePhone call writes its results into
         // them by ref.
         string areaCode = "";
         string number = "";

         //Need the company id since the phones are updated seperately from the company but cannot be queried.
         string accountId = ExtractAttributeValueFromTargetXml(targetXml, SageStoDataWrapper.CHANGE_PRIMARYKEY);

         phoneString = ExtractAttributeValueFromTargetXml(targetXml, PRIMARY_PHONE);
         _phoneParser.ParsePhone(phoneString, ref areaCode, ref number);
         ERPData phoneData = new ERPData(token, ERPChangeTypeEnum.Add);
         phoneData.DataList.Add(CHANGE_PHONE_TYPE, Strings.PhoneTypeBusiness);
         phoneData.DataList.Add(CHANGE_PHONE_COUNTRYCODE, "");
         phoneData.DataList.Add(CHANGE_PHONE_AREACODE, areaCode);
         phoneData.DataList.Add(CHANGE_PHONE_NUMBER, number);
         phoneData.DataList.Add(SageStoDataWrapper.CHANGE_PRIMARYKEY, String.Format("{0}-{1}", accountId, Strings.PhoneTypeBusiness));
         phones.Add(phoneData);

         phoneString = ExtractAttributeValueFromTargetXml(targetXml, PRIMARY_FAX);
         _phoneParser.ParsePhone(phoneString, ref areaCode, ref number);
         phoneData = new ERPData(token, ERPChangeTypeEnum.Add);
         phoneData.DataList.Add(CHANGE_PHONE_TYPE, Strings.PhoneTypeFax);
         phoneData.DataList.Add(CHANGE_PHONE_COUNTRYCODE, "");
         phoneData.DataList.Add(CHANGE_PHONE_AREACODE, areaCode);
         phoneData.DataList.Add(CHANGE_PHONE_NUMBER, number);
         phoneData.DataList.Add(SageStoDataWrapper.CHANGE_PRIMARYKEY, String.Format("{0}-{1}", accountId, Strings.PhoneTypeFax));
         phones.Add(phoneData);

         phoneString = ExtractAttributeValueFromTargetXml(targetXml, OTHER_PHONE1);
         _phoneParser.ParsePhone(phoneString, ref areaCode, ref number);
         phoneData = new ERPData(token, ERPChangeTypeEnum.Add);
         phoneData.DataList.Add(CHANGE_PHONE_TYPE, Strings.PhoneTypeMobile);
         phoneData.DataList.Add(CHANGE_PHONE_COUNTRYCODE, "");
         phoneData.DataList.Add(CHANGE_PHONE_AREACODE, areaCode);
         phoneData.DataList.Add(CHANGE_PHONE_NUMBER, number);
         phoneData.DataList.Add(SageStoDataWrapper.CHANGE_PRIMARYKEY, String.Format("{0}-{1}", accountId, Strings.PhoneTypeMobile));
         phones.Add(phoneData);

         changes.DataList.Add(CHANGE_PHONES, phones);
      }

      /// <summary>
      /// Converts every Person element found at any depth in the company XML through a freshly
      /// built Person wrapper, and appends the results to any people already listed. The token is
      /// raised to the newest person timestamp. An empty token takes the first person's timestamp;
      /// after that, only a strictly later timestamp replaces it.
      /// </summary>
      private void ProcessStoPeople(string targetXml, ERPData changes, ref string token)
      {
         if (changes == null) { throw new ArgumentNullException("changes"); }
         if (string.IsNullOrEmpty(targetXml)) { throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml"); }

         Person personWrapper = new Person(this.UserName, this.Password, this.CompanyName);

         List<ERPData> people = null;

         if (changes.DataList.ContainsKey(CHANGE_PEOPLE))
         {
            people = changes.DataList[CHANGE_PEOPLE] as List<ERPData>;
            changes.DataList.Remove(CHANGE_PEOPLE);
         }
         else
            people = new List<ERPData>();

         XmlDocument doc = new XmlDocument();
         // LoadXml needs one root element; on the read path targetXml is a single company
         // element's outer XML.
         doc.LoadXml(targetXml);
         XmlNodeList personNodes = doc.GetElementsByTagName("Person");

         ERPData personData;
         foreach (XmlNode personNode in personNodes)
         {
            personData = personWrapper.ProcessStoPersonTarget(personNode.OuterXml);
            people.Add(personData);

            //Set the Tokens to the latest 
            DateTime dDate = DateTime.Parse(ExtractAttributeValueFromTargetXml(personNode.OuterXml, "DateStamp"));
            DateTime dTime = DateTime.Parse(ExtractAttributeValueFromTargetXml(personNode.OuterXml, "TimeStamp"));
            // Combines the day from DateStamp with the time of day from TimeStamp, to whole
            // seconds. The token is written with ToString and read back with DateTime.Parse, both
            // using the current culture.
            DateTime dTimestamp = new DateTime(dDate.Year, dDate.Month, dDate.Day, dTime.Hour, dTime.Minute, dTime.Second);

            if (0 < token.Length)
            {
               DateTime tokenTimestamp = DateTime.Parse(token);
               if (tokenTimestamp < dTimestamp)
               {
                  token = dTimestamp.ToString();
               }
            }
            else
            {
               token = dTimestamp.ToString();
            }
         }
         changes.DataList.Add(CHANGE_PEOPLE, people);
      }

      /// <summary>
      /// Copies name, currency, web address and account type from the change onto the company
      /// attributes, each only when ProcessData accepts that key. Account type is written to the
      /// CRMType attribute.
      /// </summary>
      private void ProcessCompany(ref string targetXml, DataChange change, List<string> processed)
      {
         if (change == null)
         {
            throw new ArgumentNullException("change");
         }
         if (string.IsNullOrEmpty(targetXml))
         {
            throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml");
         }

         if (ProcessData(change, processed, CHANGE_ACCOUNTNAME))
         {
            SetAttributeValueToTargetXml(ref targetXml, CHANGE_ACCOUNTNAME, change.ChangeList[CHANGE_ACCOUNTNAME].ToString());
         }

         if (ProcessData(change, processed, CHANGE_CURRENCY))
         {
            SetAttributeValueToTargetXml(ref targetXml, CHANGE_CURRENCY, change.ChangeList[CHANGE_CURRENCY].ToString());
         }

         if (ProcessData(change, processed, CHANGE_WEBSITE))
         {
            SetAttributeValueToTargetXml(ref targetXml, CHANGE_WEBSITE, change.ChangeList[CHANGE_WEBSITE].ToString());
         }

         if (ProcessData(change, processed, CHANGE_ACCOUNTTYPE))
         {
            SetAttributeValueToTargetXml(ref targetXml, CHANGE_CRMTYPE, change.ChangeList[CHANGE_ACCOUNTTYPE].ToString());
         }
      }

      /// <summary>
      /// Deleting a phone clears the matching company attribute. The type comparison ignores case.
      /// An unrecognised type changes nothing but still returns a message, which starts with the
      /// phone type as the ERPID rewrite in CreateOrUpdateAccount expects.
      /// </summary>
      protected override ERPTransactionResult ProcessDeletePhone(ref string targetXml, string phoneType)
      {
         //Local Ids for the phones are concatenations of the Company ID with the Unique ID of the
         //phone number, so that we can just remove the phone XML 
         if (phoneType.ToLower() == Strings.PhoneTypeBusiness.ToLower())
         {
            SetAttributeValueToTargetXml(ref targetXml, PRIMARY_PHONE, string.Empty);
         }
         else if (phoneType.ToLower() == Strings.PhoneTypeFax.ToLower())
         {
            SetAttributeValueToTargetXml(ref targetXml, PRIMARY_FAX, string.Empty);
         }
         else if (phoneType.ToLower() == Strings.PhoneTypeMobile.ToLower())
         {
            SetAttributeValueToTargetXml(ref targetXml, OTHER_PHONE1, string.Empty);
         }
         
         ERPTransactionResult transactionResult = new ERPTransactionResult();
         transactionResult.Message = string.Format("{0} Company phone deleted.", phoneType);
         return transactionResult;
      }

      protected override ERPTransactionResult ProcessCreateOrUpdatePhone(ref string targetXml, DataChange phoneChange, string phoneType)
      {
         // A missing area code or number defaults to empty, so a partial change still builds a
         // phone string from what is present.
         string areaCode = Sage.STO.WebServices.Framework.Utilities.GetNamedValue(CHANGE_PHONE_AREACODE, phoneChange.ChangeList, string.Empty);
         string number = Sage.STO.WebServices.Framework.Utilities.GetNamedValue(CHANGE_PHONE_NUMBER, phoneChange.ChangeList, string.Empty);

         bool phoneTruncated = false;
         string phone = "";

         if (phoneType.ToLower() == Strings.PhoneTypeBusiness.ToLower())
         {
            phone = _phoneParser.BuildPhone(areaCode, number, ref phoneTruncated);
            SetAttributeValueToTargetXml(ref targetXml, PRIMARY_PHONE, phone);
            // A truncation is logged with the original "area number" text next to the stored value
            // and the attribute it went to.
            if (phoneTruncated) { LogTruncation(areaCode + " " + number, phone, targetXml, PRIMARY_PHONE, ""); }
         }
         else if (phoneType.ToLower() == Strings.PhoneTypeFax.ToLower())
         {
            phone = _phoneParser.BuildPhone(areaCode, number,ref phoneTruncated);
            SetAttributeValueToTargetXml(ref targetXml, PRIMARY_FAX, phone);
            if (phoneTruncated) { LogTruncation(areaCode + " " + number, phone, targetXml, PRIMARY_FAX, ""); }
         }
         else if (phoneType.ToLower() == Strings.PhoneTypeMobile.ToLower())
         {
            phone = _phoneParser.BuildPhone(areaCode, number, ref phoneTruncated);
            SetAttributeValueToTargetXml(ref targetXml, OTHER_PHONE1, phone);
            if (phoneTruncated) { LogTruncation(areaCode + " " + number, phone, targetXml, OTHER_PHONE1, ""); }
         }

         ERPTransactionResult transactionResult = new ERPTransactionResult();
         transactionResult.Message = string.Format("{0} Company phone processed.", phoneType);
         return transactionResult;
      }

      /// <summary>
      /// Fetches companies changed since the token. An empty or first token sends no filter and
      /// returns the full list; any other token sends it as a date filter. The response is
      /// unwrapped twice: the first success's XML, then its document element's inner XML, reloaded
      /// so that the root's children are the company elements. Each company element is converted by
      /// ProcessStoTarget.
      /// </summary>
      protected override ERPDataList GetCreatedAndUpdated(string lastIdentity)
      {
         Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Companies.GetCreatedAndUpdated({0})", lastIdentity));

         ERPDataList targets = new ERPDataList(this.TargetEntityType);

         //SEND THE MESSAGE
         string xmlResponse = "";
         if (String.IsNullOrEmpty(lastIdentity) || lastIdentity.Equals(FIRSTTOKEN))
         {
            xmlResponse = Sage.STO.WebServices.Framework.Messaging.SendMessage(GetTargetsMessage
               , LibraryInformation
               , ""
               );
         }
         else
         {
            xmlResponse = Sage.STO.WebServices.Framework.Messaging.SendMessage(GetTargetsMessage
               , LibraryInformation
               , GetDateFilterParameter(lastIdentity)
               );
         }

         Sage.Messaging.MessageResponseCollection mrc = new Sage.Messaging.MessageResponseCollection(xmlResponse);

         if (mrc.SuccessCount > 0)
         {
            //Successful response
            //Process the response xml into a targets collection.

            XmlDocument xmlResponseDocument = new XmlDocument();
            xmlResponseDocument.LoadXml(mrc.Successes.Item(0).Xml);

            // Reloading the inner XML needs it to have exactly one root element, the container of
            // the company elements.
            xmlResponseDocument.LoadXml(xmlResponseDocument.DocumentElement.InnerXml);

            //add each target into the targets collection.
            XmlNode xmlTarget = xmlResponseDocument.DocumentElement.FirstChild;
            while (xmlTarget != null)
            {
               // ProcessStoTarget in this class returns a new object or throws, so the cursor
               // advances on each pass.
               ERPData target = ProcessStoTarget(xmlTarget.OuterXml);

               if (target != null)
               {
                  targets.DataList.Add(target);
                  xmlTarget = xmlTarget.NextSibling;
               }
            }
         }
         Logger.Debug(String.Format("Completed Sage.STO.WebServices.DataObjects.Companies.GetCreatedAndUpdated({0})", lastIdentity));
         return targets;
      }

      /// <summary>
      /// Applies one address change to the company XML and ignores any entity other than "address"
      /// by returning null. For an add or update, a primary address fills the Street fields. A
      /// shipping, remittance or other address fills its own fields only under the condition
      /// described below. An address with no type is returned as Skipped, and a delete goes to
      /// DeleteAddress. Exceptions are logged and rethrown wrapped.
      /// </summary>
      protected override ERPTransactionResult ProcessAddress(ref string targetXml, DataChange oAddressChange)
      {
         Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Companies.ProcessAddress({0})", oAddressChange));

         if (string.IsNullOrEmpty(targetXml)) { throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml"); }
         if (oAddressChange == null) { throw new ArgumentNullException("oAddressChange"); }

         ERPTransactionResult r = new ERPTransactionResult();

         try
         {
            if (oAddressChange.Entity.ToLower() != CHANGE_ADDRESS)
            {
               return null;
            }

            switch (oAddressChange.ChangeType)
            {
               case ERPTransactionActionEnum.Add:
               case ERPTransactionActionEnum.Update:
                  {
                     if (oAddressChange.ChangeList.ContainsKey(Address.CHANGE_PRIMARYADDRESS)
                         && System.Convert.ToBoolean(oAddressChange.ChangeList[Address.CHANGE_PRIMARYADDRESS]))
                     {
                        r = ProcessAddressFields(ref targetXml, oAddressChange, "Street");
                     }
                     else
                     {
                        //map additional sub addresses here
                        if (oAddressChange.ChangeList.ContainsKey(Address.CHANGE_ADDRESSTYPE))
                        {
                           switch (oAddressChange.ChangeList[Address.CHANGE_ADDRESSTYPE].ToString().ToLower())
                           {
                              case "shipping":
                                 {
                                    // Written only when the company has no Address1 value yet, or
                                    // when the change's LocalID is "<company key>-<type>". For
                                    // company key 42, a shipping change with LocalID "42-shipping"
                                    // is applied; with any other LocalID it is ignored once
                                    // Address1 is set.
                                    if (ExtractAttributeValueFromTargetXml(targetXml, Address.CHANGE_ADDRESS1).Length == 0
                                       || oAddressChange.LocalID == string.Format("{0}-{1}", ExtractAttributeValueFromTargetXml(targetXml, SageStoDataWrapper.CHANGE_PRIMARYKEY), "shipping"))
                                    {
                                       r = ProcessAddressFields(ref targetXml, oAddressChange, "Shipping");
                                    }
                                    break;
                                 }
                              case "remittance":
                                 {
                                    if (ExtractAttributeValueFromTargetXml(targetXml, Address.CHANGE_ADDRESS1).Length == 0
                                      || oAddressChange.LocalID == string.Format("{0}-{1}", ExtractAttributeValueFromTargetXml(targetXml, SageStoDataWrapper.CHANGE_PRIMARYKEY), "remittance"))
                                    {
                                       r = ProcessAddressFields(ref targetXml, oAddressChange, "Remittance");
                                    }
                                    break;
                                 }
                              case "other":
                                 {
                                    if (ExtractAttributeValueFromTargetXml(targetXml, Address.CHANGE_ADDRESS1).Length == 0
                                       || oAddressChange.LocalID == string.Format("{0}-{1}", ExtractAttributeValueFromTargetXml(targetXml, SageStoDataWrapper.CHANGE_PRIMARYKEY), "other"))
                                    {
                                       r = ProcessAddressFields(ref targetXml, oAddressChange, "Other");
                                    }
                                    break;
                                 }
                           }
                        }
                        else
                        {
                           //capture that addresses will just not be inserted with no sagetype and not as the primaryaddress
                           r.Action = oAddressChange.ChangeType;
                           // Missing ids are filled with new GUIDs so the skipped result still has
                           // values to report.
                           r.ForeignID = !String.IsNullOrEmpty(oAddressChange.ForeignID) ? oAddressChange.ForeignID : System.Guid.NewGuid().ToString();
                           r.ERPID = !String.IsNullOrEmpty(oAddressChange.LocalID) ? oAddressChange.LocalID : System.Guid.NewGuid().ToString();
                           r.Message = "Address not processed: Only the addresses marked as the Primary Address or linked as Shipping, Remittance, or Other will be processed.";
                           r.Name = oAddressChange.Entity;
                           r.Status = ERPTransactionStatusEnum.Skipped;
                        }
                     }
                     break;
                  }
               case ERPTransactionActionEnum.Delete:
                  {
                     r = DeleteAddress(ref targetXml, oAddressChange);
                     break;
                  }
            }
            Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Companies.ProcessAddress({0})", oAddressChange));
            return r;
         }
         catch (Exception e)
         {
            Logger.Error(e.Message, e);
            throw new Exception(e.Message, e);
         }
      }

      /// <summary>
      /// Builds an Add record for one company element, keyed by its primary key. With both
      /// DateStamp and TimeStamp present, it maps the fields, using defaults for a missing account
      /// type or currency, adds phones, addresses and people, and starts the token at the company
      /// timestamp. People can only raise it from there. Without both stamps, only people are added
      /// and the token comes from them alone, staying empty if there are none.
      /// </summary>
      protected override ERPData ProcessStoTarget(string targetXml)
      {
         Sage.STO.WebServices.Framework.Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Companies.ProcessStoTarget({0})", targetXml));

         if (string.IsNullOrEmpty(targetXml))
         {
            throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml");
         }

         try
         {
            string token = "";

            string dDate = ExtractAttributeValueFromTargetXml(targetXml, "DateStamp");
            string dTime = ExtractAttributeValueFromTargetXml(targetXml, "TimeStamp");

            ERPData target = new ERPData();
            target.ChangeType = ERPChangeTypeEnum.Add;
            target.DataList.Add(SageStoDataWrapper.CHANGE_PRIMARYKEY, ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PRIMARYKEY));
            
            // Both stamps must be non-empty; if either is missing, the field, phone and address
            // mapping is skipped entirely.
            if (!String.IsNullOrEmpty(dDate) && !String.IsNullOrEmpty(dTime))
            {
               DateTime dDateTime = DateTime.Parse(dDate);
               DateTime dDateTimeTime = DateTime.Parse(dTime);
               DateTime dTimestamp = new DateTime(dDateTime.Year, dDateTime.Month, dDateTime.Day, dDateTimeTime.Hour, dDateTimeTime.Minute, dDateTimeTime.Second);
               token = dTimestamp.ToString();

               string accountType = ExtractAttributeValueFromTargetXml(targetXml, CHANGE_CRMTYPE);
               if (string.IsNullOrEmpty(accountType))
               {
                  accountType = Strings.Customer;
               }
               target.DataList.Add(CHANGE_ACCOUNTTYPE, accountType);

               target.DataList.Add(CHANGE_ACCOUNTNAME, ExtractAttributeValueFromTargetXml(targetXml, CHANGE_ACCOUNTNAME));

               string currency = ExtractAttributeValueFromTargetXml(targetXml, CHANGE_CURRENCY);
               if (string.IsNullOrEmpty(currency))
               {
                  currency = Strings.USD;
               }
               target.DataList.Add(CHANGE_CURRENCY, currency);

               target.DataList.Add(CHANGE_WEBSITE, ExtractAttributeValueFromTargetXml(targetXml, CHANGE_WEBSITE));
               target.DataList.Add(CHANGE_EMAIL_EMAILADDRESS, ExtractAttributeValueFromTargetXml(targetXml, CHANGE_EMAIL_EMAILADDRESS));
               ProcessStoPhones(targetXml, target, token);
               ProcessStoAddresses(targetXml, target, token);
               ProcessStoPeople(targetXml, target, ref token);
               target.Token = token;
            }
            else
            {
               ProcessStoPeople(targetXml, target, ref token);
               target.Token = token;
            }

            Sage.STO.WebServices.Framework.Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Companies.ProcessStoTarget({0})", targetXml));

            return target;
         }
         catch (Exception e)
         {
            Sage.STO.WebServices.Framework.Logger.Error(String.Format(Strings.ProcessStoTargetError, e.Message), e);
            throw e;
         }
      }

      /// <summary>
      /// Builds one address Add record. The type is lowercased, and the record is flagged primary
      /// exactly when the type is "street", which matches ProcessAddress writing primary addresses
      /// to the Street fields.
      /// </summary>
      protected override ERPData ProcessStoAddress(string targetXml, string primaryKey, string token)
      {
         ERPData addressChange = new ERPData(token, ERPChangeTypeEnum.Add);
         addressChange.DataList.Add(CHANGE_PRIMARYKEY, primaryKey);

         string type = ExtractAttributeValueFromTargetXml(targetXml, Address.CHANGE_ADDRESSTYPE).ToLower();
         addressChange.DataList.Add(Address.CHANGE_PRIMARYADDRESS, ("street" == type));
         addressChange.DataList.Add(Address.CHANGE_ADDRESSTYPE, type);
         addressChange.DataList.Add(Address.CHANGE_ADDRESS1, ExtractAttributeValueFromTargetXml(targetXml, Address.ADDRESS1));
         addressChange.DataList.Add(Address.CHANGE_ADDRESS2, ExtractAttributeValueFromTargetXml(targetXml, Address.ADDRESS2));
         addressChange.DataList.Add(Address.CHANGE_ADDRESS3, ExtractAttributeValueFromTargetXml(targetXml, Address.ADDRESS3));
         addressChange.DataList.Add(Address.CHANGE_ADDRESS4, ExtractAttributeValueFromTargetXml(targetXml, Address.ADDRESS4));
         addressChange.DataList.Add(Address.CHANGE_ADDRESSCITY, ExtractAttributeValueFromTargetXml(targetXml, Address.CITY));
         addressChange.DataList.Add(Address.CHANGE_ADDRESSSTATE, ExtractAttributeValueFromTargetXml(targetXml, Address.STATE));
         addressChange.DataList.Add(Address.CHANGE_ADDRESSPOSTCODE, ExtractAttributeValueFromTargetXml(targetXml, Address.POSTAL_CODE));
         addressChange.DataList.Add(Address.CHANGE_ADDRESSCOUNTRY, ExtractAttributeValueFromTargetXml(targetXml, Address.COUNTRY));

         return addressChange;
      }
      #endregion

      #region Command Methods

      /// <summary>
      /// Only a null dataChange throws. Any failure inside the account logic comes back as a Failed
      /// result carrying the exception message and crudParams.ForeignId as the foreign id.
      /// </summary>
      public override ERPTransactionResult Create(DataChange dataChange, CrudParameters crudParams)
      {
         Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Companies.Create({0}, {1})", dataChange, crudParams.ForeignId));

         if (dataChange == null) { throw new ArgumentNullException("dataChange"); }

         ERPTransactionResult result = new ERPTransactionResult();
         try
         {
            result = CreateAccount(dataChange);
            Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Companies.Create({0}, {1})", dataChange, crudParams.ForeignId));
         }
         catch (Exception e)
         {
            result.Action = dataChange.ChangeType;
            result.ForeignID = crudParams.ForeignId;
            result.ERPID = string.Empty;
            result.Message = e.Message;
            result.Name = dataChange.Entity;
            result.Status = ERPTransactionStatusEnum.Failed;
            Logger.Error(String.Format(Strings.CreateError, GetType().FullName, dataChange, crudParams.ForeignId), e);
         }

         return result;
      }

      /// <summary>
      /// A missing LocalID throws here, before any message is sent, instead of producing a Failed
      /// result.
      /// </summary>
      public override ERPTransactionResult Update(DataChange dataChange,CrudParameters crudParams)
      {
         Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Companies.Update({0})", dataChange));

         if (dataChange == null)
         {
            throw new ArgumentNullException("dataChange");
         }

         if (string.IsNullOrEmpty(dataChange.LocalID))
         {
            throw new ArgumentOutOfRangeException("dataChange", "Update requires property LocalID to be present.");
         }

         ERPTransactionResult result = new ERPTransactionResult();
         try
         {
            result = UpdateAccount(dataChange);
            Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Companies.Update({0})", dataChange));
         }
         catch (Exception e)
         {
            result.Action = dataChange.ChangeType;
            result.ForeignID = dataChange.ForeignID;
            result.ERPID = string.Empty;
            result.Message = e.Message;
            result.Name = dataChange.Entity;
            result.Status = ERPTransactionStatusEnum.Failed;
            Logger.Error(String.Format(Strings.UpdateFailed, GetType().FullName, dataChange, e.Message), e);
         }

         return result;
      }

      /// <summary>
      /// Sends one delete by LocalID and never throws once dataChange is non-null. Every error
      /// response is logged, and the first one's message is put into a Failed result. On success,
      /// Status is left as the new result had it.
      /// </summary>
      public override ERPTransactionResult Delete(DataChange dataChange)
      {
         Logger.Debug(String.Format("Sage.STO.WebServices.DataObjects.Companies.Delete({0})", dataChange));

         if (dataChange == null) { throw new ArgumentNullException("dataChange"); }

         ERPTransactionResult result = new ERPTransactionResult();
         result.Action = dataChange.ChangeType;
         result.ForeignID = dataChange.ForeignID;
         result.Name = dataChange.Entity;
         result.ERPID = dataChange.LocalID;

         try
         {
            string xmlResponse = Sage.STO.WebServices.Framework.Messaging.SendMessage(DeleteTargetMessage
               , LibraryInformation
               , CreateTargetXmlAttributeValue(CHANGE_PRIMARYKEY, dataChange.LocalID)
               );

            Sage.Messaging.MessageResponseCollection mrc = new Sage.Messaging.MessageResponseCollection(xmlResponse);

            if (mrc.ErrorCount > 0)
            {
               foreach (Sage.Messaging.IErrorResponse err in mrc.Errors)
               {
                  Logger.Error(String.Format(Strings.TargetCannotBeDeleted, TargetEntityType, dataChange.LocalID, err.Message));
               }
               throw new Exception(String.Format(Strings.TargetCannotBeDeleted, TargetEntityType, dataChange.LocalID, mrc.Errors.Item(0).Message));
            }
            Logger.Debug(String.Format("Completed: Sage.STO.WebServices.DataObjects.Companies.Delete({0})", dataChange));
         }
         catch (Exception e)
         {
            result.Message = e.Message;
            result.Status = ERPTransactionStatusEnum.Failed;

            Logger.Error(String.Format(Strings.DeleteFailed, GetType().FullName, dataChange, e.Message), e);
         }

         return result;
      }

      #endregion
   }
}
