/*
 * Reads a session record from a WMI class in the obrotro hdx namespace and copies its fields into
 * properties. It then finds the session's protocol through a static delegate. The delegate starts
 * as GetSessionProtocol, which asks Terminal Services for the client protocol. When that reports
 * console or nothing, it asks the WF API for the active protocol instead. Derived properties
 * classify the session as seamless or desktop from its application names and format those names as
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obrotro.Health.DataAccess;
using System.Management;
using System.Runtime.InteropServices;
using Obrotro.Health.Utilities;
using System.Reflection;

namespace Obrotro.Health.DataProviders
{
    public enum ICASessionType { Desktop, Seamless };
    /// <summary>
    /// Console, ICA and RDP are 0, 1 and 2, matching the raw byte read in GetSessionProtocol.
    /// UNKNOWN is -1, which that byte cannot produce.
    /// </summary>
    public enum WtsProtocolType { WTS_PROTOCOL_TYPE_CONSOLE, WTS_PROTOCOL_TYPE_ICA, WTS_PROTOCOL_TYPE_RDP, WTS_PROTOCOL_TYPE_UNKNOWN = -1 };

    public class SessionDataProvider : BaseDataProvider
    {
        public delegate WtsProtocolType Delegate_GetSessionProtocolMethod(uint sessionId);
        /// <summary>
        /// Shared by all instances and assignable by any code. ProcessWMIObject invokes it
        /// directly, so it must not be null.
        /// </summary>
        public static Delegate_GetSessionProtocolMethod GetSessionProtocolMethod;

        public UInt32 SessionID { get; private set; }
        public string SessionName { get; private set; }
        public int SessionState { get; private set; }
        public string ClientName { get; private set; }
        public string PublishedName { get; private set; }
        public WtsProtocolType ProtocolType { get; private set; }
        public ICASessionType ICASessionType
        {
            get
            {
                // Seamless only when the first name is non-blank after trimming. For example, ["
                // ", "App"] is Desktop, and null or empty lists are Desktop too.
                if (AppNames != null && AppNames.Count > 0 && AppNames[0].Trim() != "")
                    return Obrotro.Health.DataProviders.ICASessionType.Seamless;
                return Obrotro.Health.DataProviders.ICASessionType.Desktop;
            }
        }

        public List<string> AppNames { get; private set; }

        public string AppNamesString
        {
            get
            {
                // Null gives the literal text "null" and an empty list gives "". For example,
                // ["A", "B"] gives "A, B".
                if (AppNames == null)
                {
                    return "null";
                }
                if (AppNames.Count == 0)
                {
                    return string.Empty;
                }

                StringBuilder sb = new StringBuilder(AppNames[0]);
                for (int count = 1; count < AppNames.Count; count++)
                {
                    sb.Append(", ");
                    sb.Append(AppNames[count]);
                }
                return sb.ToString();
            }
        }

        public bool IsICASession
        {
            get
            {
                return ProtocolType == WtsProtocolType.WTS_PROTOCOL_TYPE_ICA;
            }
        }

        static SessionDataProvider()
        {
            // Runs before the type is first used, so the delegate is set before any record is
            // processed.
            GetSessionProtocolMethod = GetSessionProtocol;
        }

        public SessionDataProvider()
        {
            // assign class name for the data objects
            Name = "Sessions";

            WMIQuery wmiSessions = new WMIQuery(GetType(), "Obrotro_Sessions", "root\\obrotro\\hdx");
            wmiSessions.AddSessionWhereClause = true;

            // add them to our list of queries
            AddWMIQuery(wmiSessions);
        }

        public override void InitProvider()
        {
            base.InitProvider();
        }

        protected override void ProcessWMIObject(BaseDataObject wmiObject, WMIQuery wmiQuery)
        {
            // Base processing runs first, even when either argument is null.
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

            // do obrotro sessions wmi class 
            if (strClassName == "Obrotro_Sessions")
            {
                // Missing properties fall back to defaults: SessionID 0, State -1, and empty
                // strings.
                SessionID = BaseDataObject.GetPropertyDataUInt(wmiObject, "SessionID", 0);
                SessionName = BaseDataObject.GetPropertyDataString(wmiObject, "StationName", string.Empty);
                ClientName = BaseDataObject.GetPropertyDataString(wmiObject, "ClientName", string.Empty);
                SessionState = BaseDataObject.GetPropertyDataInt(wmiObject, "State", -1);
                PublishedName = BaseDataObject.GetPropertyDataString(wmiObject, "PublishedName", string.Empty);
                AppNames = BaseDataObject.GetPropertyDataStringList(wmiObject, "AppNames");

                // Called after SessionID is assigned, so it uses this record's ID. Each processed
                // record triggers a fresh Windows query.
                ProtocolType = GetSessionProtocolMethod(SessionID);
            }
        }

        /// <summary>
        /// Retrieves the Protocol for a given sessionID.
        /// </summary>
        public static WtsProtocolType GetSessionProtocol(uint sessionId)
        {
            Logger.TraceEntry("GetSessionProtocol");
            
            // Stays UNKNOWN if the WTS query fails or returns zero bytes, which leads to the WF
            // fallback below.
            WtsProtocolType sessionType = WtsProtocolType.WTS_PROTOCOL_TYPE_UNKNOWN;
            IntPtr protocolTypePtr = IntPtr.Zero;
            uint returnedBytes = 0;

            try
            {
                // IntPtr.Zero is the current-server handle. The buffer WTS allocates is released
                // in the finally block.
                if (Obrotro.Health.Utilities.Win32API.Wts32API.WTSQuerySessionInformation(IntPtr.Zero, (int)sessionId, Obrotro.Health.Utilities.Win32API.WTS_INFO_CLASS.WTSClientProtocolType, out protocolTypePtr, out returnedBytes) && (returnedBytes != 0))
                {
                    // Only the first byte is read and cast to the enum.
                    sessionType = (WtsProtocolType)Marshal.ReadByte(protocolTypePtr);
                }
                
                // WF results ICA, RDP and none (mapped to console) replace the WTS value. Any
                // other WF_PROTOCOL leaves the value unchanged.
                if ((sessionType == WtsProtocolType.WTS_PROTOCOL_TYPE_CONSOLE) || (sessionType == WtsProtocolType.WTS_PROTOCOL_TYPE_UNKNOWN))
                {
                    CtxWfApiLibrary ctxWfApiLibrary = new CtxWfApiLibrary();
                    WF_PROTOCOL activeProtocol = ctxWfApiLibrary.WFGetActiveProtocol((int)sessionId);
                    switch (activeProtocol)
                    {
                        case WF_PROTOCOL.WFProtocolICA:
                            sessionType = WtsProtocolType.WTS_PROTOCOL_TYPE_ICA;
                            break;
                        case WF_PROTOCOL.WFProtocolRDP:
                            sessionType = WtsProtocolType.WTS_PROTOCOL_TYPE_RDP;
                            break;
                        case WF_PROTOCOL.WFProtocolNone:
                            sessionType = WtsProtocolType.WTS_PROTOCOL_TYPE_CONSOLE;
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                // After logging, the method returns whatever sessionType held when the exception
                // was raised.
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Error occurred while trying to determine session type.", ex, true, true);
            }
            finally
            {
                // free any allocations
                if (protocolTypePtr != IntPtr.Zero)
                {
                    Obrotro.Health.Utilities.Win32API.Wts32API.WTSFreeMemory(protocolTypePtr);
                }
            }
            Logger.TraceExit("GetSessionProtocol");
            return sessionType;

        }

        /// <summary>
        /// Gets the protocol name associated with the enum
        /// </summary>
        /// <param name="sessionType"></param>
        /// <returns></returns>
        public string GetSessionProtocolName(WtsProtocolType sessionType)
        {
            // Values other than the four named members give an empty string.
            string strSessionType = string.Empty;
            switch (sessionType)
            {
                case WtsProtocolType.WTS_PROTOCOL_TYPE_CONSOLE:
                    strSessionType = "Console";
                    break;
                case WtsProtocolType.WTS_PROTOCOL_TYPE_ICA:
                    strSessionType = "ICA";
                    break;
                case WtsProtocolType.WTS_PROTOCOL_TYPE_RDP:
                    strSessionType = "RDP";
                    break;
                case WtsProtocolType.WTS_PROTOCOL_TYPE_UNKNOWN:
                    strSessionType = "Unknown";
                    break;
            }
            return strSessionType;
        }


    }
}
