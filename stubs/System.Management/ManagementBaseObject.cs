// Stand-in for .NET's System.Management (WMI): one result instance of a query, holding its properties by name.
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>A property's value; a property the instance does not hold throws, as WMI does.</summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                if (propertyName == null || !properties.TryGetValue(propertyName, out value))
                {
                    throw new ArgumentException("Not found", propertyName);
                }
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties)
            : base(properties)
        {
        }
    }
}
