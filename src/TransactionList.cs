using System.Collections.Generic;
			
namespace Sage.STO.WebServices.DataObjects
{

    /// <summary>
    /// Represents a list of add/edit/delete transactions to perform in a single batch.
    /// </summary>
    public class TransactionList
    {
        /// <summary>
        /// Backing member to contain the actual list of transactions that make up the this list.
        /// </summary>
        private List<DataChange> transactionsList;
        
        
        /// <summary>
        /// Constructor that initializes the collection of transactions that are represented by this list.
        /// </summary>
        public TransactionList()
        {
            // The list starts empty, so callers can add changes at once and never see null.
            transactionsList = new List<DataChange>();
        }


        /// <summary>
        /// Represents the list of data changes that are to be processed by a library.
        /// </summary>
        public List<DataChange> TransactionsList
        {
            get { return transactionsList; }
        }
    }
}
