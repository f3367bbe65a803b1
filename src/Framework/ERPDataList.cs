using System.Collections.Generic;

namespace Sage.STO.WebServices.Framework
{
    /// <summary>
    /// The records of one entity type read back by GetChanges. A new list is at its end until a
    /// reader says that more pages are left.
    /// </summary>
    public class ERPDataList
    {
        private List<ERPData> dataList = new List<ERPData>();

        /// <param name="entityType">The type of the records that the list holds.</param>
        public ERPDataList(string entityType)
        {
            AtEnd = true;
        }

        public bool AtEnd { get; set; }

        public List<ERPData> DataList
        {
            get { return dataList; }
        }
    }
}
