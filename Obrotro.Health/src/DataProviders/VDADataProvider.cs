/*
 * Gathers installed product details from three WMI classes. One class supplies an XML manifest,
 * which LoadVDAComponentsFromXML turns into name and version pairs plus a product version. The two
 * product classes supply a version and install directory when they report Supported. Version and
 * InstallDir keep the first non-empty value from whichever source is processed first. After
 * handling its class's record, ProcessWMIObject stops that query.
 */
using System;
using System.Collections.Generic;
using Obrotro.Health.DataAccess;
using System.Xml;
using Obrotro.Health.Utilities;
using System.Reflection;

namespace Obrotro.Health.DataProviders
{
    public class ComponentInfo : IEquatable<ComponentInfo>
    {
        private string _Name;
        private string _Version;

        public ComponentInfo(string name, string version)
        {
            _Name = name;
            _Version = version;
        }
        public string Name
        {
            get { return _Name; }
        }

        public string Version
        {
            get { return _Version; }
        }

        /// <summary>
        /// Compares Name only, so entries with equal names and different versions count as equal in
        /// List.Contains or IndexOf.
        /// </summary>
        public bool Equals(ComponentInfo obj)
        {
            if (obj == null)
            {
                return false;
            }
            return obj.Name == Name;
        }
    }

    /// <summary>
    /// Data provider for getting VDA information.
    /// </summary>
    public class VDADataProvider : BaseDataProvider
    {
        private string mVersion;

        public string Version
        {
            get { return mVersion; }
            private set { mVersion = value; }
        }
        public string InstallDir { get; private set; }

        public List<ComponentInfo> Components { get { return mComponents; } }
        /// <summary>
        /// This same list instance is returned by Components; LoadVDAComponentsFromXML clears and
        /// refills it in place.
        /// </summary>
        private List<ComponentInfo> mComponents = new List<ComponentInfo>();

        public VDADataProvider()
        {
            // assign class name for the data objects
            Name = "VDA";

            // add them to our list of queries
            AddWMIQuery(new WMIQuery(GetType(), "ObrotroVersionInformation", "root\\obrotro\\vdaparameters"));
            AddWMIQuery(new WMIQuery(GetType(), "Obrotro_XenDesktop", "root\\obrotro\\hdx"));
            // Both product classes go through the same branch of ProcessWMIObject.
            AddWMIQuery(new WMIQuery(GetType(), "Obrotro_XenApp", "root\\obrotro\\hdx"));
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
            
            if (strClassName == "ObrotroVersionInformation")
            {
                string xml = BaseDataObject.GetPropertyDataString(wmiObject, "VdaVersionInformationXml", "");
                LoadVDAComponentsFromXML(xml);
                // Not reached when the XML is null or empty, because LoadVDAComponentsFromXML
                // throws before its try block and the exception leaves this method.
                StopWMIQuery(wmiQuery.ClassName);
            }

            // Check XenApp or XenDeskTop Machines
            else if (strClassName == "Obrotro_XenApp" || strClassName == "Obrotro_XenDesktop")
            {
                // Fields are read only when Supported is true; a missing Supported property counts
                // as false.
                if (BaseDataObject.GetPropertyData<bool>(wmiObject, "Supported", false))
                {
                    // The first non-empty value wins, whether it came from the XML manifest or the
                    // other product class.
                    if (string.IsNullOrEmpty(mVersion))
                    {
                        mVersion = BaseDataObject.GetPropertyDataString(wmiObject, "Version", string.Empty);
                    }
                    if (string.IsNullOrEmpty(InstallDir))
                    {
                        InstallDir = BaseDataObject.GetPropertyDataString(wmiObject, "Registry_InstallDir", string.Empty);
                    }
                }
                // Stopped whether or not the class reported Supported.
                StopWMIQuery(wmiQuery.ClassName);
            }
        }


        /// <summary>
        /// Load the individual components and their versions:
        /// </summary>
        private void LoadVDAComponentsFromXML(string vdaVersionInformation)
        {
            if (string.IsNullOrEmpty(vdaVersionInformation))
            {
                // Thrown outside the try below, so it reaches the caller instead of being logged.
                throw new ArgumentNullException("vdaVersionInformation");
            }
            
            XmlDocument xmlManifest = new XmlDocument();
            // With no resolver, DTDs or external entities named in the manifest are not fetched.
            xmlManifest.XmlResolver = null;

            try
            {
                xmlManifest.LoadXml(vdaVersionInformation);

                XmlNode node = xmlManifest;
                if (node != null)
                {
                    // Nodes are found by position, not by name. The document's first child, its
                    // first child, and that node's first child are taken as the root, product and
                    // components nodes.
                    XmlNode rootNode = node.ChildNodes.Item(0);
                    if (rootNode.HasChildNodes)
                    {
                        XmlNode productNode = rootNode.ChildNodes.Item(0);
                        if (productNode.HasChildNodes)
                        {
                            XmlNode componentsNode = productNode.ChildNodes.Item(0);
                            if (componentsNode.HasChildNodes)
                            {
                                // Cleared only when a components node with children exists, so a
                                // manifest without one keeps the previous list.
                                mComponents.Clear();
                                foreach (XmlNode childNode in componentsNode.ChildNodes)
                                {
                                    string name = "";
                                    string ver = "";
                                    // Reads only Name and VersionNumber; a missing one stays "",
                                    // and the entry is still added. For example, Name Alpha with
                                    // VersionNumber 1.2 gives ("Alpha", "1.2").
                                    foreach (XmlNode components in childNode.ChildNodes)
                                    {
                                        switch (components.Name)
                                        {
                                            case "Name":
                                                name = components.InnerText;
                                                break;
                                            case "VersionNumber":
                                                ver = components.InnerText;
                                                break;
                                        }
                                    }
                                    mComponents.Add(new ComponentInfo(name, ver));
                                }
                            }
                        }

                        // And go through the children looking for getting XenApp/Desktop version at the same time
                        foreach (XmlNode childNode in productNode.ChildNodes)
                        {
                            // Takes the first direct child of the product node named
                            // VersionNumber, then stops looking whether or not the value was used.
                            if (!string.IsNullOrEmpty(childNode.Name) && childNode.Name.Equals("VersionNumber"))
                            {
                                if (!string.IsNullOrEmpty(mVersion)) break; // Do not overwrite version, if it has been already set by wmi counter
                                mVersion = childNode.InnerText;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed XML and other errors are logged, not rethrown. Components added before
                // the error stay in the list.
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Error loading versions: ", ex, true, false);
            }
        }

    }
}
