using System.Collections.Generic;

using Sage.STO.WebServices.Framework;
            
namespace Sage.STO.WebServices.DataObjects
{
    /// <summary>
    /// Encapsulates a request to add, edit, or delete a document.
    /// </summary>
    public class DataChange
    {
		/// <summary>
		/// The type of operation represented by this change.
		/// </summary>
		protected ERPTransactionActionEnum _changeType;

        /// <summary>
        /// A list of items to be added, deleted, or updated.
        /// </summary>
		protected Dictionary<string, object> _changeList = new Dictionary<string, object>();

		/// <summary>
		/// The type of entity that is involved in this change.
		/// </summary>
		protected string _entityName = string.Empty;

		/// <summary>
		/// Constructor that specifies the entity to affect and the type of operation.
		/// </summary>
		/// <param name="entityName">The type of entity to affect (i.e. Address, Target, etc)</param>
		/// <param name="changeType">The type of operation that is being requested. See <see cref="ERPTransactionActionEnum"> for a list of values</param>
		public DataChange(string entityName, ERPTransactionActionEnum changeType)
		{
			// The entity name is kept as given and is not normalized; the processing methods
			// compare it in lower case.
			_entityName = entityName;
			_changeType = changeType;
        }

        /// <summary>
        /// Contains a dictionary of key/value pairs reprenting the items that need to be manipulated by this change operation.
        /// </summary>
        public Dictionary<string, object> ChangeList
        {
            get { return _changeList; }
        }

		/// <summary>
		/// Specifies the type of change to be performed on the target entity. See <see cref="ERPTransactionActionEnum"> for a list of values.
		/// </summary>
        public ERPTransactionActionEnum ChangeType
        {
            get { return _changeType; }
        }

		/// <summary>
		/// Contains the type of entity that is to be manipulated by this change operation.
		/// </summary>
		public string Entity
		{
			get { return _entityName; }
		}

		/// <summary>
		/// If present, contains a value that should be mapped to a field in the target system
		/// that will allow MACs to identify which records the caller created and which records the user created in the
		/// target system.
		/// </summary>
        public string ForeignID
        {
            get
            {
                // The list is created at construction and never replaced, so this branch is only a
                // guard; a missing key also yields an empty string.
                if (ChangeList == null)
                {
                    return string.Empty;
                }
                else
                {
                    if (!ChangeList.ContainsKey(SageStoDataWrapper.CHANGES_FOREIGNID))
                    {
                        return string.Empty;
                    }
                    else
                    {
                        // A key that is present but holds null also yields an empty string, so
                        // callers never receive null from this property.
                        if (ChangeList[SageStoDataWrapper.CHANGES_FOREIGNID] == null)
                        {
                            return string.Empty;
                        }
                        else
                        {
                            // Any stored object is turned into text with ToString, so a non-string
                            // value is returned in its string form.
                            return ChangeList[SageStoDataWrapper.CHANGES_FOREIGNID].ToString();
                        }
                    }
                }
            }
        }

		/// <summary>
		/// If present, contains the value that is used by MACs in RequestChanges responses to identify unique documents
		/// created by the infrastructure. When performing a RequestChanges, the caller should compare this foreign ID value with the
		/// result of the ForeignID property of a <see cref="ERPData"> result to determine if the returned result is a record that
		/// the captive system created or if it was a document created in a user interface directly. If it was created by the
		/// captive system it can be identified on the <see cref="ERPDataList"> result by its <see cref="ERPData.ForeignID"> value.
		/// </summary>
		public string LocalID
		{
			get
			{
				// Same rules as ForeignID: no list, no key or a null value all give an empty
				// string rather than null.
				if (ChangeList == null)
				{
					return string.Empty;
				}
				else
				{
					if (!ChangeList.ContainsKey(SageStoDataWrapper.CHANGES_LOCALID))
					{
						return string.Empty;
					}
					else
					{
						if (ChangeList[SageStoDataWrapper.CHANGES_LOCALID] == null)
						{
							return string.Empty;
						}
						else
						{
							// DeleteAddress expects this value to be a GUID, one separator
							// character, then the address type.
							return ChangeList[SageStoDataWrapper.CHANGES_LOCALID].ToString();
						}
					}
				}
			}
		}
    }
}
