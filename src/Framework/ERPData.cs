using System;
using System.Collections.Generic;

namespace Sage.STO.WebServices.Framework
{
    /// <summary>
    /// One record read back from the back end. Records compare by the time in their token, oldest
    /// first; a token is DateTime.ToString() text of the current culture.
    /// </summary>
    public class ERPData : IComparable<ERPData>
    {
        private Dictionary<string, object> dataList = new Dictionary<string, object>();

        public ERPData()
        {
        }

        public ERPData(string token, ERPChangeTypeEnum changeType)
        {
            Token = token;
            ChangeType = changeType;
        }

        public string Token { get; set; }

        public ERPChangeTypeEnum ChangeType { get; set; }

        public Dictionary<string, object> DataList
        {
            get { return dataList; }
        }

        public int CompareTo(ERPData other)
        {
            return DateTime.Parse(Token).CompareTo(DateTime.Parse(other.Token));
        }
    }
}
