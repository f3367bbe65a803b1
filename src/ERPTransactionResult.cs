/*
 * Holds the outcome of one ERP transaction step: a status, an action, the entity name, a message,
 * and both a foreign and an ERP identifier, each as a read-write property. Results can nest. Each
 * result keeps an ordered list of child results, filled through AddSubResult and read back as an
 * array snapshot, so a caller can build a tree describing a transaction and its parts.
 */
using System;
using System.Collections.Generic;

namespace Sage.STO.WebServices.DataObjects
{
	/// <summary>
    /// Defines the ERP Transaction Result entity.
    /// </summary>
    public class ERPTransactionResult
    {
        private Framework.ERPTransactionStatusEnum transactionStatus;
        private string entityName;
        private string messageField;
        private Framework.ERPTransactionActionEnum transactionAction;
        private string foreignID;
        private string erpID;

        /// <summary>
        /// Created with the object, so sub-results can be added at once; each entry may hold its
        /// own sub-results, which forms a tree.
        /// </summary>
        private List<ERPTransactionResult> subResults = new List<ERPTransactionResult>();

        public Framework.ERPTransactionStatusEnum Status
        {
            get
            {
                return this.transactionStatus;
            }
            set
            {
                this.transactionStatus = value;
            }
        }

        public string Name
        {
            get
            {
                return this.entityName;
            }
            set
            {
                this.entityName = value;
            }
        }

        public string Message
        {
            get
            {
                return this.messageField;
            }
            set
            {
                this.messageField = value;
            }
        }

        public Framework.ERPTransactionActionEnum Action
        {
            get
            {
                return this.transactionAction;
            }
            set
            {
                this.transactionAction = value;
            }
        }

        public string ForeignID
        {
            get
            {
                return this.foreignID;
            }
            set
            {
                this.foreignID = value;
            }
        }

        public string ERPID
        {
            get
            {
                return this.erpID;
            }
            set
            {
                this.erpID = value;
            }
        }

        /// <summary>
        /// Appends in call order with no checks, so a null entry or the same result added twice are
        /// both stored.
        /// </summary>
        public void AddSubResult(ERPTransactionResult result)
        {
            this.subResults.Add(result);
        }

        /// <summary>
        /// Returns a new array on each call. Changing that array leaves the list alone, though the
        /// result objects in it are shared.
        /// </summary>
        public ERPTransactionResult[] GetSubResults()
        {
            return this.subResults.ToArray();
        }

        public bool HasSubResults
        {
            get
            {
                return this.subResults.Count > 0;
            }
        }
    }
}
