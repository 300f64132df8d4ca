using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Reflection;

using Obrotro.Health.Utilities;

namespace Obrotro.Health.api
{
    /// <summary>
    /// Runs one WQL query ("SELECT properties FROM class WHERE condition") in a WMI namespace
    /// </summary>
    public class WMIAccessor
    {
        private string mNamespace;
        private string mQuery;

        public WMIAccessor(string wmiNamespace, string className, string whereCondition)
            : this(wmiNamespace, className, whereCondition, null)
        {
        }

        /// <param name="selectedProperties">comma separated property names; null selects all</param>
        public WMIAccessor(string wmiNamespace, string className, string whereCondition, string selectedProperties)
        {
            mNamespace = wmiNamespace;
            mQuery = string.Format("SELECT {0} FROM {1}", string.IsNullOrEmpty(selectedProperties) ? "*" : selectedProperties, className);
            if (!string.IsNullOrEmpty(whereCondition))
            {
                mQuery += " WHERE " + whereCondition;
            }
        }

        /// <summary>
        /// Runs the query. A query that fails is logged and gives no rows.
        /// </summary>
        public List<ManagementObject> QueryObjects()
        {
            var objects = new List<ManagementObject>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(mNamespace, mQuery))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        objects.Add(mo);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, string.Format("WMI query failed: {0} {1}", mNamespace, mQuery), ex, false, false);
            }
            return objects;
        }

        /// <summary>
        /// Converts a property's value to T; a missing value gives defaultValue, or T's default.
        /// </summary>
        public static T GetPropertyData<T>(ManagementBaseObject wmiObject, string propertyName, object defaultValue = null)
        {
            object value = wmiObject[propertyName];
            if (value == null)
            {
                return defaultValue == null ? default(T) : (T)defaultValue;
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Machine data read once from WMI
    /// </summary>
    public class WMIData
    {
        public static WMIData Instance { get; } = new WMIData();

        /// <summary>
        /// Version of the operating system (Win32_OperatingSystem)
        /// </summary>
        public string OSVersion { get; private set; }

        private WMIData()
        {
            var os = new WMIAccessor("root\\CIMV2", "Win32_OperatingSystem", null, "Version").QueryObjects();
            OSVersion = os.Count > 0 ? WMIAccessor.GetPropertyData<string>(os[0], "Version") : string.Empty;
        }
    }
}
