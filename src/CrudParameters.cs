/*
 * Carries a foreign identifier and a primary person identifier as a pair of plain string
 * properties, with no validation.
 */
namespace Sage.STO.WebServices.DataObjects
{
    public class CrudParameters
    {
        string _foreignId;
        string _primaryPersonId;
        
        public string ForeignId
        {
            get
            {
                return _foreignId;
            }
            set
            {
                _foreignId = value;
            }
        }
        public string PrimaryPersonId
        {
            get
            {
                return _primaryPersonId;
            }
            set
            {
                _primaryPersonId = value;
            }
        }

        /// <summary>
        /// Both values start as empty strings rather than null, so reading them before assignment
        /// gives empty text.
        /// </summary>
        public CrudParameters()
        {
            _foreignId = string.Empty;
            _primaryPersonId = string.Empty;
        }

        /// <summary>
        /// Values are stored exactly as given, so a null argument stays null.
        /// </summary>
        public CrudParameters(string foreignId, string primaryPersonId)
        {
            _foreignId = foreignId;
            _primaryPersonId = primaryPersonId;
        }
        
    }


}
