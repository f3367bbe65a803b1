using System.Collections.Generic;

namespace Sage.STO.WebServices.Framework
{
    /// <summary>
    /// Reads named values from a change list.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Returns the value stored under the name, or null when the name is absent.
        /// </summary>
        public static object GetNamedValue(string name, Dictionary<string, object> values)
        {
            object value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Returns the text of the value stored under the name, or the default when it is absent or null.
        /// </summary>
        public static string GetNamedValue(string name, Dictionary<string, object> values, string defaultValue)
        {
            object value = GetNamedValue(name, values);
            return value != null ? value.ToString() : defaultValue;
        }
    }
}
