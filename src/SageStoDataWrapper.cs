using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Sage.STO.WebServices.Framework;
using Sage.STO.WebServices.Resources;

namespace Sage.STO.WebServices.DataObjects
{
    /// <summary>
    /// Abstract class containing methods common for performing CRUD operations either through the DataObjects library or
    /// against a desktop.
    /// </summary>
    /// <remarks>
    /// This class holds functionality that is common to either connecting to the DataObjects class or to the desktop.
    /// </remarks>
    public abstract class SageStoDataWrapper
    {
        #region Phone-related constants
        public const string CHANGE_PHONES = "phones";
        public const string CHANGE_PHONE = "phone";
        public const string CHANGE_PHONE_TYPE = "type";
        public const string CHANGE_PHONE_COUNTRYCODE = "countrycode";
        public const string CHANGE_PHONE_AREACODE = "areacode";
        public const string CHANGE_PHONE_NUMBER = "number";
        #endregion

        #region Email-related constants
        public const string CHANGE_EMAILS = "emails";
        public const string CHANGE_EMAIL = "email";
        public const string CHANGE_EMAIL_TYPE = "type";
        public const string CHANGE_EMAIL_EMAILADDRESS = "EmailAddress";
        #endregion

        #region Address-related constants
        /// <summary>
        /// Constant string value for ADDRESSES nodes found in the PerformChanges XML.
        /// </summary>
        public const string CHANGE_ADDRESSES = "addresses";

        /// <summary>
        /// Constant string value for ADDRESS nodes found in the PerformChanges XML.
        /// </summary>
        public const string CHANGE_ADDRESS = "address";

        /// <summary>
        /// Constant string value representing the name of the ForeignID attribute in a change
        /// </summary>
        public static string CHANGES_FOREIGNID = "ForeignID";

        /// <summary>
        /// Constant string value representing the name of the LocalID attribute in a change
        /// </summary>
        public static string CHANGES_LOCALID = "LocalID";
        #endregion

        #region CompanyAndPerson-related constants

        /// <summary>
        /// String representation of the first token that should be returned when requesting changes for a list of store-to-exchange entities.
        /// </summary>
        public static string FIRSTTOKEN = "0,0,0,0,0,0,0,0";

        /// <summary>
        /// Maps to the primary key field in all STO-XML for the entity type.
        /// </summary>
        public static string CHANGE_PRIMARYKEY = "ID";

        #endregion CompanyAndPerson-related constants

        #region Members
        /// <summary>
        /// Private member that holds the Business Logic user name.
        /// </summary>
        private string _userName;

        /// <summary>
        /// Private member that holds the Business Logic user password.
        /// </summary>
        private string _password;

        /// <summary>
        /// Private member that holds the company name.
        /// </summary>
        private string _companyName;

        /// <summary>
        /// Private member that holds the MetaData XML document, used for metadata-based truncation and logging.
        /// </summary>
        private XmlDocument _metaDataDoc;

        /// <summary>
        /// Indicates whether to ignore inactive entities on GetChanges
        /// </summary>
        public bool IgnoreInactiveEntities = false;

        #endregion Members

        #region Abstract Methods
        public abstract ERPTransactionResult Create(DataChange detailsToCreate, CrudParameters crudParams);
        public abstract ERPTransactionResult Update(DataChange detailsToUpdate, CrudParameters crudParams);
        public abstract ERPTransactionResult Delete(DataChange detailsToDelete);

        /// <summary>
        /// Gets a unique string that identifies the library within company data.
        /// </summary>
        protected abstract string LibraryInformation { get; }

        /// <summary>
        /// Gets the XML document to send to the business library to request target records (i.e. customers, suppliers).
        /// </summary>
        protected abstract string GetTargetsMessage { get; }

        /// <summary>
        /// Gets the XML document to send to the business library to request target records (i.e. customers, suppliers) modified since a particular date.
        /// </summary>
        protected abstract string GetTargetsMessageByDate { get; }
        protected abstract string GetDateParameter(string date);
        protected abstract string TargetEntityType { get; }
        protected abstract string GetTargetMessage { get; }
        protected abstract string CreateTargetMessage { get; }
        protected abstract string DeleteTargetMessage { get; }
        protected abstract string UpdateTargetMessage { get; }
        protected abstract ERPTransactionResult ProcessDeletePhone(ref string targetXml, string phoneType);
        protected abstract ERPTransactionResult ProcessCreateOrUpdatePhone(ref string targetXml, DataChange phoneChange, string phoneType);


        /// <summary>
        /// Concrete implementation definitions must take an administration interface and process a
        /// Partner Connect GetTarget request for target-specific business logic (such as targets
        /// customers, suppliers, employees, etc).
        /// </summary>
        /// <param name="targetXml">An STO-XML document filled with target (i.e. customer, supplier, employee) account information.</param>
        [System.CLSCompliant(false)]
        protected abstract ERPData ProcessStoTarget(string targetXml);

