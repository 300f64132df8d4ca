/*
 * Monitors connection quality for the current remote session and reports it through an event, log
 * lines, CSV files and analytics uploads. LoadService creates the single instance. Initialize
 * loads the data providers with retries, and CheckForPrerequisites and InitializeDataProviders
 * depend on those providers. InitializeDataProviders starts a background thread that samples
 * NetworkCounters, and StopDataCollection ends that thread and the session-event handling. Each
 * sample is scored by EvaluateConnectionStrength, refined and stored by GetCQINotifierData, and
 * passed on by SendNotification, which raises NotificationEvent after a start-up delay and then
 * only on change. Session lock, unlock, logoff and connect events are queued onto one worker
 * thread that pauses or restarts collection; that worker, the collection thread and the shutdown
 * handler share dataList under a lock and flush it to CSV.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Threading;
using CommonLib;
using Microsoft.Win32;
using Obrotro.NetHealth.Messages;
using Obrotro.Health.Common;
using Obrotro.Health.Configuration;
using Obrotro.Health.DataProviders;
using Obrotro.Health.Utilities;
using System.ServiceProcess;

namespace Obrotro.Health.BusinessLogic
{
    public class CtxHealthService
    {
        /// <summary>
        /// Upper bound, in minutes, on how long InitializeDataProviderManager keeps retrying
        /// provider loading; each retry sleeps 10 seconds.
        /// </summary>
        const int mWaitTimeInMinutesToLoadProviders = 5;
        private string mAssemblyName = string.Empty;
        private string mAssemblyFileVersion = string.Empty;
        /// <summary>
        /// Set once by LoadService; Instance returns null until then.
        /// </summary>
        private static CtxHealthService mInstance;
        /// <summary>
        /// True until SendNotification has handled the first notification; reset on session
        /// reconnect so the start-up delay applies again.
        /// </summary>
        private bool mInitialNotification = true;
        private GAInsights mGA;
        private bool mIsVDAInstalled;
        internal NetworkCounters mNetworkCounters;
        private ManualResetEvent mDoneEvent;
        /// <summary>
        /// Read by the collection thread on each loop; while true, no statistics are collected and
        /// no notifications are sent. Set by lock, logoff, disconnect and shutdown, and cleared
        /// only after a successful reconnect.
        /// </summary>
        private bool mIsDataCollectionPaused;
        protected string machineName = string.Empty;
        /// <summary>
        /// Remaining delay before the first notification, lowered by CountersRefreshInterval on
        /// each sample; reloaded from FirstNotificationWaitTime by Initialize and on reconnect.
        /// </summary>
        private int mNotificationWaitTime;
        private Thread mDataCollectionThread;
        /// <summary>
        /// Samples waiting to be written to CSV; the list is also the lock object shared by the
        /// collection thread and the session handlers.
        /// </summary>
        internal List<CEIPDataStruct> dataList = new List<CEIPDataStruct>();
        protected DataProviderManager mDataProviderManager;
        private CEIPDataProvider mCeipDataProvider;
        /// <summary>
        /// Consecutive unchanged Excellent samples since the last stored one; see
        /// GetCQINotifierData for the threshold.
        /// </summary>
        internal int excellentSampleCount;
        internal int nonExcellentSampleCount;
        /// <summary>
        /// Samples added to dataList since the last CSV flush; five trigger a flush.
        /// </summary>
        internal int dataCollectionTimes;
        /// <summary>
        /// Upload attempts that threw since the last OK response; above 30, SendGADataPoint returns
        /// without trying.
        /// </summary>
        internal int exceptionCount;
        /// <summary>
        /// Number of NotificationEvent raises, reported as cm1 by a later MiddleSession upload and
        /// then cleared.
        /// </summary>
        internal int autoPopUpTimes;
        /// <summary>
        /// Created lazily by AddSessionSwitchTask together with its consumer thread; completed,
        /// disposed and set to null in StopDataCollection.
        /// </summary>
        private BlockingCollection<Action> mSessionSwitchTasks;

        public event StateChangeCallbackDelegate NotificationEvent;

        public Version AssemblyVersion { get; private set; }

        public static CtxHealthService Instance
        {
            get
            {                
                return mInstance;
            }
        }

        /// <summary>
        /// Computed once in the constructor; virtual, so a type created by LoadService can override
        /// it.
        /// </summary>
        public virtual bool IsVDAInstalled { get { return mIsVDAInstalled; } }

        public bool IsDataCollectionPaused { get { return mIsDataCollectionPaused; } }

        /// <summary>
        /// Creates the instance only on the first call; later calls return it and ignore the
        /// argument. An empty string creates this base class. Otherwise the text must hold a path
        /// and a type name separated by '|', for example "models\\Factory.dll|Ns.MyService". The
        /// path is made absolute against the current directory and the assembly is loaded. The
        /// named type is then created with its parameterless constructor and cast, so it must
        /// derive from CtxHealthService.
        /// </summary>
        public static CtxHealthService LoadService(string /*format:<path to your model factory dll>|<Your model factory object name>*/serviceDefinition)
        {
            if (mInstance == null)
            {
                if (serviceDefinition != "")
                {
                    var serviceStr = serviceDefinition.Split("|".ToCharArray());
                    string path = Path.GetFullPath(serviceStr[0]);
                    string typeName = serviceStr[1];
                    Assembly assembly = System.Reflection.Assembly.LoadFile(path);
                    // Assembly.CreateInstance returns null when the type is not found, which
                    // leaves mInstance null so the next call tries again.
                    mInstance = (CtxHealthService)assembly.CreateInstance(typeName);
                }
                else
                {
                    mInstance = new CtxHealthService();
                }
            }

            return mInstance;
        }

        /// <summary>
        /// Reads the VDA check once and subscribes to SystemEvents session events;
        /// StopDataCollection removes both subscriptions.
        /// </summary>
        public CtxHealthService()
        {
            // Check if the VDA is installed or not
            mIsVDAInstalled = CommonUtils.IsVDAInstalled();

            // A failure to subscribe is only logged, so the object is still created but will not
            // react to lock, unlock or shutdown.
            try
            {
                // Register for session switch events.
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnd);
            }
            catch (Exception ex)
            {
                Logger.TraceCriticalException(MethodBase.GetCurrentMethod().Name, "Error while setting up session event handler: ", ex);
                Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Ignoring the session event handler exception");
            }
        }

        /// <summary>
        /// Checks in order and returns false at the first failed condition: VDA installed,
        /// providers loaded by Initialize, session is ICA, policy enables CQI, client provider
        /// present, seamless platform support. Any exception also yields false. A seamless session
        /// on an unsupported platform passes when KeepSleepingInUnsupportedPlatform is set;
        /// InitializeDataProviders then starts collection paused.
        /// </summary>
        public bool CheckForPrerequisites()
        {
            try
            {
                if (!IsVDAInstalled)
                {
                    Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Connection Quality Indicator requires VDA 7.6.300 or later.");
                    return false;
                }

                // Null when Initialize skipped provider loading because no VDA was found, or when
                // Initialize has not run.
                if (mDataProviderManager == null)
                {
                    Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Data provider manager is not initialized.");
                    return false;
                }

                if (!mDataProviderManager.AreAllProvidersLoaded())
                {
                    Logger.TraceCriticalError(MethodBase.GetCurrentMethod().Name, "Unable to get session information. Exiting...");
                    return false;
                }

                var sessionDataProvider = mDataProviderManager.GetProvider<SessionDataProvider>();
                if (sessionDataProvider == null)
                {
                    Logger.TraceCriticalError(MethodBase.GetCurrentMethod().Name, "SessionDataProvider is not initialized. Exiting...");
                    return false;
                }

                if (!sessionDataProvider.IsICASession)
                {
                    Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Current session is not an ICA Session.");
                    return false;
                }

                if (!PolicyConfiguration.Instance.EnableCQI)
                {
                    Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "CQI is disabled by the policy");
                    return false;
                }

                var clientDataProvider = mDataProviderManager.GetProvider<ClientDataProvider>();
                if (clientDataProvider == null)
                {
                    Logger.TraceCriticalError(MethodBase.GetCurrentMethod().Name, "ClientDataProvider is not initialized. Exiting...");
                    return false;
                }

                // Evaluated only after the client provider is known to exist, since its PlatformId
                // is read here.
                if (sessionDataProvider.ICASessionType == ICASessionType.Seamless &&
                    !IsSeamlessSessionSupportedPlatform(clientDataProvider.PlatformId))
                {
                    if (PolicyConfiguration.Instance.KeepSleepingInUnsupportedPlatform == false)
                    {
                        Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Seamless session is not supported on {0}", clientDataProvider.Platform);
                        return false;
                    }
                    else
                    {
                        Logger.TraceCriticalMsg(MethodBase.GetCurrentMethod().Name, "Seamless session is not supported on {0}, CQI will sleep until session switched", clientDataProvider.Platform);
                    }
                }              

                // Logs the whole policy through its string form before the disk check.
                Logger.TraceCriticalMsg(string.Empty, "Policy Settings{0}{1}", Environment.NewLine, PolicyConfiguration.Instance);

                // The result is -1 when no drive matches the temp path root, which falls below any
                // non-negative minimum. A shortfall is only logged as a warning, and the method
                // still returns true.
                var freeDiskSpace = GetDiskFreeSpace();
                if (freeDiskSpace < PolicyConfiguration.Instance.MinimumDiskSpace)
                {
                    Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Disk free space is not enough, disk free space is {0} mb while minimum space for CQI to start is {1} mb", freeDiskSpace, PolicyConfiguration.Instance.MinimumDiskSpace);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Exception while checking for prerequisites", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Seamless sessions are handled only for Windows, Mac and Linux/Unix clients. For any
        /// other platform, CheckForPrerequisites fails, or collection starts paused when
        /// KeepSleepingInUnsupportedPlatform is set.
        /// </summary>
        public bool IsSeamlessSessionSupportedPlatform(PlatformEnum platformId)
        {
            return platformId == PlatformEnum.Windows
                || platformId == PlatformEnum.Mac
                || platformId == PlatformEnum.LinuxUnix;
        }

        /// <summary>
        /// Must run before CheckForPrerequisites and InitializeDataProviders, which use the
        /// provider manager created here. The version strings are read before logging starts
        /// because the first log line includes them.
        /// </summary>
        public void Initialize(LoggingConfiguration loggingConfiguration, Assembly assembly)
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Changes the priority of the whole process to the policy value, only when the two
            // differ.
            if (currentProcess.PriorityClass != PolicyConfiguration.Instance.ProcessPriorityClass)
            {
                currentProcess.PriorityClass = PolicyConfiguration.Instance.ProcessPriorityClass;
            }

            mNotificationWaitTime = PolicyConfiguration.Instance.FirstNotificationWaitTime;

            mAssemblyName = StaticMethods.GetAssemblyName(assembly);
            mAssemblyFileVersion = StaticMethods.GetAssemblyFileVersion(assembly, ".EXE");
            AssemblyVersion = StaticMethods.GetAssemblyFileVersionObject(assembly, ".EXE");

            InitializeLogging(loggingConfiguration);

            // Initialize the data provider manager.
            if (IsVDAInstalled)
            {
                // Without a VDA the provider manager stays null, so IsDesktopSession later returns
                // false and CheckForPrerequisites fails.
                InitializeDataProviderManager();
            }

            // Logs nothing when no provider manager exists.
            LogSessionInformation();
        }

        /// <summary>
        /// Builds the banner, calls Logger.Init and writes the banner as the first critical
        /// message. The separator is a literal CRLF, not Environment.NewLine.
        /// </summary>
        private void InitializeLogging(LoggingConfiguration loggingConfiguration)
        {
            var initLogMessage = string.Format(CultureInfo.InvariantCulture,"{0} Tool Version: {1}{2}IsAdmin User: {3}{2}.Net Runtime: {4}{2}Process Architecture: {5}",
                mAssemblyName,
                mAssemblyFileVersion,
                "\r\n",
                MachineUtils.IsAdministrator(),
                Environment.Version,
                Environment.Is64BitProcess ? "x64" : "x86");

            Logger.Init(loggingConfiguration.ModuleName);
            Logger.TraceCriticalMsg(string.Empty, initLogMessage);
        }

        /// <summary>
        /// Creates and initializes the manager only once; later calls, such as the reconnect call
        /// with bReloadData true, reuse it. Each round collects data and waits for loading to
        /// finish, stopping as soon as every provider reports loaded. Otherwise it sleeps 10 s and
        /// retries while the time measured before the sleep is under five minutes, so a failure at
        /// 4:55 still leads to one more attempt at about 5:05. Nothing is thrown when loading never
        /// completes; callers check AreAllProvidersLoaded.
        /// </summary>
        protected virtual void InitializeDataProviderManager(bool bReloadData = false)
        {
            if (mDataProviderManager == null)
            {
                mDataProviderManager = new DataProviderManager();
                mDataProviderManager.Initialize();
            }

            DateTime startTime = DateTime.Now;
            TimeSpan maxWaitTime = new TimeSpan(0, mWaitTimeInMinutesToLoadProviders, 0);
            TimeSpan waitedTime;

            // Get session data.
            do
            {
                mDataProviderManager.CollectData(bReloadData);
                mDataProviderManager.WaitForLoadFinished();

                if (mDataProviderManager.AreAllProvidersLoaded())
                {
                    break;
                }

                waitedTime = DateTime.Now - startTime;

                Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Retry: Getting session information...");
                // Blocks the calling thread. On reconnect that thread is the session switch
                // worker, so queued session tasks wait behind it.
                Thread.Sleep(10000);

            } while (waitedTime < maxWaitTime);
        }

        /// <summary>
        /// Returns false when the manager or session provider is missing, as well as for
        /// non-desktop sessions.
        /// </summary>
        public bool IsDesktopSession()
        {
            var isDesktopSession = false;
            if (mDataProviderManager != null)
            {
                var sessionDataProvider = mDataProviderManager.GetProvider<SessionDataProvider>();
                if (sessionDataProvider != null)
                {
                    isDesktopSession = sessionDataProvider.ICASessionType == ICASessionType.Desktop;
                }
            }

            return isDesktopSession;
        }

        /// <summary>
        /// Writes one log line per property. Each provider is optional and skipped when absent; app
        /// names, session type and published name are logged only for ICA protocol sessions.
        /// </summary>
        public void LogSessionInformation()
        {
            if (mDataProviderManager != null)
            {
                var sessionDataProvider = mDataProviderManager.GetProvider<SessionDataProvider>();
                if (sessionDataProvider != null)
                {
                    Logger.TraceMsgNoSrc("Session ID: {0}, Name: {1}, State: {2}", sessionDataProvider.SessionID, sessionDataProvider.SessionName, sessionDataProvider.SessionState);
                    Logger.TraceMsgNoSrc("Session State: {0}", (sessionDataProvider.SessionState == WTSConnectStateClass.WTSActive) ? "Active" : "Inactive");
                    Logger.TraceMsgNoSrc("Session Protocol: {0}", sessionDataProvider.GetSessionProtocolName(sessionDataProvider.ProtocolType));
                    if (sessionDataProvider.ProtocolType == WtsProtocolType.WTS_PROTOCOL_TYPE_ICA)
                    {
                        Logger.TraceMsgNoSrc("App Names: {0}", sessionDataProvider.AppNamesString);
                        Logger.TraceMsgNoSrc("Session Type: {0}", sessionDataProvider.ICASessionType.ToString());
                        Logger.TraceMsgNoSrc("Published Name: {0}", sessionDataProvider.PublishedName);
                    }

                    Logger.TraceMsgNoSrc("Client Name: {0}", sessionDataProvider.ClientName);
                }

                var clientDataProvider = mDataProviderManager.GetProvider<ClientDataProvider>();
                if (clientDataProvider != null)
                {
                    Logger.TraceMsgNoSrc("Client Address: {0}", clientDataProvider.ClientAddress);
                    var clientVersion = string.Empty;
                    // A null ClientVersion is logged as an empty string.
                    if (clientDataProvider.ClientVersion != null)
                    {
                        clientVersion = clientDataProvider.ClientVersion.ToString();
                    }
                    Logger.TraceMsgNoSrc("Client Version: {0}", clientVersion);
                    Logger.TraceMsgNoSrc("Client Platform: {0}", clientDataProvider.Platform);
                }

                var vdaDataProvider = mDataProviderManager.GetProvider<VDADataProvider>();
                if (vdaDataProvider != null)
                {
                    Logger.TraceMsgNoSrc("VDA Version: {0}", vdaDataProvider.Version);
                }

                var systemInfoDataProvider = mDataProviderManager.GetProvider<SystemInfoDataProvider>();
                if (systemInfoDataProvider != null)
                {
                    Logger.TraceMsgNoSrc("VDA OS: {0}", systemInfoDataProvider.OSCaption);
                    Logger.TraceMsgNoSrc("VDA OS Version: {0}", systemInfoDataProvider.OSVersion);
                    Logger.TraceMsgNoSrc("VDA OS Architecture: {0}", systemInfoDataProvider.OSArchitecture);
                    Logger.TraceMsgNoSrc("VDA OS Host Name: {0}", systemInfoDataProvider.OSHostName);
                }
            }
        }

        /// <summary>
        /// Needs Initialize to have loaded the session and client providers, because both are
        /// dereferenced without null checks. The pause flag is decided before the collection thread
        /// starts, so the thread's first loop already sees it. A failure to create the analytics
        /// object is only logged; the StartSession upload follows.
        /// </summary>
        public void InitializeDataProviders()
        {
            Logger.TraceEntry("InitializeDataProviders");
            var sessionDataProvider = mDataProviderManager.GetProvider<SessionDataProvider>();
            var clientDataProvider = mDataProviderManager.GetProvider<ClientDataProvider>();

            if (sessionDataProvider.ICASessionType == ICASessionType.Seamless &&
                !IsSeamlessSessionSupportedPlatform(clientDataProvider.PlatformId) &&
                PolicyConfiguration.Instance.KeepSleepingInUnsupportedPlatform == true)
            {
                mIsDataCollectionPaused = true;
            }

            mDoneEvent = new ManualResetEvent(false);

            // A background thread does not keep the process alive; StopDataCollection ends it
            // through mDoneEvent and joins it.
            mDataCollectionThread = new Thread(StartDataCollection);
            mDataCollectionThread.Name = "Performance Counter Data Collection thread";
            mDataCollectionThread.IsBackground = true;
            mDataCollectionThread.Start();

            try
            {
                mGA = GAInsights.GetGAInsights("<GA_TRACKING_ID>", mAssemblyName, mAssemblyFileVersion, "<GA_TRACKING_ID_SECONDARY>", 1);
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex);
            }


            // Supplies the VDA, OS, client platform, session type and cd19 values added to each
            // MiddleSession upload; recreated after a reconnect.
            mCeipDataProvider = new CEIPDataProvider(mDataProviderManager);
            // mGA can be null here if creating it threw above; then nothing is uploaded.
            upLoadToGAInsights(SessionStage.StartSession);
            Logger.TraceExit("InitializeDataProviders");
        }
    
        /// <summary>
        /// Skipped entirely once more than 30 attempts have thrown since the last OK response.
        /// Otherwise it tries up to CEIPReuploadTimes times with a 10000 timeout argument. An OK
        /// status ends the loop and clears the failure count, a non-OK status retries without
        /// counting, and an exception counts one failure. With CEIPReuploadTimes 3 and every call
        /// throwing, each upload adds 3; the eleventh upload reaches 33, and the twelfth is
        /// skipped.
        /// </summary>
        private void SendGADataPoint(GAInsights ga, IDictionary<string, string> kv)
        {
            if (exceptionCount > 30)
                return;
            int retry = PolicyConfiguration.Instance.CEIPReuploadTimes;
            for (int i = 0; i < retry; i++)
            {
                try
                {
                    if (ga.TrackEvent(kv, 10000) == HttpStatusCode.OK)
                    {
                        exceptionCount = 0;
                        break;
                    }
                }
                catch (Exception)
                {
                    exceptionCount++;
                }
            }
        }

        /// <summary>
        /// Adds the fixed fields cd1 to cd8 with Add, which throws if the dictionary already holds
        /// them. The per-sample measurements cd9 to cd18 and extcd1 are added only when CEIP is
        /// enabled and a sample is given. The cm1 and cm2 counters are sent only when non-zero and
        /// are reset once copied, so each count goes into one upload. cd19 is always set.
        /// </summary>
        public void getCustomData(IDictionary<string, string> kv, CEIPDataStruct ceipDataStruct)
        {
            kv.Add("cd1", mCeipDataProvider.VDAVersion);
            kv.Add("cd2", mCeipDataProvider.VDAOSVersion);
            kv.Add("cd3", mCeipDataProvider.ClientPlatform);
            kv.Add("cd4", mCeipDataProvider.SessionType);
            kv.Add("cd5", PolicyConfiguration.Instance.HighLatencyLowerRange.ToString());
            kv.Add("cd6", PolicyConfiguration.Instance.LowLatencyUpperRange.ToString());
            kv.Add("cd7", PolicyConfiguration.Instance.HighIcaRttLowerRange.ToString());
            kv.Add("cd8", PolicyConfiguration.Instance.LowIcaRttUpperRange.ToString());
            if (!PolicyConfiguration.Instance.DisableCEIP && ceipDataStruct != null)
            {
                kv["cd9"] = ceipDataStruct.fps.ToString();
                kv["cd10"] = ceipDataStruct.outputThinWireBandWidth.ToString();
                kv["cd11"] = ceipDataStruct.outputAudioBandWidth.ToString();
                kv["cd12"] = ceipDataStruct.cputime.ToString();
                kv["cd13"] = ceipDataStruct.ICARoundTripTime.ToString();
                kv["cd14"] = ceipDataStruct.EstimatedLatency.ToString();
                kv["cd15"] = ceipDataStruct.printBandWidth.ToString();
                kv["cd16"] = ceipDataStruct.fileInputBandwidth.ToString();
                kv["cd17"] = ceipDataStruct.fileOutputBandwidth.ToString();
                kv["cd18"] = ceipDataStruct.state.ToString();
                if (autoPopUpTimes > 0)
                {
                    kv["cm1"] = autoPopUpTimes.ToString();
                    autoPopUpTimes = 0;
                }
                if (CQINotifierData.Instance.SnoozeCount > 0)
                {
                    kv["cm2"] = CQINotifierData.Instance.SnoozeCount.ToString();
                    CQINotifierData.Instance.SnoozeCount = 0;
                }
                kv["extcd1"] = ceipDataStruct.icaProtocol;
            }
            kv["cd19"] = mCeipDataProvider.ThroughNetScaler;
        }
        /// <summary>
        /// Builds the event for the stage and sends it. StartSession and EndSession carry sc=start
        /// and sc=end. SwitchSession picks Pause/end or Resume/start from mIsDataCollectionPaused,
        /// so callers set that flag before calling. MiddleSession carries the sample fields from
        /// getCustomData. FullyDisableHRBS turns off every upload.
        /// </summary>
        private void upLoadToGAInsights(SessionStage ss, CEIPDataStruct ceipDataStruct = null)
        {
            if (PolicyConfiguration.Instance.FullyDisableHRBS)
            {
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "HRBS is fully disabled by registry FullyDisableHRBS");
                return;
            }
            // Nothing is sent when GAInsights could not be created.
            if (mGA == null)
            {
                return;
            }
            IDictionary<string, string> kv = null;
            switch (ss)
            {
                case SessionStage.StartSession:
                    kv = mGA.GetEventDictionary("CQI", "StartSession", "Init");
                    kv.Add("sc", "start");
                    break;
                case SessionStage.SwitchSession:
                    if (mIsDataCollectionPaused)
                    {
                        kv = mGA.GetEventDictionary("CQI", "SwitchSession", "Pause");
                        kv.Add("sc", "end");
                    }
                    else
                    {
                        kv = mGA.GetEventDictionary("CQI", "SwitchSession", "Resume");
                        kv.Add("sc", "start");
                    }
                    break;
                case SessionStage.EndSession:
                    kv = mGA.GetEventDictionary("CQI", "EndSession", "End");
                    kv.Add("sc", "end");
                    break;
                case SessionStage.MiddleSession:
                    kv = mGA.GetEventDictionary("CQI", "MiddleSession", "Collect");
                    getCustomData(kv, ceipDataStruct);
                    break;
            }
            SendGADataPoint(mGA, kv);
        }

        /// <summary>
        /// Writes every buffered sample, empties the list and resets the flush counter in one
        /// locked step. Monitor locks are re-entrant, so the call from GetCQINotifierData, which
        /// already holds this lock, does not deadlock.
        /// </summary>
        private void saveDataToCSV(List<CEIPDataStruct> dataList)
        {
            // The collection thread and the session switch and ending handlers share the list.
            lock (dataList)
            {
                CsvUtil csvutil = new CsvUtil();
                csvutil.WriteDataList(dataList);
                dataList.Clear();
                dataCollectionTimes = 0;
            }
        }
        /// <summary>
        /// Only the log line runs on the event thread. The work is queued to the session switch
        /// worker, so switch events are handled one at a time in arrival order.
        /// </summary>
        protected void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {          
            Logger.TraceCriticalMsg(MethodBase.GetCurrentMethod().Name, "Session change notification: {0}", e.Reason);
            AddSessionSwitchTask(() =>
            {
                try
                {
                    // Pausing is set first so the collection thread skips later samples. The
                    // buffer is then flushed, and because the flag is now true the upload reports
                    // Pause.
                    if (e.Reason == SessionSwitchReason.SessionLock ||
                        e.Reason == SessionSwitchReason.RemoteDisconnect ||
                        e.Reason == SessionSwitchReason.SessionLogoff || 
                        e.Reason == SessionSwitchReason.ConsoleDisconnect)
                    {
                        // Set the notification to idle.
                        mIsDataCollectionPaused = true;
                        // Pause the counters.
                        mNetworkCounters.PauseCounters();
                        saveDataToCSV(dataList);
                        upLoadToGAInsights(SessionStage.SwitchSession);
                    }
                    else if (e.Reason == SessionSwitchReason.SessionUnlock ||
                        e.Reason == SessionSwitchReason.RemoteConnect ||
                        e.Reason == SessionSwitchReason.SessionLogon ||
                        e.Reason == SessionSwitchReason.ConsoleConnect)
                    {
                        // Shows the gray no-data state while session data is reloaded, which can
                        // take minutes.
                        SendNotification(ConnectionStrength.None);
                        // Reload session data.
                        InitializeDataProviderManager(true);
                        LogSessionInformation();

                        var sessionDataProvider = mDataProviderManager.GetProvider<SessionDataProvider>();
                        var clientDataProvider = mDataProviderManager.GetProvider<ClientDataProvider>();

                        // Collection stays paused if either provider is missing, if the session is
                        // not ICA, or if a seamless session runs on an unsupported client.
                        if (sessionDataProvider != null && clientDataProvider != null)
                        {
                            if (!sessionDataProvider.IsICASession)
                            {
                                Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "This application is not supported on {0} session. Disabling the data collection.", sessionDataProvider.GetSessionProtocolName(sessionDataProvider.ProtocolType));
                            }
                            else if (sessionDataProvider.ICASessionType == ICASessionType.Seamless &&
                                !IsSeamlessSessionSupportedPlatform(clientDataProvider.PlatformId))
                            {
                                Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Seamless session is not supported on {0}. Disabling the data collection.", clientDataProvider.Platform);
                            }
                            else
                            {
                                // Update the counters with new session Name
                                mNetworkCounters.UpdateSessionName(sessionDataProvider.SessionName);

                                // Restart counters.
                                mNetworkCounters.RestartCounters();

                                // Restarting the first-notification delay means no new
                                // notification appears until FirstNotificationWaitTime has passed
                                // again. The pause flag is cleared only after the counters are
                                // restarted, and the upload then reports Resume.
                                mNotificationWaitTime = PolicyConfiguration.Instance.FirstNotificationWaitTime;
                                mInitialNotification = true;
                                mIsDataCollectionPaused = false;
                                mCeipDataProvider = new CEIPDataProvider(mDataProviderManager);
                                upLoadToGAInsights(SessionStage.SwitchSession);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceCriticalException(string.Empty, "Exception caught in session switch event handler.", ex);
                }
            });
        }

        /// <summary>
        /// Runs directly on the event thread rather than through the queue. Only system shutdown is
        /// handled: it pauses collection, flushes buffered samples and uploads EndSession.
        /// </summary>
        protected void SystemEvents_SessionEnd(object sender, SessionEndingEventArgs e)
        {
            try
            {
                if (e.Reason == SessionEndReasons.SystemShutdown)
                {
                    mIsDataCollectionPaused = true;
                    saveDataToCSV(dataList);
                    upLoadToGAInsights(SessionStage.EndSession);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceCriticalException(string.Empty, "Exception caught in session switch event handler.", ex);
            }
        }
        /// <summary>
        /// Using this method, the given task will queued to the mSessionSwitchTasks
        /// processing thread will start processing tasks as soon as possible if processing thread is not running
        /// </summary>
        /// <param name="task"></param>
        private void AddSessionSwitchTask(Action task)
        {
            if (task == null)
                return;

            // Singleton blockingqueue logic
            if (mSessionSwitchTasks == null)
            {
                // The first task creates the queue and its single consumer thread; every later
                // task reuses them, which keeps the handlers strictly sequential.
                mSessionSwitchTasks = new BlockingCollection<Action>();

                new Thread(() =>
                { 
                    Logger.TraceEntry("AddSessionSwitchTask");
                    try
                    {
                        while (true)
                        {
                            // Take blocks while the queue is empty; tasks run one after another on
                            // this thread, and each switch task catches its own exceptions.
                            mSessionSwitchTasks.Take().Invoke();
                        }
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Stopping SessionSwitch task thread : ", ex);
                    }
                    Logger.TraceExit("AddSessionSwitchTask");
                })
                { IsBackground = true }.Start();
            }

            mSessionSwitchTasks.Add(task);
        }

        /// <summary>
        /// Body of the collection thread. It builds NetworkCounters for this session, using the
        /// current session name when no session provider exists. It then loops: wait
        /// CountersRefreshInterval seconds on mDoneEvent (a value of 5 gives 5000 ms), and exit
        /// after stopping the counters if signalled. Otherwise, when not paused, it collects
        /// statistics if the counters are loaded, and scores and notifies once they have data.
        /// </summary>
        private void StartDataCollection()
        {
            Logger.TraceEntry("StartDataCollection");
            try
            {
                // Passed to both score methods, so each evaluation uses one sample.
                int CounterSampleSize = 1;

                // Initialize network counters
                var sessionDataProvider = mDataProviderManager.GetProvider<SessionDataProvider>();
                var sessionName = sessionDataProvider != null ? sessionDataProvider.SessionName : Obrotro.Health.Utilities.CtxSession.GetCurrentSessionName();
                mNetworkCounters = new NetworkCounters(sessionName, Obrotro.Health.Utilities.CtxSession.GetCurrentSessionId(), machineName);

                while (true)
                {
                    // True means StopDataCollection or the failure path set the event; a timeout
                    // returns false and one sampling round follows.
                    if (mDoneEvent.WaitOne(PolicyConfiguration.Instance.CountersRefreshInterval*1000))
                    {
                        mNetworkCounters.StopCounters();
                        break;
                    }

                    if (!mIsDataCollectionPaused)
                    {
                        if (mNetworkCounters != null)
                        {
                            if (mNetworkCounters.CountersLoaded)
                            {
                                mNetworkCounters.CollectStatistics();
                            }

                            if (mNetworkCounters.CountersDataLoaded)
                            {
                                var strength = EvaluateConnectionStrength(CounterSampleSize);
                                SendNotification(strength);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceCriticalException(MethodBase.GetCurrentMethod().Name, "Exception caught in thread.", ex);
                // Leaves the done event signalled after a failure; a later Join in
                // StopDataCollection returns because this thread is ending.
                if (mDoneEvent != null)
                {
                    mDoneEvent.Set();
                }
            }

            Logger.TraceExit("StartDataCollection");
        }

        /// <summary>
        /// Fills CQINotifierData.Instance for the given strength and returns it. For any strength
        /// other than None, it first builds a sample from the counters and may turn Weak or Poor
        /// into Busy. The causes are checked in a fixed order: CPU load, heavy graphics or audio
        /// output, printing, then file redirection. Example: Poor with ICA RTT 120, latency 80 (gap
        /// 40, above 30) and CPU 75 becomes Busy with the high CPU message.
        /// </summary>
        internal CQINotifierData GetCQINotifierData(ConnectionStrength strength)
        {
            var eventargs = CQINotifierData.Instance ;
            // StartUpdate runs before any property is set here; SendNotification then asks this
            // same object IsPropertyChanged.
            eventargs.StartUpdate();
            string busyMessage = "";

            if (mNetworkCounters != null && strength != ConnectionStrength.None)
            {
                var ceipData = new CEIPDataStruct(mNetworkCounters);
                var cpuValue = mNetworkCounters.GetCPUValue();
                ceipData.cputime = cpuValue;

                if (strength == ConnectionStrength.Weak || strength == ConnectionStrength.Poor)
                {
                    if ((ceipData.ICARoundTripTime - ceipData.EstimatedLatency > 30) &&
                               (cpuValue >= 70))
                    {
                        strength = ConnectionStrength.Busy;
                        busyMessage = Message.HighLoadCPUMsg;
                        eventargs.NotificationImageName = NotificationImage.NotificationOrange;
                        eventargs.TrayResourcename = TrayIcon.SystemTrayOrange;
                    }
                    else if (ceipData.outputThinWireBandWidth >= 819200 /*100 kB*/|| ceipData.outputAudioBandWidth >= 10240 /*10kB*/)
                    {
                        var fps = mNetworkCounters.GetFPSValue();
                        ceipData.fps = fps;
                        strength = ConnectionStrength.Busy;
                        if (fps >= 12)
                        {
                            busyMessage = Message.GraphicRichSmoothlyMsg;
                            eventargs.NotificationImageName = NotificationImage.NotificationGreen;
                            eventargs.TrayResourcename = TrayIcon.SystemTrayGreen;
                        }
                        else
                        {
                            busyMessage = Message.GraphicRichMsg;
                            eventargs.NotificationImageName = NotificationImage.NotificationOrange;
                            eventargs.TrayResourcename = TrayIcon.SystemTrayOrange;
                        }
                    }
                    else if (ceipData.printBandWidth > 1024 /*1kB*/)
                    {
                        strength = ConnectionStrength.Busy;
                        busyMessage = Message.OnPrintingMsg;
                        eventargs.NotificationImageName = NotificationImage.NotificationOrange;
                        eventargs.TrayResourcename = TrayIcon.SystemTrayOrange;
                    }
                    else if (ceipData.fileInputBandwidth > 1024 * 1024 /*1MB*/ || ceipData.fileOutputBandwidth > 1024 * 1024 /*1MB*/)
                    {
                        strength = ConnectionStrength.Busy;
                        busyMessage = Message.FileRedirectionMsg;
                        eventargs.NotificationImageName = NotificationImage.NotificationOrange;
                        eventargs.TrayResourcename = TrayIcon.SystemTrayOrange;
                    }
                }
                // The stored sample records the final strength, including Busy.
                ceipData.state = strength;

                //To reduce CPU and disk usage, a sample with an unchanged state is only stored
                //1.after excellentSampleCount passes its threshold while the state stays excellent.
                //2.after nonExcellentSampleCount passes its threshold while the state stays non-excellent.
                lock (dataList)
                {
                    // The first sample into an empty list, including the one right after each CSV
                    // flush, is stored without comparison and without an upload.
                    if (dataList.Count > 0)
                    {
                        var lastEle = dataList[dataList.Count - 1];
                        if (ceipData.state == ConnectionStrength.Excellent)
                        {
                            // Post-increment means the counter is compared before it grows, and a
                            // state change short-circuits the increment. After a reset, 301
                            // unchanged Excellent samples are skipped and the 302nd is stored and
                            // uploaded; a state change stores the sample at once.
                            if (lastEle.state != ceipData.state || excellentSampleCount++ > 300)
                            {
                                dataList.Add(ceipData);
                                upLoadToGAInsights(SessionStage.MiddleSession, ceipData);
                                dataCollectionTimes++;
                                excellentSampleCount = 0;
                            }
                        }
                        else
                        {
                            // Same rule with 120: the 122nd unchanged non-Excellent sample is
                            // stored. A move between two non-Excellent states, such as Weak to
                            // Poor, also counts as a change.
                            if (lastEle.state != ceipData.state || nonExcellentSampleCount++ > 120)
                            {
                                dataList.Add(ceipData);
                                upLoadToGAInsights(SessionStage.MiddleSession, ceipData);
                                dataCollectionTimes++;
                                nonExcellentSampleCount = 0;
                            }
                        }
                    }
                    else
                    {
                        dataList.Add(ceipData);
                        dataCollectionTimes++;
                    }
                    // Five stored samples trigger a flush to CSV, which also empties the list.
                    if (dataCollectionTimes >= 5)
                    {
                        saveDataToCSV(dataList);
                    }
                }
            }
            // Busy keeps the icons chosen above. EvaluateConnectionStrength never returns Busy, so
            // in this class Busy only arrives through that reclassification.
            switch (strength)
            {
                case ConnectionStrength.Idle:
                    // Send Connection Status Change notification
                    eventargs.NotificationTitle = Message.IdleTitle;
                    eventargs.NotificationMessage = PolicyConfiguration.Instance.IdleNotificationMsg;
                    eventargs.NotificationImageName = NotificationImage.NotificationGreen;
                    eventargs.TrayResourcename = TrayIcon.SystemTrayGreen;
                    break;

                case ConnectionStrength.Excellent:
                    eventargs.NotificationTitle = Message.StrongConnectionTitle;
                    eventargs.NotificationMessage = PolicyConfiguration.Instance.StrongConnectionNotificationMsg;
                    eventargs.NotificationImageName = NotificationImage.NotificationGreen;
                    eventargs.TrayResourcename = TrayIcon.SystemTrayGreen;
                    break;

                case ConnectionStrength.Busy:
                    eventargs.NotificationTitle = Message.BusyTitle;
                    eventargs.NotificationMessage = busyMessage;
                    break;

                case ConnectionStrength.Weak:
                    eventargs.NotificationTitle = Message.WeakConnectionTitle;
                    eventargs.NotificationMessage = PolicyConfiguration.Instance.WeakConnectionNotificationMsg;
                    eventargs.NotificationImageName = NotificationImage.NotificationOrange;
                    eventargs.TrayResourcename = TrayIcon.SystemTrayOrange;
                    break;
                case ConnectionStrength.Poor:
                    eventargs.NotificationTitle = Message.PoorConnectionTitle;
                    eventargs.NotificationMessage = PolicyConfiguration.Instance.PoorConnectionNotificationMsg;
                    eventargs.NotificationImageName = NotificationImage.NotificationRed;
                    eventargs.TrayResourcename = TrayIcon.SystemTrayRed;
                    break;

                case ConnectionStrength.None:
                default:
                    eventargs.NotificationTitle = Message.NoDataTitle;
                    eventargs.NotificationMessage = Message.NoDataMsg;
                    eventargs.NotificationImageName = NotificationImage.NotificationGray;
                    eventargs.TrayResourcename = TrayIcon.SystemTrayGray;
                    break;
            }

            eventargs.ConnectionStrength = strength;
            // Display values are text; for None all three show ???.
            if (eventargs.ConnectionStrength != ConnectionStrength.None)
            {
                eventargs.ICARTTValue = mNetworkCounters.ICARoundTripTime.ToString();
                eventargs.LatencyValue = mNetworkCounters.EstimatedLatency.ToString();
                eventargs.ProtocolValue = mNetworkCounters.ICASessionProtocol;
                // For some TCP sockets, ICA RTT is always less than Estimated Latency.
                if (mNetworkCounters.ICARoundTripTime < mNetworkCounters.EstimatedLatency)
                {
                    // Displays the latency in place of a lower RTT; for example, RTT 40 and
                    // latency 55 both display 55.
                    eventargs.ICARTTValue = eventargs.LatencyValue;
                }
            }
            else
            {
                eventargs.ICARTTValue = "???";
                eventargs.LatencyValue = "???";
                eventargs.ProtocolValue = "???";
            }
            return eventargs;
        }
        /// <summary>
        /// Logs through the level that matches the strength; the busy case also logs its cause.
        /// None logs only that no data is available. The logged numbers come from mNetworkCounters,
        /// not from eventargs.
        /// </summary>
        protected void LogNotificationAttributes(CQINotifierData eventargs)
        {
            if (eventargs.ConnectionStrength == ConnectionStrength.None)
            {
                Logger.TraceVerbose("User Notification", "No Data available");
                return;
            }
            string msg = "Connection Strength is {0}{1}Latency: {2}ms{3}ICA Roundtrip: {4}ms";
            object[] args = { eventargs.ConnectionStrength.GetDescription(), Environment.NewLine, mNetworkCounters.EstimatedLatency, Environment.NewLine, mNetworkCounters.ICARoundTripTime };
            switch (eventargs.ConnectionStrength)
            {
                case ConnectionStrength.Excellent:
                    Logger.TraceCriticalStrongConnection("User Notification", msg, args);
                    break;

                case ConnectionStrength.Idle:
                    Logger.TraceCriticalIdleConnection("User Notification", msg, args);
                    break;

                case ConnectionStrength.Busy:
                    Logger.TraceCriticalBusyConnection("User Notification", msg, args);
                    Logger.TraceVerbose("User Notification", "Busy connection is caused by:{0}", eventargs.NotificationMessage);
                    break;

                case ConnectionStrength.Weak:
                    Logger.TraceCriticalWeakConnection("User Notification", msg, args);
                    break;

                case ConnectionStrength.Poor:
                    Logger.TraceCriticalPoorConnection("User Notification", msg, args);
                    break;

                default:
                    Logger.TraceVerbose("User Notification", "No Data available");
                    break;
            }
        }

        /// <summary>
        /// Always builds the notification data first, so samples are stored even while the first
        /// notification is delayed. With FirstNotificationWaitTime 30 and CountersRefreshInterval
        /// 5, calls one to six lower the counter to 0 and return, and the seventh proceeds. After
        /// the first delivery, an event is raised only when a property changed or the detail form
        /// is open.
        /// </summary>
        private void SendNotification(ConnectionStrength strength)
        {
            var eventargs = GetCQINotifierData(strength);

            if (mInitialNotification)
            {
                // Wait until the notification wait condition is satisfied.
                if (mNotificationWaitTime > 0)
                {
                    mNotificationWaitTime -= PolicyConfiguration.Instance.CountersRefreshInterval;
                    return;
                }

                // We are ready to send the first notification.
                mInitialNotification = false;
                Logger.TraceCriticalMsg(MethodBase.GetCurrentMethod().Name, "Initial Connection Notification strength: User Notification is {0}", eventargs.ConnectionStrength);

                // do not show balloon[notification state remains gray and log remains same]
                // With this policy the first result is only logged, so the front end keeps its
                // gray no-data state until a later change raises an event.
                if (PolicyConfiguration.Instance.DoNotShowFirstNotification)
                {
                    LogNotificationAttributes(eventargs);
                    return;
                }
            }
            else
            {
                // Notify front end only when a property changed or the detail form is open
                if (!eventargs.IsPropertyChanged() && !eventargs.isDetailFrmOn)
                {
                    return;
                }
            }

            // Each raise counts toward autoPopUpTimes, which a later MiddleSession upload reports.
            if (NotificationEvent != null)
            {
                NotificationEvent(false);
                autoPopUpTimes++;
            }
            LogNotificationAttributes(eventargs);
        }

        /// <summary>
        /// Both scores are fetched and logged before the idle check. The priority is fixed: idle
        /// first, then any Inconsistent score gives None, then the worse score wins. Example:
        /// latency High with RTT Medium gives Weak, and both High gives Excellent. When neither
        /// score is Low, Medium, High or Inconsistent, the result is None.
        /// </summary>
        private ConnectionStrength EvaluateConnectionStrength(int sampleSize)
        {
            var latencyScore = mNetworkCounters.GetLatencySampleScore(sampleSize);
            var icaRttScore = mNetworkCounters.GetIcaRttSampleScore(sampleSize);

            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Latency: {0}, RTT: {1}", latencyScore, icaRttScore);

            if (mNetworkCounters.IsIdle)
            {
                return ConnectionStrength.Idle;
            }

            if (latencyScore == ScoreEnum.Inconsistent || icaRttScore == ScoreEnum.Inconsistent)
            {
                return ConnectionStrength.None;
            }

            if (latencyScore == ScoreEnum.Low || icaRttScore == ScoreEnum.Low)
            {
                return ConnectionStrength.Poor;
            }

            if (latencyScore == ScoreEnum.Medium || icaRttScore == ScoreEnum.Medium)
            {
                return ConnectionStrength.Weak;
            }

            if (latencyScore == ScoreEnum.High || icaRttScore == ScoreEnum.High)
            {
                return ConnectionStrength.Excellent;
            }

            return ConnectionStrength.None;
        }

        /// <summary>
        /// Returns the free space, in whole megabytes rounded down, on the drive holding the temp
        /// folder. The first three characters of the temp path, such as "C:\", are compared with
        /// drive names. For example, 5368709120 free bytes give 5120. Returns -1 when no drive name
        /// matches.
        /// </summary>
        private long GetDiskFreeSpace()
        {
            long result = -1; // 1MB = 1024*1024
            var tempPathRoot = Path.GetTempPath().Substring(0, 3);
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.Name == tempPathRoot)
                {
                    result = drive.AvailableFreeSpace / 1048576;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Stops in order: signal and join the collection thread, which stops the counters as it
        /// exits; unsubscribe from session events; then complete and dispose the task queue so its
        /// worker ends. Removing a newly created handler works because delegates compare by target
        /// and method. A second call finds the thread and queue null and only repeats the signal,
        /// the unsubscribe and the log line.
        /// </summary>
        public void StopDataCollection()
        {
            if (mDoneEvent != null)
            {
                mDoneEvent.Set();
            }

            if (mDataCollectionThread != null)
            {
                mDataCollectionThread.Join();
                mDataCollectionThread = null;
            }

            // Unsubcribe from session switch events.
            SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            SystemEvents.SessionEnding -= new SessionEndingEventHandler(SystemEvents_SessionEnd);

            if (mSessionSwitchTasks != null)
            {
                // Completing the queue makes the pending Take on the consumer thread throw, which
                // ends that thread.
                mSessionSwitchTasks.CompleteAdding();
                mSessionSwitchTasks.Dispose();
                mSessionSwitchTasks = null;
            }

            Logger.TraceCriticalMsg(MethodBase.GetCurrentMethod().Name, "Data collection Stopped");
        }
    }
}
