/*
 * Polls a named shared-memory block written by another process, picks this session's connection
 * metrics out of JSON stored there, and raises NotificationEvent so the tray UI can refresh. A
 * single instance is built lazily through the nested holder. Its constructor opens the mapping and
 * prepares a 15-second timer but does not enable it. start() and stop() toggle the timer, and
 * session-switch events call them. Each tick runs DoTask, which reads section headers, chooses a
 * JSON section by its age, deserializes it, and fills the shared CQINotifierData instance through
 * GetCQINotifierData.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Obrotro.Health.api;
using Obrotro.Health.Utilities;
using Message = Obrotro.NetHealth.Messages.Message;
using System.Collections.Generic;
using System.Timers;
using Common = Obrotro.Health.Common;

namespace Obrotro.NetHealth
{
    /// <summary>
    /// This class monitors CQI data from shared memory and user preferences and decides
    /// which notification is to be displayed.
    /// </summary>
    ///
    internal class MemorySectionWalker
    {
        /// <summary>
        /// Handle to the shared mapping; stays null if every open attempt in the constructor fails.
        /// </summary>
        private MemoryMappedFile mmf;
        /// <summary>
        /// View over the first 2 MB + 2 KB (2,099,200 bytes) of the mapping; the section offsets
        /// used in DoTask (0, 2,048 and 1,099,776) all start inside it, and every read in this
        /// class goes through it.
        /// </summary>
        private MemoryMappedViewAccessor viewAccessor;
        /// <summary>
        /// Fires OnTimeElapsed every 15 s on a thread-pool thread while enabled; it is created
        /// disabled.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Guarded by lock(this); true while a tick is inside DoTask, so overlapping ticks return
        /// at once instead of running DoTask concurrently.
        /// </summary>
        private bool taskOngoing;
        internal int exceptionCount;
        internal int autoPopUpTimes;

        /// <summary>
        /// Initializes a new instance of the <see cref="MemorySectionWalker"/> class.
        /// </summary>
        private MemorySectionWalker()
        {           
            Utility.LogSessionInformation();

            // Up to five open attempts. Each failure sleeps 60 s before the loop test, including
            // the fifth, so a missing mapping delays construction about five minutes and leaves
            // mmf null.
            int attempt = 0;
            while (attempt++ < 5)
            {
                try
                {
                    // The Global\\ prefix looks the name up in the global kernel-object namespace
                    // rather than this session's local one; OpenExisting only opens, so the
                    // mapping must already exist.
                    mmf = MemoryMappedFile.OpenExisting("Global\\CQIMmfNkgCse",
                        MemoryMappedFileRights.ReadWrite, HandleInheritability.Inheritable);
                }
                catch (System.Exception)
                {
                    System.Threading.Thread.Sleep(60 * 1000);
                    continue;
                }
                // Reached only after a successful open.
                break;
            }

            // If mmf is still null, CreateViewAccessor throws NullReferenceException, which lands
            // in the general catch below, and the timer is never created.
            try
            {
                viewAccessor = mmf.CreateViewAccessor(0, (1024 * 1024) * 2 + 2048);

                timer = new System.Timers.Timer();
                timer.Elapsed += new ElapsedEventHandler(OnTimeElapsed);
                // 15,000 ms between ticks; the timer stays disabled until start() sets Enabled.
                timer.Interval = 15000;
                // The static SystemEvents subscription keeps this instance reachable for the life
                // of the process.
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            }
            catch (ExternalException ex)
            {
                // An ExternalException from this block is logged and swallowed, and fields already
                // assigned before it stay in place.
                Logger.TraceCriticalException(MethodBase.GetCurrentMethod().Name,
                    "Error while setting up session event handler: ", ex);
                Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Ignoring the session event handler exception");
            }
            catch (System.Exception ex)
            {
                Logger.TraceCriticalException(MethodBase.GetCurrentMethod().Name, "Error because:", ex);
                // Any other failure, including a null mapping after the retries, is logged and
                // reported in a modal message box that blocks the constructing thread until
                // dismissed.
                MessageBox.Show("Failed to open sharing memory, please check if CQISvc service is running.", Message.ApplicationName,
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Gets the singleton class instance
        /// </summary>
        public static MemorySectionWalker Instance
        {
            // The first read of Instance causes Nested to be initialized, which runs the private
            // constructor once; that constructor can block for minutes while retrying.
            get { return Nested.mInstance; }
        }

        /// <summary>
        /// Raised when the UI toast is to be updated
        /// </summary>
        public static event StateChangeCallbackDelegate NotificationEvent;

        /// <summary>
        /// Timer callback: claims the taskOngoing flag under the lock, runs DoTask outside the lock
        /// so a slow read does not hold it, then releases the flag.
        /// </summary>
        private void OnTimeElapsed(System.Object source, System.Timers.ElapsedEventArgs e)
        {
            lock (this)
            {
                // A tick that arrives while the previous one is still running is dropped, not
                // queued.
                if (taskOngoing)
                {
                    return;
                }

                // Prevents timer event to fire if other thread of executions is already
                // handling a previous event
                taskOngoing = true;
            }

            try
            {
                // Exceptions from reading or deserializing are logged here, so the flag below is
                // still cleared and later ticks keep running.
                DoTask();
            }
            catch (Exception ex)
            {
                Logger.TraceCriticalException(MethodBase.GetCurrentMethod().Name, "Error with: ", ex);
            }

            lock (this)
            {
                taskOngoing = false;
            }
        }

        /// <summary>
        /// True until the initial notification is raised; DoTask clears it and nothing sets it
        /// again, so a later unlock or reconnect does not repeat that notification.
        /// </summary>
        bool mInitialNotification = true;

        /// <summary>
        /// Enables periodic polling; it is called from the session-switch handler and, at startup,
        /// from a background thread in Program.
        /// </summary>
        public void start()
        {
            timer.Enabled = true;
            CommonUtils.RemoveIdleMemoryPages();
        }

        public void stop()
        {
            // Disables further ticks; a tick already inside DoTask runs to completion.
            timer.Enabled = false;
        }

        protected void SystemEvents_SessionSwitch(Object sender, SessionSwitchEventArgs e)
        {
            //Initial message to indicate in Diagnostic logs.
            Logger.TraceCriticalMsg(MethodBase.GetCurrentMethod().Name, "Session change notification: {0}", e.Reason);

            // The handler's work runs on a new thread, so stop(), start() and the platform checks
            // do not run on the thread that delivered the SystemEvents notification.
            new Thread(delegate () //running on non UI thread
            {
                try
                {
                    // Reasons that end interactive use stop polling; a reason listed in neither
                    // branch leaves the timer as it is.
                    if (e.Reason == SessionSwitchReason.SessionLock
                        || e.Reason == SessionSwitchReason.RemoteDisconnect
                        || e.Reason == SessionSwitchReason.SessionLogoff
                        || e.Reason == SessionSwitchReason.ConsoleDisconnect
                        )
                    {
                        stop();
                        return; //No need to process further.
                    }
                    else if
                    (e.Reason == SessionSwitchReason.SessionUnlock
                        || e.Reason == SessionSwitchReason.RemoteConnect
                        || e.Reason == SessionSwitchReason.SessionLogon
                        || e.Reason == SessionSwitchReason.ConsoleConnect)
                    {
                        // Polling resumes only for ICA sessions, and for seamless ones only on
                        // supported platforms; otherwise a warning is logged and a timer stopped
                        // at lock stays disabled.
                        if (Utility.IsICASession)
                        {
                            //Disable for Seamless sessions on unsupported platforms
                            if (Utility.IsSeamlessSession()
                                && !Utility.IsSeamlessSessionSupportedPlatform())
                            {
                                Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Seamless session is not supported on {0}. Disabling the data collection.",
                                            Utility.Platform);
                                return; //No need to process further.
                            }
                            else
                                start();
                        }

                        else
                        {
                            Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "This application is not supported on {0} session. Disabling the data collection.",
                                    Utility.GetSessionProtocol(Utility.getCurrentSessionId()));
                            return; //No need to process further.
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged here so nothing escapes the thread, since an unhandled
                    // exception on it would end the process.
                    Logger.TraceCriticalException(string.Empty, "Exception caught in session switch event handler.", ex);
                }
            }).Start();
        }

        /// <summary>
        /// Get JsonString starting at sectionOffset
        /// </summary>
        /// <param name="sectionOffset">offset in bytes of the section</param>
        /// <returns>null if no data found members
        /// string if members found
        /// </returns>
        public string GetJsonString(long sectionOffset)
        {
            // Each section starts with an Int32 timestamp at +0 and an Int32 JSON length at +4,
            // followed by the JSON as UTF-16 chars from +8. The section at offset 0 has a 2 KB
            // limit, and any other offset is treated as 1 MB.
            long sectionSize = 0;
            if (sectionOffset == 0)
            {
                sectionSize = 2 * 1024;
            }
            else
            {
                sectionSize = 1024 * 1024;
            }
            // The length is a count of chars. Example: at offset 2048 with a stored length of 500,
            // chars are read starting at byte 2056 and a 500-char string is returned.
            int jsonSize = viewAccessor.ReadInt32(4 + sectionOffset);
            // Zero, negative or over-limit lengths return null; at offset 0 the accepted range is
            // 1 to 2040.
            if (jsonSize <= 0 || jsonSize > (sectionSize - 8))
            {
                return null;
            }

            char[] buf = new char[jsonSize];
            // ReadArray<char> copies jsonSize two-byte chars, so 500 chars take 1,000 bytes of the
            // view.
            viewAccessor.ReadArray<char>(8 + sectionOffset, buf, 0, jsonSize);
            return new string(buf);
        }

        /// <summary>
        /// Get timeStamp of the section starting at sectionOffset
        /// </summary>
        /// <param name="sectionOffset">offset in bytes of the section</param>
        public int GetSectionTimeStamp(long sectionOffset)
        {
            // The first Int32 of the section, which DoTask compares with Unix seconds.
            return viewAccessor.ReadInt32(sectionOffset);
        }

        /// <summary>
        /// Reads the current session data from shared memory and raises the notification event when needed.
        /// </summary>
        public void DoTask()
        {

            //Get the timestamp in seconds
            int timeStampNow = GetTimeStamp();

            //default timestamp filter
            int timeStampFilter = 1562214666;

            //First check (latest) compressed ST, if ST timestamp is ok, then check CT (aggregated) timestamp
            int stTimestamp = GetSectionTimeStamp(0);
            // This string is checked only for null; its presence gates the CT read below.
            String jsonStString = null;

            int ctTimestamp = 0;
            String jsonCtString = null;

            // A header timestamp at or below the fixed filter, such as the zero of an unwritten
            // section, skips the ST read, so jsonCtString stays null and nothing is raised this
            // tick.
            if (stTimestamp > timeStampFilter)
            {
                //Get the SessionState Data
                jsonStString = GetJsonString(0);
            }


            if (jsonStString != null)
            {
                // The age test uses the CT section's own timestamp at offset 2048, not the ST one.
                ctTimestamp = GetSectionTimeStamp(2 * 1024);
                int tTimeDiff = timeStampNow - ctTimestamp;

                // Only data 1 to 30 seconds old is used; an age of 0, a negative age or an age
                // above 30 leaves jsonCtString null.
                if (tTimeDiff > 0 && tTimeDiff <= 30)
                {
                    // Ages 8 to 22 read the CT section at 2048, while ages 1 to 7 and 23 to 30
                    // read the section at 1,099,776 (1 MB + 50 KB). Example: an age of 10 picks
                    // CT, and an age of 5 or 25 picks the other section.
                    if (tTimeDiff > 7 && tTimeDiff <= 22)
                    {
                        //Get CT JSON string
                        jsonCtString = GetJsonString(2 * 1024);


                    }
                    else if (tTimeDiff > 22 || tTimeDiff <= 7)
                    {
                        //Get CT_Yesterday JSON string
                        jsonCtString = GetJsonString(1024 * 1024 + 50 * 1024);
                    }
                }
            }

            Dictionary<string, CQIMetricsUI> metricsBySession = null;
            if (jsonCtString != null)
            {
                // The JSON is an object keyed by session id with CQIMetricsUI values; malformed
                // JSON throws here and is logged by OnTimeElapsed.
                metricsBySession = JsonConvert.DeserializeObject<Dictionary<string, CQIMetricsUI>>(jsonCtString);
            }

            CQIMetricsUI cqiMetricsUI = null;

            // Keys are compared with the decimal text of this process's session id, so key "2"
            // matches session 2.
            String thisSessionId = Utility.getCurrentSessionId().ToString();

            // A null dictionary becomes an empty sequence, so the loop finds nothing and the tick
            // ends without notifying.
            var sessionEntries = metricsBySession ?? Enumerable.Empty<KeyValuePair<string, CQIMetricsUI>>();
            foreach (var entry in sessionEntries)
            {
                if (entry.Key == thisSessionId)
                {
                    cqiMetricsUI = entry.Value;
                    break;
                }
            }

            // With no entry for this session, the shared notifier data is not touched and no event
            // is raised.
            if (cqiMetricsUI != null)
            {
                // Overwrites the timestamp from the shared data with Utility's current time before
                // the mapping step.
                cqiMetricsUI.timeStamp = Utility.GetTimeStamp();
                // Updates and returns the shared CQINotifierData instance, the same object Program
                // hands to the form.
                CQINotifierData tCQInotifierData = GetCQINotifierData(cqiMetricsUI);
                // This case only writes a trace; the values are left unchanged.
                if (tCQInotifierData.ProtocolValue.Equals("EDT"))
                {
                    if (tCQInotifierData.LatencyValue.Equals("64000") || tCQInotifierData.ICARTTValue.Equals("64000"))
                    {
                        Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "If ICA latency or ICA RTT is 64000 ms, it could be a known issue for NetScaler.");
                    }
                }

                // The first tick with data raises the event whatever the change state, unless
                // policy suppresses it, and returns early so the change check is skipped that
                // tick. While the event is suppressed or has no handler, the flag stays true and
                // later ticks go through the change check.
                if (mInitialNotification && NotificationEvent != null && !PolicyConfiguration.Instance.DoNotShowFirstNotification)
                {
                    NotificationEvent(false);
                    Logger.TraceCriticalMsg(MethodBase.GetCurrentMethod().Name, "Initial Connection Notification strength: User Notification : {0}", tCQInotifierData.ICAState);
                    mInitialNotification = false; //update flag to mark that initial notification has been sent
                    return;
                }

                // After the first notification, the event is raised only when IsPropertyChanged
                // reports a change from the setters applied in GetCQINotifierData.
                if (tCQInotifierData.IsPropertyChanged() && NotificationEvent != null)
                {
                    NotificationEvent(false);
                    Utility.LogNotificationAttributes(tCQInotifierData);
                }
            }
        }

        /// <summary>
        /// Gets the Notifier Attributes based on UI State
        /// </summary>
        /// <param name="cqimetrics"></param>
        internal CQINotifierData GetCQINotifierData(CQIMetricsUI cqimetrics)
        {

            // Fills the process-wide instance in place rather than building a new object;
            // StartUpdate is called before any property is assigned.
            CQINotifierData tCQINotifierData = CQINotifierData.Instance;
            tCQINotifierData.StartUpdate();

            // Each state sets title, message, popup image and tray icon together. Idle, Excellent,
            // Busy and BusyGraphSmooth use green. The other busy variants and Weak use a yellow
            // image with an orange tray icon. Poor is red, and None or any unlisted value falls to
            // the gray no-data set.
            switch (cqimetrics.ICAState)
            {
                case SessionState.Idle:
                    tCQINotifierData.NotificationTitle = Message.IdleTitle;
                    // Idle, Excellent, Weak and Poor take their message from policy configuration;
                    // the other states use fixed Message strings.
                    tCQINotifierData.NotificationMessage = PolicyConfiguration.Instance.IdleNotificationMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Green;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Green;
                    break;

                case SessionState.Excellent:
                    tCQINotifierData.NotificationTitle = Message.StrongConnectionTitle;
                    tCQINotifierData.NotificationMessage = PolicyConfiguration.Instance.StrongConnectionNotificationMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Green;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Green;
                    break;

                case SessionState.Busy:
                    tCQINotifierData.NotificationTitle = Message.BusyTitle;
                    tCQINotifierData.NotificationMessage = Message.GraphicRichSmoothlyMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Green;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Green;
                    break;

                case SessionState.BusyCDM:
                    tCQINotifierData.NotificationTitle = Message.BusyTitle;
                    tCQINotifierData.NotificationMessage = Message.FileRedirectionMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Yellow;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Orange;
                    break;

                case SessionState.BusyCPU:
                    tCQINotifierData.NotificationTitle = Message.BusyTitle;
                    tCQINotifierData.NotificationMessage = Message.HighLoadCPUMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Yellow;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Orange;
                    break;

                case SessionState.BusyGraphLag:
                    tCQINotifierData.NotificationTitle = Message.BusyTitle;
                    tCQINotifierData.NotificationMessage = Message.GraphicRichMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Yellow;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Orange;
                    break;

                case SessionState.BusyGraphSmooth:
                    tCQINotifierData.NotificationTitle = Message.BusyTitle;
                    tCQINotifierData.NotificationMessage = Message.GraphicRichSmoothlyMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Green;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Green;
                    break;

                case SessionState.BusyPrinting:
                    tCQINotifierData.NotificationTitle = Message.BusyTitle;
                    tCQINotifierData.NotificationMessage = Message.OnPrintingMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Yellow;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Orange;
                    break;

                case SessionState.Weak:
                    tCQINotifierData.NotificationTitle = Message.WeakConnectionTitle;
                    tCQINotifierData.NotificationMessage = PolicyConfiguration.Instance.WeakConnectionNotificationMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Yellow;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Orange;
                    break;

                case SessionState.Poor:
                    tCQINotifierData.NotificationTitle = Message.PoorConnectionTitle;
                    tCQINotifierData.NotificationMessage = PolicyConfiguration.Instance.PoorConnectionNotificationMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.Red;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Red;
                    break;

                case SessionState.None:
                default:
                    tCQINotifierData.NotificationTitle = Message.NoDataTitle;
                    tCQINotifierData.NotificationMessage = Message.NoDataMsg;
                    tCQINotifierData.NotificationImageName = Common.NotificationImage.NoData;
                    tCQINotifierData.TrayResourcename = Common.TrayIcon.Gray;
                    break;
            }

            //Placeholder metrics are shown when there is no data.
            if (cqimetrics.ICAState == SessionState.None)
            {
                // Only an exact None gets placeholders; a value handled by the default case still
                // copies rtt, Latency and protocol.
                tCQINotifierData.ICARTTValue = "???";
                tCQINotifierData.LatencyValue = "???";
                tCQINotifierData.ProtocolValue = "???";
            }
            else
            {
                tCQINotifierData.ICARTTValue = cqimetrics.rtt.ToString();
                tCQINotifierData.LatencyValue = cqimetrics.Latency.ToString();
                // IsUDP maps to "EDT" and anything else to "TCP"; the EDT check in DoTask depends
                // on this exact text.
                tCQINotifierData.ProtocolValue = cqimetrics.IsUDP ? "EDT" : "TCP";
            }

            //Set the session state of UI. The busy states are shown to the UI as a single state.
            tCQINotifierData.ICAState = cqimetrics.ICAState;
            // This relies on the enum order: every state from Busy through BusyCDM
            // is reported to the UI as Busy.
            if (tCQINotifierData.ICAState >= SessionState.Busy && tCQINotifierData.ICAState <= SessionState.BusyCDM)
            {
                tCQINotifierData.ICAState = SessionState.Busy;
            }

            return tCQINotifierData;
        }

        /// <summary>
        /// get the current timestamp in seconds
        /// </summary>
        private static int GetTimeStamp()
        {
            // Seconds since the Unix epoch, taken from the text of TotalSeconds: the first ten
            // characters are parsed, so "1234567890.75" yields 1234567890.
            return int.Parse((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds.ToString().Substring(0, 10));
        }

        /// <summary>
        /// Holder whose static field is initialized by the runtime once, no later than the first
        /// read of Instance, even when several threads read it at the same time.
        /// </summary>
        private class Nested
        {
            internal static readonly MemorySectionWalker mInstance = new MemorySectionWalker();
        }

    }
}