        /// <summary>
        /// Concrete implementation definitions should take the database username, password, and company name to open
        /// database, as well as an STO-XML GetTarget xml document filled with entity change details.
        /// </summary>
        /// <param name="targetXml">An STO-XML document filled with entity change details.</param>
        /// <param name="primaryKey">
        /// A unique identifier for the target to which this address belongs. This value allows the method to create
        /// addresses for empty records.
        /// </param>
        /// <param name="token">Optionally contains a token value for determining changed addresses.</param>
        /// <remarks>
        /// Addresses that are not changed are not returned in the <see cref="ERPData"/> object.
        /// </remarks>
        [System.CLSCompliant(false)]
        protected abstract ERPData ProcessStoAddress(string targetXml, string primaryKey, string token);
        protected abstract ERPTransactionResult ProcessAddress(ref string targetXml, DataChange oChange);

        /// <summary>
        /// Overrideable method that gets a list of created or updated records from the desktop.
        /// </summary>
        /// <param name="lastIdentity">The last timestamp returned by a GetChanges operation by an MAC (microsoft addin connector).</param>
        /// <returns>A new <see cref="ERPDataList"/> instance containing a list of created or updated records.</returns>
        protected abstract ERPDataList GetCreatedAndUpdated(string lastIdentity);
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the Simply Accounting Business Logic or DataObjects library user name value.
        /// </summary>
        protected string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        /// <summary>
        /// Gets or sets the Simply Accounting company name to open as a database.
        /// </summary>
        protected string CompanyName
        {
            get { return _companyName; }
            set
            {
                _companyName = value;
                // A null company name throws here, because Contains is called on the stored value.
                if (!_companyName.Contains(@"\\") && !_companyName.Contains("//"))
                {
                    // Single slashes and backslashes become escaped backslashes.
                    _companyName = _companyName.Replace(@"\", @"\\");
                    _companyName = _companyName.Replace("/", @"\\");
                }
            }
        }

        /// <summary>
        /// Gets or sets the Simply Accounting Business Logic or DataObjects library password value.
        /// </summary>
        protected string Password
        {
            get { return _password; }
            set { _password = value; }
        }
        #endregion Properties

        #region Construction
        /// <summary>
        /// Constructor that takes the user name, password, and company name required for performing operations against
        /// target entities. It is highly recommended that all connector derivatives use this method or create custom
        /// constructors that replicate this functionality.
        /// </summary>
        public SageStoDataWrapper(string userName, string password, string companyName)
        {
            //
            // Assign the parameter values to the internal members
            //
            UserName = userName;
            Password = password;
            CompanyName = companyName;

            //
            // Create and populate the metadata document, used for metadata-based logging and truncation
            //
            _metaDataDoc = new XmlDocument();
            // Every truncation and description lookup reads this document, so it is loaded once
            // per instance, before any change is processed.
            _metaDataDoc.LoadXml(MetaData.CompanyAndPersonMetaData);
        }
        #endregion

        #region Phone methods
        protected ERPTransactionResult[] ProcessMainPhones(ref string targetXml, List<DataChange> changes)
        {
            if (string.IsNullOrEmpty(targetXml))
            {
                throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml");
            }

            if (null == changes)
            {
                throw new ArgumentNullException("changes");
            }

            List<ERPTransactionResult> lResults = new List<ERPTransactionResult>();

            object oPhonesValue = null;
            string sPhoneType = null;
            ERPTransactionResult oResult = null;

            foreach (DataChange oChange in changes)
            {
                // A change that is not a phones entity is skipped, and the loop moves on.
                if (oChange.Entity.ToLower() != CHANGE_PHONES)
                {
                    //
                    // REQ00135433: Ignore everything but phones.
                    //
                    continue;
                }

                // The indexer throws KeyNotFoundException when the phone key is absent, so a
                // phones change must always carry that key, even if its value is null.
                if (oChange.ChangeList.Count < 1 || oChange.ChangeList[CHANGE_PHONE] == null)
                {
                    throw new Exception("There were no phones specified in the phones node. There is nothing to update.");
                }

                // If the value is not a List of DataChange the cast yields null and the foreach
                // throws.
                foreach (DataChange oPhonesChange in oChange.ChangeList[CHANGE_PHONE] as List<DataChange>)
                {
                    // An entry that is not a phone is skipped, and the phones after it are processed.
                    if (oPhonesChange.Entity.ToLower() != CHANGE_PHONE)
                    {
                        //
                        // REQ00135433: Ignore everything but phones.
                        //
                        continue;
                    }

                    oPhonesValue = Utilities.GetNamedValue(CHANGE_PHONE_TYPE, oPhonesChange.ChangeList);
                    // A phone without a type also ends the inner loop, because the phone type is
                    // used to pick the phone and to build its ID.
                    if (oPhonesValue == null)
                    {
                        break;
                    }
                    sPhoneType = oPhonesValue.ToString();

                    oResult = null;
                    // Change types other than create, update and delete leave the result null, so
                    // no result is reported for them.
                    switch (oPhonesChange.ChangeType)
                    {
                        case ERPTransactionActionEnum.CreateTransaction:
                        case ERPTransactionActionEnum.UpdateTransaction:
                            oResult = ProcessCreateOrUpdatePhone(ref targetXml, oPhonesChange, sPhoneType);
                            break;
                        case ERPTransactionActionEnum.DeleteTransaction:
                            oResult = ProcessDeletePhone(ref targetXml, sPhoneType);
                            break;
                    }
                    if (oResult != null)
                    {
                        oResult.Action = oPhonesChange.ChangeType;
                        // The ID joins the record's primary key and the phone type, e.g. key "42"
                        // and type "Business" give "42-Business".
                        oResult.ERPID = string.Format("{0}-{1}", ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PRIMARYKEY), sPhoneType);
                        oResult.Name = oPhonesChange.Entity;
                        oResult.Status = ERPTransactionStatusEnum.Successful;
                        oResult.ForeignID = oPhonesChange.ForeignID;
                        lResults.Add(oResult);
                    }
                }
            }

            return lResults.ToArray();
        }
        #endregion Phone methods

