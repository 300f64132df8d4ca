using System;
using Obrotro.Health.DataAccess;
using System.Management;

namespace Obrotro.Health.DataProviders
{
    /// <summary>
    ///  A collection that returns information about the version of the OS and bitness
    /// </summary>
    public class SystemInfoDataProvider : BaseDataProvider
    {
        public String OSVersion { get; private set; }
        public String OSCaption { get; private set; }
        public String OSArchitecture { get; private set; }
        /// <summary>
        /// Read live on each access from DNS, not from the management query, so it can differ from
        /// the machine name used elsewhere.
        /// </summary>
        public string OSHostName { get { return System.Net.Dns.GetHostName(); } }

        public SystemInfoDataProvider()
        {
            // assign class name for the data objects
            Name = "SystemInfo";

            // add them to our list of queries
            AddWMIQuery(new WMIQuery(GetType(), "Win32_OperatingSystem", "root\\CIMV2"));

        }

        public override void InitProvider()
        {
            base.InitProvider();
        }

        /// <summary>
        /// Processes a given dataObject and stores it internally
        /// </summary>
        protected override void ProcessWMIObject(BaseDataObject wmiObject, WMIQuery wmiQuery)
        {
            base.ProcessWMIObject(wmiObject, wmiQuery);

            if (wmiObject == null)
            {
                return;
            }
            if (wmiQuery == null)
            {
                return;
            }

            string strClassName = wmiQuery.ClassName;

            // do operating system wmi class 
            if (strClassName == "Win32_OperatingSystem")
            {
                OSVersion = BaseDataObject.GetPropertyDataString(wmiObject, "Version", string.Empty);
                OSCaption = BaseDataObject.GetPropertyDataString(wmiObject, "Caption", string.Empty);
                OSArchitecture = BaseDataObject.GetPropertyDataString(wmiObject, "OSArchitecture", string.Empty);

                // Stop the WMI Query for Win32_OperatingSystem, since it's no longer required.
                StopWMIQuery(wmiQuery.ClassName);
            }
        }
    }
}
