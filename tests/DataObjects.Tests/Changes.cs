using System.Collections.Generic;
using Sage.STO.WebServices.DataObjects;
using Sage.STO.WebServices.Framework;

namespace DataObjects.Tests
{
    /// <summary>
    /// Builds change sets as callers do, and reads back what the back end holds.
    /// </summary>
    static class Changes
    {
        public static DataChange Change(string entity, ERPTransactionActionEnum action, params object[] values)
        {
            DataChange change = new DataChange(entity, action);
            for (int i = 0; i < values.Length; i += 2)
            {
                change.ChangeList.Add((string)values[i], values[i + 1]);
            }
            return change;
        }

        /// <summary>
        /// Wraps the items in the list of one group change, e.g. "phones" holding its "phone" items.
        /// </summary>
        public static List<DataChange> Group(string entity, string itemKey, params DataChange[] items)
        {
            return new List<DataChange> { Change(entity, ERPTransactionActionEnum.Update, itemKey, new List<DataChange>(items)) };
        }

        public static List<ERPData> ReadBack(Companies companies)
        {
            return companies.GetChanges(SageStoDataWrapper.FIRSTTOKEN).DataList;
        }

        public static List<ERPData> Items(ERPData data, string key)
        {
            return (List<ERPData>)data.DataList[key];
        }

        public static ERPData Item(ERPData data, string key, string field, string value)
        {
            return Items(data, key).Find(item => value.Equals(item.DataList[field]));
        }
    }
}