        #region Email methods
        protected ERPTransactionResult[] ProcessEmails(ref string targetXml, List<DataChange> changes)
        {
            // Null changes throw here, before the try block, so the caller gets the raw exception
            // instead of the wrapped one.
            Logger.Debug(string.Format("Sage.STO.WebServices.DataObjects.SageStoDataWrapper.ProcessEmails({0}, {1})", targetXml, changes.ToString()));

            try
            {
                List<ERPTransactionResult> lResults = new List<ERPTransactionResult>();
                foreach (DataChange oChange in changes)
                {
                    // A change that is not an emails entity is logged and skipped, and the loop
                    // moves on to the next change.
                    if (oChange.Entity.ToLower() != CHANGE_EMAILS)
                    {
                        //
                        // Ignore the change
                        //
                        Logger.Warn(string.Format(Strings.UnexpectedEntityType, oChange.Entity.ToLower(), CHANGE_EMAILS));
                        continue;
                    }

                    foreach (DataChange oEmailChange in oChange.ChangeList[CHANGE_EMAIL] as List<DataChange>)
                    {
                        // The first email change with no action ends the loop over this change's
                        // emails.
                        if (oEmailChange.ChangeType == ERPTransactionActionEnum.NoTransaction)
                        {
                            //
                            // Ignore the change
                            //
                            Logger.Warn(string.Format(Strings.UnexpectedChangeType, oEmailChange.ChangeType));
                            break;
                        }

                        object emailFormat;
                        if (oEmailChange.ChangeList.TryGetValue(CHANGE_EMAIL_TYPE, out emailFormat))
                        {
                            // Only business e-mails are written, because the target keeps a single
                            // e-mail address; an email change with no type is treated as business.
                            if (oEmailChange.ChangeList[CHANGE_EMAIL_TYPE].ToString().ToLower() != Strings.EmailTypeBusiness.ToLower())
                            {
                                Logger.Warn(string.Format(Strings.IgnoringEmailType, oEmailChange.ChangeList[CHANGE_EMAIL_TYPE]));
                                continue;
                            }
                        }

                        switch (oEmailChange.ChangeType)
                        {
                            case ERPTransactionActionEnum.DeleteTransaction:
                                // A delete clears the address to an empty string; the attribute
                                // must already exist on the root element or
                                // SetAttributeValueToTargetXml throws.
                                SetAttributeValueToTargetXml(ref targetXml, CHANGE_EMAIL_EMAILADDRESS, string.Empty);
                                break;
                            case ERPTransactionActionEnum.CreateTransaction:
                            case ERPTransactionActionEnum.UpdateTransaction:

                                try
                                {
                                    SetAttributeValueToTargetXml(
                                        ref targetXml,
                                        CHANGE_EMAIL_EMAILADDRESS,
                                        Utilities.GetNamedValue(CHANGE_EMAIL_EMAILADDRESS, oEmailChange.ChangeList).ToString());
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(CHANGE_EMAIL_EMAILADDRESS);
                                    throw ex;
                                }
                                break;
                        }
                        //
                        // Create the transaction result
                        //
                        ERPTransactionResult oResult = new ERPTransactionResult();
                        oResult.Action = oEmailChange.ChangeType;
                        oResult.ForeignID = oEmailChange.ForeignID;
                        oResult.ERPID = ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PRIMARYKEY);
                        oResult.Message = oEmailChange.Entity;
                        oResult.Name = oEmailChange.Entity;
                        oResult.Status = ERPTransactionStatusEnum.Successful;
                        //
                        // Add the transaction result to the list
                        //
                        lResults.Add(oResult);
                        // Only the first accepted email change in each emails change is applied
                        // and reported.
                        break;
                    }
                }

                ERPTransactionResult[] eResults = lResults.ToArray();

                Logger.Debug(string.Format("Completed: Sage.STO.WebServices.DataObjects.SageStoDataWrapper.ProcessEmails({0}, {1})", targetXml, changes.ToString()));

                return eResults;
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error processesing emails: {0}.", ex.Message);
                Logger.Error(msg, ex);
                // Every failure is wrapped in a new exception whose message starts with the emails
                // error text, with the original exception kept as the inner one.
                throw new Exception(msg, ex);
            }
        }
        #endregion Email methods

