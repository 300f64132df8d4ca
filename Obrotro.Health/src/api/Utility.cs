/*
 * Static helpers that describe the current Windows session and the agent installation.
 * CheckForPrerequisites fills the static session properties from the session's registry key and
 * from protocol detection, then decides whether CQI may run. LogSessionInformation, the seamless
 * checks and mICASessionType read those properties, so they must run after it to report anything
 * useful. GetSessionProtocol asks the Terminal Services API first and falls back to the WF API.
 * The remaining methods handle the CSV data file, including renaming it by size and pruning
 * renamed copies, as well as notification logging and version parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using Obrotro.Health.Common;
using Obrotro.Health.DataAccess;
using Obrotro.Health.Utilities;

using Microsoft.Win32;

namespace Obrotro.Health.api
{
    public class Utility
    {
        /// <summary>
        /// Set by getAssembly; null until it is called.
        /// </summary>
        public static Assembly assembly { get; private set; }
        public static string mAssemblyName { get; private set; }
        public static string mAssemblyFileVersion { get; private set; }

        /// <summary>
        /// Session ID of this process, recorded by CheckForPrerequisites.
        /// </summary>
        public static int SessionID { get; private set; }
        public static string ClientName { get; private set; }
        public static string ClientAddress { get; private set; }
        
        public static Version ClientVersion { get; private set; }

        // 0 for Active, otherwise Inactive.
        public static int CurrentSessionState { get; private set; }
        /// <summary>
        /// Names from the session's AppName value, null when that value is absent; a non-blank
        /// first entry makes the session seamless.
        /// </summary>
        public static List<string> AppNames { get; private set; }

        public static string PublishedName { get; private set; }

        private static string mVersion;
        public static string Version
        {
            get
            {
                // The DisplayVersion value is cached once it has been read; while it reads as
                // null, the registry is queried again on each access.
                if (mVersion == null)
                {
                    mVersion = (string)getVDARegistryKey().GetValue("DisplayVersion");
                }
                return mVersion;
            }
        }
        /// <summary>
        /// Client product ID from the session key, cast to PlatformEnum; it keeps the enum default
        /// until CheckForPrerequisites reads it.
        /// </summary>
        private static PlatformEnum mPlatformId { get; set; }
        public static string Platform { get; private set; }

        /// <summary>
        /// Values 0 to 2 line up with the Windows WTSClientProtocolType numbers, so a raw byte can
        /// be cast to this enum; 99 marks an unknown protocol.
        /// </summary>
        public enum WtsProtocolType
        {
            WTS_PROTOCOL_TYPE_CONSOLE,
            WTS_PROTOCOL_TYPE_ICA,
            WTS_PROTOCOL_TYPE_RDP,
            WTS_PROTOCOL_TYPE_UNKNOWN = 99
        }

        public enum ICAType
        {
            Seamless,
            Desktop
        }

        /// <summary>
        /// Set by CheckForPrerequisites from GetSessionProtocol.
        /// </summary>
        public static WtsProtocolType ProtocolType { get; private set; }

        // seamless, desktop (session)
        private static ICAType mICASessionType
        {
            get
            {
                // Only the first entry counts, e.g. ["  ", "app"] yields Desktop; a null or empty
                // list also yields Desktop.
                if (AppNames != null && AppNames.Count > 0 && AppNames[0].Trim() != "")
                {
                    return ICAType.Seamless;
                }
                else
                {
                    return ICAType.Desktop;
                }
            }
        }

        public static string AppNamesString
        {
            get
            {
                // Returns the literal text "null" for a missing list and an empty string for an
                // empty one; otherwise the names are joined by a comma and a space, e.g. a and b
                // give "a, b".
                if (AppNames == null)
                {
                    return "null";
                }
                if (AppNames.Count == 0)
                {
                    return string.Empty;
                }
                StringBuilder sb = new StringBuilder(AppNames[0]);
                for (int i = 1; i < AppNames.Count; ++i)
                {
                    sb.Append(", ");
                    sb.Append(AppNames[i]);
                }
                return sb.ToString();
            }
        }

        public string OSCaption { get; private set; }
        public string OSArchitecture { get; private set; }
        /// <summary>
        /// Resolved again on every access through Dns.GetHostName.
        /// </summary>
        public static string OSHostName => System.Net.Dns.GetHostName();

        /// <summary>
        /// Records the calling program's assembly together with its name and file version.
        /// </summary>
        public static void getAssembly(Type classname)
        {
            assembly = classname.Assembly;
            mAssemblyName = StaticMethods.GetAssemblyName(assembly);
            mAssemblyFileVersion = StaticMethods.GetAssemblyFileVersion(assembly, ".EXE");
        }

        public static bool IsVDAInstalled()
        {
            // True only when the service ImagePath, with quotes removed, names an existing file; a
            // missing registry value gives an empty path and false.
            string brokerAgentServicePath = Utility.GetBrokerAgentServicePath();
            if (!string.IsNullOrEmpty(brokerAgentServicePath) && File.Exists(brokerAgentServicePath))
            {
                return File.Exists(brokerAgentServicePath);
            }
            else
            {
                return false;
            }
            
        }

        public static string GetBrokerAgentServicePath()
        {
            string path = string.Empty;
            object value = RegistryAccessor.GetValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\BrokerAgent", "ImagePath");
            if (value != null)
            {
                path = value.ToString();
            }
            // Every double quote anywhere in the value is removed, so a quoted path comes back
            // bare; an absent value gives an empty string.
            path = Regex.Replace(path, "\"", "");
            return path;
        }

        /// <summary>
        /// Evaluated again on each access, so every read repeats the native protocol query.
        /// </summary>
        public static bool IsICASession => GetSessionProtocol(getCurrentSessionId()) == WtsProtocolType.WTS_PROTOCOL_TYPE_ICA;

        public static int getCurrentSessionId()
        {
            // This is the session of the current process.
            return Process.GetCurrentProcess().SessionId;
        }

        public static WtsProtocolType GetSessionProtocol(int sessionId)
        {
            IntPtr retPtr = IntPtr.Zero;
            uint ret_size = 0;

            WtsProtocolType ret = WtsProtocolType.WTS_PROTOCOL_TYPE_UNKNOWN;
            bool success;
            
            try
            {
                // With a zero server handle WTSQuerySessionInformation queries the local server;
                // the buffer it returns is freed in the finally block.
                success = Win32API.Wts32API.WTSQuerySessionInformation
                            (IntPtr.Zero, sessionId, Win32API.WTS_INFO_CLASS.WTSClientProtocolType, out retPtr, out ret_size);
                // A failed call or an empty buffer leaves ret as UNKNOWN; otherwise only the first
                // byte of the buffer is read and cast.
                if (success == true && ret_size != 0)
                {
                    // WTSClientProtocolType enum numbering: WTS_PROTOCOL_TYPE_CONSOLE = 0, WTS_PROTOCOL_TYPE_ICA = 1, WTS_PROTOCOL_TYPE_RDP = 2
                    // The same as ours: 0 = console, 1 = ICA, 2 = RDP
                    ret = (WtsProtocolType)Marshal.ReadByte(retPtr);
                }

                // Fall back to the WF API when the protocol reads as console or is unknown
                if ((ret == WtsProtocolType.WTS_PROTOCOL_TYPE_CONSOLE) || (ret == WtsProtocolType.WTS_PROTOCOL_TYPE_UNKNOWN))
                {
                    // The WF API result replaces ret only for ICA, RDP or none; any other value
                    // keeps the WTS answer.
                    CtxWfApiLibrary wfApi = new CtxWfApiLibrary();
                    switch (wfApi.WFGetActiveProtocol(sessionId))
                    {
                        case WF_PROTOCOL.WFProtocolICA:
                            ret = WtsProtocolType.WTS_PROTOCOL_TYPE_ICA;
                            break;
                        case WF_PROTOCOL.WFProtocolRDP:
                            ret = WtsProtocolType.WTS_PROTOCOL_TYPE_RDP;
                            break;
                        case WF_PROTOCOL.WFProtocolNone:
                            ret = WtsProtocolType.WTS_PROTOCOL_TYPE_CONSOLE;
                            break;
                        default:
                            // keep the value as it is
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and whatever ret held at that point is returned, which is
                // UNKNOWN if nothing was read.
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Error occurred while trying to determine session type.", ex, true, true);
            }
            finally
            {
                if (retPtr != IntPtr.Zero)
                {
                    Win32API.Wts32API.WTSFreeMemory(retPtr);
                }
            }
            Logger.TraceExit("GetSessionProtocol");

            return ret;
        }

        public static string GetSessionProtocolName(WtsProtocolType sessionType)
        {
            // Values outside the four members, e.g. a cast 5, fall through every case and give an
            // empty string.
            String returnStr = String.Empty;
            switch (sessionType)
            {
                case WtsProtocolType.WTS_PROTOCOL_TYPE_CONSOLE:
                    returnStr = "Console";
                    break;
                case WtsProtocolType.WTS_PROTOCOL_TYPE_ICA:
                    returnStr = "ICA";
                    break;
                case WtsProtocolType.WTS_PROTOCOL_TYPE_RDP:
                    returnStr = "RDP";
                    break;
                case WtsProtocolType.WTS_PROTOCOL_TYPE_UNKNOWN:
                    returnStr = "Unknown";
                    break;
            }
            return returnStr;
        }

        public static void LogNotificationAttributes(CQINotifierData cqiData)
        {
            // Null data or state None logs no data and stops here.
            if (cqiData == null || cqiData.ICAState == SessionState.None)
            {
                Logger.TraceVerbose("User Notification", "No Data available");
                return;
            }
            // Placeholders: 0 is the state description, 1 and 3 are line breaks, 2 is latency and
            // 4 is round-trip time.
            string criticalMessage = "Connection Strength is {0}{1}Latency: {2}ms{3}ICA Roundtrip: {4}ms";
            // Each handled state goes to its own Logger method; states with no case here, such as
            // BusyCPU, are logged as no data.
            switch (cqiData.ICAState)
            {
                case SessionState.Excellent:
                    Logger.TraceCriticalStrongConnection("User Notification", criticalMessage, cqiData.ICAState.GetDescription(), Environment.NewLine, cqiData.LatencyValue, Environment.NewLine, cqiData.ICARTTValue);
                    break;
                case SessionState.Idle:
                    Logger.TraceCriticalIdleConnection("User Notification", criticalMessage, cqiData.ICAState.GetDescription(), Environment.NewLine, cqiData.LatencyValue, Environment.NewLine, cqiData.ICARTTValue);
                    break;
                case SessionState.Busy:
                    Logger.TraceCriticalBusyConnection("User Notification", criticalMessage, cqiData.ICAState.GetDescription(), Environment.NewLine, cqiData.LatencyValue, Environment.NewLine, cqiData.ICARTTValue);
                    // Only Busy also logs the notification message that names the cause.
                    Logger.TraceVerbose("User Notification", "Busy connection is caused by:{0}", cqiData.NotificationMessage);
                    break;
                case SessionState.Weak:
                    Logger.TraceCriticalWeakConnection("User Notification", criticalMessage, cqiData.ICAState.GetDescription(), Environment.NewLine, cqiData.LatencyValue, Environment.NewLine, cqiData.ICARTTValue);
                    break;
                case SessionState.Poor:
                    Logger.TraceCriticalPoorConnection("User Notification", criticalMessage, cqiData.ICAState.GetDescription(), Environment.NewLine, cqiData.LatencyValue, Environment.NewLine, cqiData.ICARTTValue);
                    break;
                default:
                    Logger.TraceVerbose("User Notification", "No Data available");
                    break;

            }
        }

        public static Version ConvertVersionString(string versionString)
        {
            Version version = null;
            if (!string.IsNullOrEmpty(versionString))
            {
                try
                {
                    version = new Version(versionString);
                }
                catch (Exception e)
                {
                    Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Can not convert input string to a Version object. Version string: {0}, Exception: {1}",
                        versionString, e.ToString());
                }
            }

            return version;
        }

        public static bool CheckForPrerequisites()
        {
            // VDA checks. Ensure we're a supported VDA.
            try
            {
                // All statics read in this block are set even when a later check returns false.
                SessionID = getCurrentSessionId();

                // If the session key is missing, sessionKey is null and the first GetValue throws;
                // the catch below logs it and the method returns false.
                using (RegistryKey sessionKey = getSessionRegistryKey(SessionID))
                {
                    mPlatformId = (PlatformEnum)sessionKey.GetValue("ClientProductId");
                    ClientName = (string)sessionKey.GetValue("ClientName");
                    ClientAddress = (string)sessionKey.GetValue("ClientAddress");
                    ClientVersion = ConvertVersionString((string)sessionKey.GetValue("ClientVersion"));
                    Platform = mPlatformId.GetDescription();
                    // A missing AppName value leaves AppNames null through the null-conditional
                    // call.
                    AppNames = ((string[])sessionKey.GetValue("AppName"))?.ToList();
                    PublishedName = (string)sessionKey.GetValue("PublishedName");
                }
                ProtocolType = GetSessionProtocol(SessionID);

                // Policy is checked after the session details are loaded, so a disabled policy
                // still leaves them available for logging.
                if (!PolicyConfiguration.Instance.EnableCQI)
                {
                    Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "CQI is disabled by the policy");
                    return false;
                }

                if (IsICASession)
                {
                    // Non-seamless sessions pass at once; seamless ones pass only on the platforms
                    // listed in IsSeamlessSessionSupportedPlatform.
                    if ((IsSeamlessSession() == false) || IsSeamlessSessionSupportedPlatform())
                    {
                        return true;
                    }
                    else
                    {
                        Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Seamless session is not supported on {0}", Platform);
                    }
                }
                else
                {
                    Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Current session is not an ICA Session.");
                }
                // Reached only when a check fails without an exception, after the reason has been
                // logged.
                Logger.TraceCriticalMsg(string.Empty, "Policy Settings{0}{1}", Environment.NewLine, PolicyConfiguration.Instance);
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Exception while checking for prerequisites", ex, true, false);
            }
            return false;

        }

        // Returns the path to the Obrotro.CQI.Data.csv file.
        public static string GetCSVFilePath(string directory)
        {
            // The path is fixed by the first call, e.g. directory dir gives
            // dir\Obrotro.CQI.Data.csv; later directory arguments are ignored.
            if (String.IsNullOrEmpty(mCSVFilePath))
            {
                mCSVFilePath = Path.Combine(directory, "Obrotro.CQI.Data.csv");
            }

            // Checking the size on every call moves an oversized file aside before the caller
            // writes more to this path.
            CheckCSVFileSizeAndDelete(mCSVFilePath);

            return mCSVFilePath;
        }

        private static string mCSVFilePath;

        // Rename the CSV file if it is larger than 5M.
        public static void CheckCSVFileSizeAndDelete(string csvFilePath)
        {
            if (String.IsNullOrEmpty(csvFilePath) || !File.Exists(csvFilePath))
            {
                return;
            }

            // The limit is 5*1024*1024 = 5242880 bytes and must be exceeded, not merely reached.
            if (GetFileSize(csvFilePath) > 5 * 1024 * 1024)
            {
                string timeStamp = GetTimeStamp();
                // The stamp and .old.csv are appended to the full name, giving Data.csv followed
                // by ten digits and .old.csv, which matches the *.old.csv pattern used by
                // DeleteOldCsvFile.
                File.Move(csvFilePath, csvFilePath + timeStamp + ".old.csv");
            }
        }

        public static void DeleteOldCsvFile(string directory)
        {
            var files = new DirectoryInfo(directory).GetFiles("*.old.csv")
                        .OrderByDescending(x => x.LastWriteTime);

            // Nothing is deleted until there are more than 100 renamed files. Then every one
            // created over three months ago is deleted, even if that leaves fewer than 100, and
            // the sort order does not change which files go.
            if (files.Count() > 100)
            {
                foreach (var f in files)
                {
                    if (f.CreationTime < DateTime.Now.AddMonths(-3))
                    {
                        f.Delete();
                    }
                }
            }
        }

        public static long GetFileSize(string filePath)
        {
            // -1 marks a missing file.
            long size = -1;
            if (File.Exists(filePath))
            {
                size = new FileInfo(filePath).Length;
            }

            return size;
        }

        public static string GetTimeStamp()
        {
            // Seconds since the Unix epoch, cut to the first ten characters; this drops the
            // fractional part while the count has ten whole digits.
            return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds.ToString().Substring(0, 10);
        }

        public static RegistryKey getSessionRegistryKey(int sessionID)
        {
            // For example, session 3 maps to SOFTWARE\Obrotro\Ica\Session\3\Connection.
            // OpenSubKey returns null when the key is absent and opens it read-only.
            string keyPath = String.Format(@"SOFTWARE\Obrotro\Ica\Session\{0}\Connection", sessionID);
            return Registry.LocalMachine.OpenSubKey(keyPath);
        }

        public static RegistryKey getVDARegistryKey()
        {
            // Uninstall entry read by the Version property; it is opened read-only and is null
            // when absent.
            string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Obrotro Virtual Desktop Agent";
            return Registry.LocalMachine.OpenSubKey(keyPath);
        }

        // session details
        public static void LogSessionInformation()
        {
            // Reads the statics set by CheckForPrerequisites; the session state is logged twice,
            // first as the raw number and then as text.
            Logger.TraceMsgNoSrc("Session ID: {0}, State: {1}", SessionID, CurrentSessionState);
            Logger.TraceMsgNoSrc("Session State: {0}", CurrentSessionState == 0 ? "Active" : "Inactive");
            Logger.TraceMsgNoSrc("Session Protocol: {0}", GetSessionProtocolName(Utility.ProtocolType));
            // App names, session type and published name are logged only for ICA sessions.
            if (Utility.ProtocolType == Utility.WtsProtocolType.WTS_PROTOCOL_TYPE_ICA)
            {
                Logger.TraceMsgNoSrc("App Names: {0}", AppNamesString);
                Logger.TraceMsgNoSrc("Session Type: {0}", mICASessionType);
                Logger.TraceMsgNoSrc("Published Name: {0}", PublishedName);
            }
            
            Logger.TraceMsgNoSrc("Client Name: {0}", ClientName);
            Logger.TraceMsgNoSrc("Client Address: {0}", ClientAddress);
            string clientVersion = string.Empty;
            if (ClientVersion != null)
            {
                clientVersion = ClientVersion.ToString();
            }
            Logger.TraceMsgNoSrc("Client Version: {0}", clientVersion);
            Logger.TraceMsgNoSrc("Client Platform: {0}", Platform);
            // The first read of Version may query the registry.
            Logger.TraceMsgNoSrc("VDA Version: {0}", Version);
            Logger.TraceMsgNoSrc("VDA OS Host Name: {0}", OSHostName);
            
        }

        public static bool IsSeamlessSessionSupportedPlatform()
        {
            // Non-seamless sessions always get false here, so callers check IsSeamlessSession
            // separately, as CheckForPrerequisites does.
            if (!IsSeamlessSession())
            {
                return false;
            }
            return ((mPlatformId == PlatformEnum.Windows) || (mPlatformId == PlatformEnum.Mac) || (mPlatformId == PlatformEnum.LinuxUnix));
        }

        /// <summary>
        /// Derived from the first AppNames entry, so it reports Desktop until CheckForPrerequisites
        /// has filled AppNames.
        /// </summary>
        public static bool IsSeamlessSession() => mICASessionType == ICAType.Seamless;
    }
}
