using Sage.STO.WebServices.Framework;

namespace Sage.STO.WebServices.DataObjects
{
    /// <summary>
    /// Container class for defining common constants for INTERNAL (to Simply Accounting DesktopConnector) address attribute names.
    /// </summary>
    /// <remarks>
    /// See the Simply Accounting MetaData XML document for the real definitions of the attribute names used in this class. This class
    /// serves as an alias to the XML document MetaData values.
    /// </remarks>
    public class Address
    {
        #region Members

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds the primary key of the record to which the address belongs.
        /// </summary>
        public static string CHANGE_PRIMARYKEY = "ID";

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Indicates that this address is the primary (i.e. default) address for the document.
        /// </summary>
        public const string CHANGE_PRIMARYADDRESS = "PrimaryAddress";
        
        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds the type of this address record.
        /// </summary>
        public const string CHANGE_ADDRESSTYPE = "Type";
        
        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds the value of the first line of an address.
        /// </summary>
        public static string CHANGE_ADDRESS1 = "AddressLine1";
        
        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds the value of the second line of an address.
        /// </summary>
        public static string CHANGE_ADDRESS2 = "AddressLine2";
        
        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds the value of the third line of an address.
        /// </summary>
        public static string CHANGE_ADDRESS3 = "AddressLine3";
        
        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds the value of the fourth line of an address.
        /// </summary>
        public static string CHANGE_ADDRESS4 = "AddressLine4";
        
        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds an address' country name.
        /// </summary>
        public static string CHANGE_ADDRESSCOUNTRY = "AddressCountry";
        
        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds the postal code of an address.
        /// </summary>
        public static string CHANGE_ADDRESSPOSTCODE = "AddressPostCode";
        
        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds the city value for an address.
        /// </summary>
        public static string CHANGE_ADDRESSCITY = "AddressCity";
        
        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Holds the state and/or province value for an address.
        /// </summary>
        public static string CHANGE_ADDRESSSTATE = "AddressState";

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Attribute name of the first address line.
        /// </summary>
        public const string ADDRESS1 = "Address1";

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Attribute name of the second address line.
        /// </summary>
        public const string ADDRESS2 = "Address2";

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Attribute name of the third address line.
        /// </summary>
        public const string ADDRESS3 = "Address3";

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Attribute name of the fourth address line.
        /// </summary>
        public const string ADDRESS4 = "Address4";

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Attribute name of the city.
        /// </summary>
        public const string CITY = "City";

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Attribute name of the state and/or province.
        /// </summary>
        public const string STATE = "State";

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Attribute name of the postal code.
        /// </summary>
        public const string POSTAL_CODE = "PostalCode";

        /// <summary>
        /// INTERNAL (TO STO CONNECTORS) Attribute name of the country.
        /// </summary>
        public const string COUNTRY = "Country";

        #endregion Members
    }
}