        #region Address methods
        /// <summary>
        /// Helper function that expands the <see cref="ERPData"/> response object with the target's addresses.
        /// </summary>
        /// <param name="targetXml">An STO-XML document filled with target (i.e. customer, supplier, employee) account information.</param>
        /// <param name="changes">An <see cref="ERPData"/> object to be expanded to contain address-level changes.</param>
        /// <param name="token">Optionally contains a token value for determining changed addresses.</param>
        protected void ProcessStoAddresses(string targetXml, ERPData changes, string token)
        {
            if (null == changes)
            {
                throw new ArgumentNullException("changes");
            }

            if (string.IsNullOrEmpty(targetXml))
            {
                throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml");
            }


            List<ERPData> lAddresses = null;
            // Address results already in the data list are kept and moved to the end after the
            // addresses from this document, and the key is removed so the Add below cannot hit a
            // duplicate.
            if (changes.DataList.ContainsKey(CHANGE_ADDRESSES))
            {
                lAddresses = changes.DataList[CHANGE_ADDRESSES] as List<ERPData>;
                changes.DataList.Remove(CHANGE_ADDRESSES);
            }
            else
            {
                lAddresses = new List<ERPData>();
            }

            XmlDocument oTargetDoc = new XmlDocument();
            oTargetDoc.XmlResolver = null;
            oTargetDoc.LoadXml(targetXml);
            // Only the first Address child is selected; the walk then goes by next sibling and
            // stops at the first sibling that is not an Address, so later addresses after any
            // other node are missed.
            XmlNode node = oTargetDoc.SelectSingleNode(string.Format("/{0}/Address", TargetEntityType));
            while (node != null && node.Name == "Address")
            {
                // The primary key is read again from the whole document on each pass; it comes
                // from the root element, not from the address node.
                ERPData eAddressChange = ProcessStoAddress(node.OuterXml, ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PRIMARYKEY), token);
                lAddresses.Add(eAddressChange);
                node = node.NextSibling;
            }

            // The key is added only when there is at least one address, so a record without
            // addresses carries no addresses entry.
            if (lAddresses.Count > 0)
            {
                changes.DataList.Add(CHANGE_ADDRESSES, lAddresses);
            }
        }

        /// <summary>
        /// Helper function that determines whether address elements 
        /// requested through the STO XML were provided.
        /// </summary>
        /// <param name="detailsToCreate">Container object for passing data to and from DesktopConnectors.</param>
        /// <param name="processed">
        /// List of field names that have been processed. A given field should occur in this list only once.
        /// </param>
        /// <param name="FieldToProcess">Name of the field in the create properties collection to examine.</param>
        /// <returns>A boolean indicating whether the create request included a value for the property requested.</returns>
        protected bool ProcessData(DataChange detailsToCreate, List<string> processed, string FieldToProcess)
        {
            // The field is listed as processed whenever the key is present, even if its value is
            // null.
            bool prop = false;
            if (detailsToCreate.ChangeList.ContainsKey(FieldToProcess))
            {
                processed.Add(FieldToProcess);
                prop = true;
            }
            return prop;
        }

        /// <summary>
        /// Clears all fields of the address identified by the change's local ID in the target XML.
        /// </summary>
        /// <param name="targetXml">Target change details xml.</param>
        /// <param name="oAddressChange">The address change to delete.</param>
        /// <returns>The transaction result for the deleted address.</returns>
        protected ERPTransactionResult DeleteAddress(ref string targetXml, DataChange oAddressChange)
        {
            Logger.Debug(string.Format("Sage.STO.WebServices.DataObjects.SageStoDataWrapper.DeleteAddress({0})", oAddressChange));

            if (string.IsNullOrEmpty(targetXml))
            {
                throw new ArgumentNullException("targetXml", "Cannot Delete a Null or Empty targetXml");
            }

            if (null == oAddressChange)
            {
                throw new ArgumentNullException("oAddressChange");
            }

            ERPTransactionResult oResult = new ERPTransactionResult();

            //
            // The local ID starts with a GUID and a separator, followed by the address type
            //
            string sLocalID = oAddressChange.ChangeList[CHANGES_LOCALID].ToString();
            // The address type is whatever follows the GUID text and one separator, e.g.
            // "<36-character GUID>-Billing" gives "Billing"; a shorter local ID makes Remove
            // throw.
            string sAddressType = sLocalID.Remove(0, Guid.Empty.ToString().Length + 1);

            XmlDocument oTargetDoc = new XmlDocument();
            oTargetDoc.XmlResolver = null;
            oTargetDoc.LoadXml(targetXml);
            // The address type is placed in the XPath without escaping, so a type holding a single
            // quote makes the expression invalid.
            XmlNode oAddressNode = oTargetDoc.SelectSingleNode(string.Format("/{0}/Address[@Type='{1}']", TargetEntityType, sAddressType));
            if (oAddressNode == null)
            {
                // With no address of this type, an empty Address element is appended, so the
                // delete always leaves an address of this type with every field blank.
                oAddressNode = oTargetDoc.DocumentElement.AppendChild(oTargetDoc.CreateElement("Address"));
            }

            XmlAttribute oTypeAttribute = oTargetDoc.CreateAttribute(Address.CHANGE_ADDRESSTYPE);
            oTypeAttribute.Value = sAddressType;
            // Appending an attribute whose name already exists on the node replaces the existing
            // one, so the Type attribute is set rather than duplicated.
            oAddressNode.Attributes.Append(oTypeAttribute);

            string[] addressFields = new string[]
            {
                Address.ADDRESS1,
                Address.ADDRESS2,
                Address.ADDRESS3,
                Address.ADDRESS4,
                Address.CITY,
                Address.STATE,
                Address.POSTAL_CODE,
                Address.COUNTRY
            };

            // Each field is set to empty, not removed, which clears any value that was there
            // before.
            foreach (string sFieldName in addressFields)
            {
                XmlAttribute oFieldAttribute = oTargetDoc.CreateAttribute(sFieldName);
                oFieldAttribute.Value = string.Empty;
                oAddressNode.Attributes.Append(oFieldAttribute);
            }

            // The caller's XML is replaced with the edited document, and the primary key is then
            // read from that new text.
            targetXml = oTargetDoc.OuterXml;

            oResult.Action = oAddressChange.ChangeType;
            oResult.ERPID = ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PRIMARYKEY);
            oResult.Message = "Address deleted.";
            oResult.Name = oAddressChange.Entity;
            oResult.Status = ERPTransactionStatusEnum.Successful;
            oResult.ForeignID = oAddressChange.ForeignID;

            Logger.Debug(string.Format("Completed: Sage.STO.WebServices.DataObjects.SageStoDataWrapper.DeleteAddress({0})", oAddressChange));

            return oResult;
        }

        /// <summary>
        /// Writes the fields of an address change into the address of the given type in the target XML,
        /// truncating each value to the length defined in the metadata.
        /// </summary>
        /// <param name="targetXml">Target change details xml.</param>
        /// <param name="oAddressChange">The address change holding the field values.</param>
        /// <param name="addressType">Type of address record.</param>
        /// <returns>The transaction result for the processed address.</returns>
        protected ERPTransactionResult ProcessAddressFields(ref string targetXml, DataChange oAddressChange, string addressType)
        {
            ERPTransactionResult oResult = new ERPTransactionResult();

            XmlDocument oTargetDoc = new XmlDocument();
            oTargetDoc.XmlResolver = null;
            oTargetDoc.LoadXml(targetXml);
            // As in DeleteAddress, a missing address of this type is created, so create and update
            // behave the same way.
            XmlNode oAddressNode = oTargetDoc.SelectSingleNode(string.Format("/{0}/Address[@Type='{1}']", TargetEntityType, addressType));
            if (oAddressNode == null)
            {
                oAddressNode = oTargetDoc.DocumentElement.AppendChild(oTargetDoc.CreateElement("Address"));
            }

            XmlAttribute oTypeAttribute = oTargetDoc.CreateAttribute(Address.CHANGE_ADDRESSTYPE);
            oTypeAttribute.Value = addressType;
            oAddressNode.Attributes.Append(oTypeAttribute);

            //
            // Each row maps a change field name to the attribute name in the target XML
            //
            string[,] addressFields = new string[,]
            {
                { Address.CHANGE_ADDRESS1, Address.ADDRESS1 },
                { Address.CHANGE_ADDRESS2, Address.ADDRESS2 },
                { Address.CHANGE_ADDRESS3, Address.ADDRESS3 },
                { Address.CHANGE_ADDRESS4, Address.ADDRESS4 },
                { Address.CHANGE_ADDRESSCITY, Address.CITY },
                { Address.CHANGE_ADDRESSSTATE, Address.STATE },
                { Address.CHANGE_ADDRESSPOSTCODE, Address.POSTAL_CODE },
                { Address.CHANGE_ADDRESSCOUNTRY, Address.COUNTRY }
            };

            for (int i = 0; i < addressFields.GetLength(0); i++)
            {
                // Fields that are missing from the change are written as empty, so an update
                // replaces every address field, not only the ones that were sent.
                object oValue = Utilities.GetNamedValue(addressFields[i, 0], oAddressChange.ChangeList);
                XmlAttribute oFieldAttribute = oTargetDoc.CreateAttribute(addressFields[i, 1]);
                oFieldAttribute.Value = oValue != null ? oValue.ToString() : string.Empty;
                // Truncation reads the length limit from the metadata under the address type, and
                // its log entry uses the record name from the XML as it was before this edit.
                oFieldAttribute.Value = TruncateAndLogAddressFieldIfNecessary(targetXml, addressFields[i, 1], oFieldAttribute.Value, addressType);
                oAddressNode.Attributes.Append(oFieldAttribute);
            }

            targetXml = oTargetDoc.OuterXml;

            oResult.Action = oAddressChange.ChangeType;
            oResult.ERPID = string.Format("{0}-{1}", ExtractAttributeValueFromTargetXml(targetXml, CHANGE_PRIMARYKEY), addressType);
            oResult.Message = "Address processed.";
            oResult.Name = oAddressChange.Entity;
            oResult.Status = ERPTransactionStatusEnum.Successful;
            oResult.ForeignID = oAddressChange.ForeignID;

            return oResult;
        }

        /// <summary>
        /// Processes the address changes contained in a single addresses change.
        /// </summary>
        /// <param name="targetXml">Target change details xml.</param>
        /// <param name="changes">A list holding exactly one addresses change.</param>
        /// <returns>The transaction results of the processed addresses, or null if the change holds no addresses.</returns>
        protected ERPTransactionResult[] ProcessAddresses(ref string targetXml, List<DataChange> changes)
        {
            if (string.IsNullOrEmpty(targetXml))
            {
                throw new ArgumentNullException("targetXml", "Cannot process a Null or Empty targetXml");
            }

            if (null == changes)
            {
                throw new ArgumentNullException("changes");
            }

            // Exactly one addresses change is allowed; it holds all of its address changes in a
            // nested list.
            if (changes.Count != 1)
            {
                throw new ArgumentOutOfRangeException("changes", "The list of data changes must have one and only one change.");
            }

            List<ERPTransactionResult> lResults = new List<ERPTransactionResult>();
            DataChange oChange = changes[0];
            if (oChange.Entity.ToLower() != CHANGE_ADDRESSES)
            {
                // A change that is not an addresses entity returns null, not an empty array, so
                // callers must check for null.
                return null;
            }

            // If the address key is absent the indexer throws; if the value is not a list, the
            // loop throws on null.
            List<DataChange> lAddressChanges = oChange.ChangeList[CHANGE_ADDRESS] as List<DataChange>;
            foreach (DataChange oAddressChange in lAddressChanges)
            {
                ERPTransactionResult oResult = ProcessAddress(ref targetXml, oAddressChange);
                // A null result from ProcessAddress is left out, so the result count can be
                // smaller than the number of address changes.
                if (oResult != null)
                {
                    lResults.Add(oResult);
                }
            }

            return lResults.ToArray();
        }
        #endregion Address methods

        #region Helper methods
        /// <summary>
        /// Takes a Simply Accounting-specific XML document and extracts a named value from its root element.
        /// </summary>
        /// <param name="targetXml">IN: A Simply Accounting change item detail XML document.</param>
        /// <param name="attributeName">IN: The attribute to extract the value of.</param>
        /// <returns>A string that contains the balue of the named attribute.</returns> 
        protected string ExtractAttributeValueFromTargetXml(string targetXml, string attributeName)
        {
            string value;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            doc.LoadXml(targetXml);
            XmlElement root = doc.DocumentElement;
            XmlAttribute oAttribute = root.Attributes[attributeName];

            // A missing attribute yields an empty string instead of an error, so IDs built from it
            // can start with a bare separator, e.g. "-Billing".
            if (oAttribute == null)
            {
                value = string.Empty;
                Logger.Debug(string.Format("Unable to extract attribute \"{0}\" from targetXml: {1}", attributeName, targetXml));
            }
            else
            {
                value = oAttribute.Value;
            }

            return value;
        }

        /// <summary>
        /// Takes a Simply-specific XML document representing target change details and sets a named attribute value.
        /// </summary>
        /// <remarks>
        /// Programmatically truncates the value for the attribute specified to fit within the character constraints 
        /// defined in the Simply Accounting's metadata for the target entity, and then logs a warning via the 
        /// Simply Accounting's logging interfaces.
        /// </remarks>
        /// <param name="targetXml">Target change details xml.</param>
        /// <param name="attributeName">Attribute holding name to set.</param>
        /// <param name="value">Value to assign to the attribute.</param>
        protected void SetAttributeValueToTargetXml(ref string targetXml, string attributeName, string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(targetXml);

            // The limit is checked against the metadata path for the attribute name alone; the
            // value must not be null or the length check throws.
            value = TruncateAndLogIfNecessary(targetXml, attributeName, value);

            XmlElement root = doc.DocumentElement;
            // The attribute must already exist on the root element; this method does not create it
            // and throws a NullReferenceException if it is missing.
            root.Attributes[attributeName].Value = value;
            targetXml = doc.OuterXml;
        }

        /// <summary>
        /// Helper method for the SetAttributeValueToTargetXml method that serves to truncate to contents of a field value
        /// to the maximum field data length defined in the metadata.
        /// </summary>
        /// <param name="targetXml">Target change details xml.</param>
        /// <param name="attributeName">Attribute holding name to set.</param>
        /// <param name="value">Value to assign to the attribute.</param>
        /// <returns>A string that contains the truncated value.</returns>
        protected string TruncateAndLogIfNecessary(string targetXml, string attributeName, string value)
        {
            int maxLength = 0;
            if (GetMaxFieldLength(attributeName, out maxLength))
            {
                if (value.Length > maxLength)
                {
                    // Remove(maxLength) keeps the first maxLength characters, e.g. a limit of 5
                    // turns "Springfield" into "Sprin".
                    string resultValue = value.Remove(maxLength);
                    LogTruncation(value, resultValue, targetXml, attributeName, "");
                    value = resultValue;
                }
            }
            return value;
        }

        /// <summary>
        /// Helper method that serves to truncate to contents of an address field value
        /// to the maximum field data length defined in the metadata.
        /// </summary>
        /// <param name="targetXml">Target change details xml.</param>
        /// <param name="attributeName">Attribute holding name to set.</param>
        /// <param name="value">Value to assign to the attribute.</param>
        /// <param name="addressType">Type of address record.</param>
        /// <returns>A string that contains the truncated value.</returns>
        protected string TruncateAndLogAddressFieldIfNecessary(string targetXml, string attributeName, string value, string addressType)
        {
            // This path is joined into "/MetaData/<entity>/Address[Type='...']/<name>/@MaxLength",
            // so the Type test there is on a child element of Address, not an attribute.
            string attributeXPath = string.Format("Address[Type='{0}']/{1}", addressType, attributeName);
            int maxLength = 0;
            if (GetMaxFieldLength(attributeXPath, out maxLength))
            {
                if (value.Length > maxLength)
                {
                    string resultValue = value.Remove(maxLength);
                    // The address type and a space are put in front of the field description, so
                    // the warning names which address was cut.
                    LogTruncation(value, resultValue, targetXml, attributeXPath, (addressType + " "));
                    value = resultValue;
                }
            }
            return value;
        }

        /// <summary>
        /// Truncates the value of the element or attribute specified by the path to fit
        /// within the character restraints defined in the <see cref="MetaData"/> document.
        /// </summary>
        /// <param name="attributeName">Node name to set.</param>
        /// <param name="value">Value to assign to the node.</param>
        protected string TruncateIfNecessary(string attributeName, string value)
        {
            int maxLength = 0;
            // Same rule as TruncateAndLogIfNecessary, but nothing is logged.
            if (GetMaxFieldLength(attributeName, out maxLength))
            {
                if (value.Length > maxLength)
                    value = value.Remove(maxLength);
            }
            return value;
        }

        /// <summary>
        /// Helper method for the SetAttributeValueToTargetXml method that serves to interpret metadata and
        /// determine an attribute's maximum length.
        /// </summary>
        /// <param name="attributeXPath">Xpath expression holding name of attribute, not including "@" character.</param>
        /// <param name="maxLength">Out parameter that will contain the maximum field length, if it exists in the metadata (only valid if return value is TRUE).</param>
        /// <returns>
        /// TRUE if the field exists in the metadata and the maxLength has been filled in with the associated length,
        /// otherwise this method returns FALSE, indicating that the maxLength value should be ignored.
        /// </returns>
        private bool GetMaxFieldLength(string attributeXPath, out int maxLength)
        {
            bool bFieldExists = false;
            maxLength = 0;

            XmlElement root = _metaDataDoc.DocumentElement;
            // The path is relative to the entity node in the metadata; a field with no MaxLength
            // entry is never truncated.
            XmlNode oMaxLengthNode = root.SelectSingleNode(string.Format("/MetaData/{0}/{1}/@MaxLength", TargetEntityType, attributeXPath));
            if (oMaxLengthNode != null)
            {
                // Convert.ToInt32 throws if the metadata length is not a whole number.
                maxLength = System.Convert.ToInt32(oMaxLengthNode.Value);
                bFieldExists = true;
            }

            return bFieldExists;
        }

        /// <summary>
        /// Helper method for the two truncation methods that log a truncation event via the Simply 3.1 logging interfaces.
        /// </summary>
        /// <param name="origValue">The original value of the field before truncation took place.</param>
        /// <param name="resultValue">The truncated/modified value of the field after truncation took place.</param>
        /// <param name="targetXml">The STO change document.</param>
        /// <param name="attributeXPath">The xpath to the attribute in the STO change document.</param>
        /// <param name="fieldPrefix">Optional prefix to the attribute name.</param>
        protected void LogTruncation(string origValue, string resultValue, string targetXml, string attributeXPath, string fieldPrefix)
        {
            string fieldDescr = "";

            XmlDocument oTargetDoc = new XmlDocument();
            oTargetDoc.XmlResolver = null;
            oTargetDoc.LoadXml(targetXml);

            XmlElement targetRoot = oTargetDoc.DocumentElement;
            // The warning is written only when the record's root element has a Name attribute;
            // without it, truncation happens and nothing is logged.
            XmlNode oTargetNode = targetRoot.SelectSingleNode(string.Format("/{0}/@Name", TargetEntityType));

            XmlElement root = _metaDataDoc.DocumentElement;
            XmlNode oDescriptionNode = root.SelectSingleNode(string.Format("/MetaData/{0}/{1}/@Description", TargetEntityType, attributeXPath));
            if (oDescriptionNode != null)
            {
                fieldDescr = oDescriptionNode.Value;
                if (!string.IsNullOrEmpty(fieldPrefix))
                {
                    fieldDescr = fieldPrefix + fieldDescr;
                }
            }

            if (oTargetNode != null)
            {
                // An empty truncated value is shown with a placeholder text, so the log entry does
                // not end with a blank value.
                if (string.IsNullOrEmpty(resultValue))
                {
                    resultValue = Strings.TruncationLogEmptyResult;
                }
                Logger.Warn(
                    string.Format(Strings.TruncationLog,
                        fieldDescr.ToLower(),
                        TargetEntityType.ToLower(),
                        oTargetNode.Value,
                        origValue,
                        resultValue
                    )
                );
            }
        }

        /// <summary>
        /// Consumes an attribute (name and value) and returns an XML string that can be used by the desktops
        /// </summary>
        /// <param name="attributeName">String containing the name of the attribute</param>
        /// <param name="value">String containing the attribute's value</param>
        /// <returns>A string value that is an XML document use to represent a DataChange</returns>
        protected string CreateTargetXmlAttributeValue(string attributeName, string value)
        {
            //
            // Building out a DataChange object with one attribute
            // <Customer x=""/>
            //
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);

            // Only a start element is written; Close writes its end tag, giving a single
            // self-closing element with one attribute.
            xw.WriteStartElement(this.TargetEntityType);
            xw.WriteAttributeString(attributeName, value);
            xw.Flush();
            xw.Close();

            return sw.ToString();
        }
        #endregion

        #region GetChanges methods
        /// <summary>
        /// Gets created or updated records from
        /// the desktop. Insures consistency among target/desktop connectors.
        /// </summary>
        /// <param name="lastToken">The last timestamp returned by a GetChanges operation by an MAC (microsoft addin connector).</param>
        /// <returns>A <see cref="ERPDataList"/> object that contains the created or updated records.</returns>
        /// <seealso cref="GetCreatedAndUpdated"/>
        public virtual ERPDataList GetChanges(string lastToken)
        {
            Logger.Debug(string.Format("Sage.STO.WebServices.DataObjects.SageStoDataWrapper.GetChanges({0})",
                lastToken));
            try
            {
                ERPDataList erpTargetList = new ERPDataList(TargetEntityType);
                ERPDataList createdTargetList = GetCreatedAndUpdated(lastToken);
                // Results are copied into a new list typed with this wrapper's entity type, so the
                // list type does not depend on what the subclass returns.
                erpTargetList.DataList.AddRange(createdTargetList.DataList);

                // Sort uses the default comparer of the list's items; if they cannot be compared,
                // it throws.
                erpTargetList.DataList.Sort();

                // The end marker is copied from the subclass result, so the caller knows whether
                // more pages are left.
                erpTargetList.AtEnd = createdTargetList.AtEnd;
                Logger.Debug("Sage.STO.WebServices.DataObjects.SageStoDataWrapper.GetChanges complete.");

                return erpTargetList;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format(Resources.Strings.GetChangesError, ex.Message), ex);
                // throw ex resets the stack trace to this line; the original trace is only in the
                // error log written above.
                throw ex;
            }
        }
        #endregion
    }
}
