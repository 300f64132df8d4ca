using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using System.Diagnostics.Tracing;

namespace Obrotro.Health.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Diagnostics.Tracing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Web;
    using Obrotro.Health.api.Win32API;

    using NLog;
    using ConfigurationManager = System.Configuration.ConfigurationManager;

    /// <summary>
    /// Event source named in the manifest; the event IDs passed to WriteEvent below are what
    /// consumers filter on, so changing any ID breaks existing listeners and queries.
    /// </summary>
    [EventSourceAttribute(Name = "Obrotro-VDA-CQI")]
    internal sealed class EventLogEventSource : EventSource
    {
        public class Tasks
        {
            public const EventTask Error = (EventTask)0x1;
            public const EventTask Information = (EventTask)0x2;
            public const EventTask Warning = (EventTask)0x3;
            public const EventTask Failure = (EventTask)0x4;
            public const EventTask StrongConnection = (EventTask)0x5;
            public const EventTask WeakConnection = (EventTask)0x6;
            public const EventTask PoorConnection = (EventTask)0x7;
            public const EventTask Busy = (EventTask)0xa;
        } //End class
        public class Opcodes
        {
            public const EventOpcode Admin = (EventOpcode)0xB;
            public const EventOpcode Debug = (EventOpcode)0xC;
        } //End class

        private EventLogEventSource() { }
        private static EventLogEventSource mLog = new EventLogEventSource();
        public static EventLogEventSource Log { get { return mLog; } }

        [Event(1)]
        public void TraceError(string module, string msg)
        {
            // Every event method names its ID in an Event attribute, the same ID it passes to
            // WriteEvent; only the debug events also declare their channel and level.
            WriteEvent(1, module, msg);
        }

        [Event(2)]
        public void Info(string module, string msg) { WriteEvent(2, module, msg); }

        /// <summary>
        /// The ID here is 64, not a small sequential value; it pairs with 1064 in the admin set, so
        /// keep both aligned if renumbered.
        /// </summary>
        [Event(64)]
        public void TraceWarning(string module, string msg) { WriteEvent(64, module, msg); }

        [Event(128)]
        public void TraceFailure(string module, string msg) { WriteEvent(128, module, msg); }

        #region debug events, custom events

        #region debug event sink - channel: Debug

        /// <summary>
        /// Debug channel events take a level and message template; the "{0}: {1}" template expects
        /// exactly module then message.
        /// </summary>
        [Event(4, Level = EventLevel.Informational, Message = "{0}: {1}" ,Channel = EventChannel.Debug)]
        public void Private(string module, string msg) 
        {
            WriteEvent(4, module, msg); 
        }

        [Event(8, Level = EventLevel.Verbose, Message = "{0}: {1}" ,Channel = EventChannel.Debug)]
        public void Entry(string module, string msg)
        {
            WriteEvent(8, module, msg);
        }

        [Event(16, Level = EventLevel.Informational, Message = "{0}: {1}", Channel = EventChannel.Debug)]
        public void Performance(string module, string msg) 
        {
            WriteEvent(16, module, msg); 
        }

        [Event(256, Level = EventLevel.Verbose, Message = "{0}: {1}", Channel = EventChannel.Debug)]
        public void StartEnd(string module, string msg)
        {
            WriteEvent(256, module, msg);
        }

        #endregion debug event sink - channel: Debug

        /** Critical Admin events **/

        [Event(1001)]
        public void TraceCriticalError(string module, string msg)
        {
            // Admin events use the plain event ID plus 1000 (1, 2, 5, 6, 7, 10, 64, 128 become
            // 1001 through 1128), so a matching pair can be found by adding or subtracting 1000.
            WriteEvent(1001, module, msg);
        }

        [Event(1002)]
        public void TraceCriticalMsg(string module, string msg) { WriteEvent(1002, module, msg); }
        [Event(1005)]
        public void TraceCriticalStrongConnection(string module, string msg) { WriteEvent(1005, module, msg); }

        [Event(1006)]
        public void TraceCriticalWeakConnection(string module, string msg) { WriteEvent(1006, module, msg); }

        [Event(1007)]
        public void TraceCriticalPoorConnection(string module, string msg) { WriteEvent(1007, module, msg); }

        [Event(1064)]
        public void TraceCriticalWarning(string module, string msg) { WriteEvent(1064, module, msg); }

        [Event(1128)]
        public void TraceCriticalFailure(string module, string msg) { WriteEvent(1128, module, msg); }

        [Event(1010)]
        public void TraceCriticalBusy(string module, string msg) { WriteEvent(1010, module, msg); }


        #endregion debug events, custom events
    }

    /// <summary>
    /// This is the class that I you use to log
    /// </summary>
    public class LogInstance : ILogInstance
    {
        private readonly object lockObject = new object();
        private string mBaseSourceModuleName;
        private bool mIncludeLocationInfo;
        /// <summary>
        /// Replaced as a whole array under lockObject and never mutated in place, so Trace can
        /// enumerate it without taking the lock.
        /// </summary>
        private LogInstance.LogSink[] mTraceSinks = new LogSink[0];
        private UnitTestLogSink mFixedLogSink;

        #region private implementation

        private class WindowsEventLogSink : SimpleLogSink
        {
            public WindowsEventLogSink(int maxLevel) : base(maxLevel)
            {
            }

            /// <summary>
            /// Categories not listed, such as the connection-quality ones and Busy, are silently
            /// dropped by this sink; those go only through the admin channel sink.
            /// </summary>
            public override void Trace(string moduleName, Category category, int level, string message)
            {
                switch (category)
                {
                    case Category.Error:
                        EventLogEventSource.Log.TraceError(moduleName, message);
                        break;
                    case Category.Info:
                        EventLogEventSource.Log.Info(moduleName, message);
                        break;
                    case Category.Warning:
                        EventLogEventSource.Log.TraceWarning(moduleName, message);
                        break;
                    case Category.Failure:
                        EventLogEventSource.Log.TraceFailure(moduleName, message);
                        break;
                    case Category.Private:
                        EventLogEventSource.Log.Private(moduleName, message);
                        break;
                    case Category.Entry:
                        EventLogEventSource.Log.Entry(moduleName, message);
                        break;
                    case Category.Performance:
                        EventLogEventSource.Log.Performance(moduleName, message);
                        break;
                    case Category.StartEnd:
                        EventLogEventSource.Log.StartEnd(moduleName, message);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes only the categories that have an admin counterpart; Private, Entry, Performance
        /// and StartEnd fall through the switch and are not written.
        /// </summary>
        private class EventLogAdminChannelSink : SimpleLogSink{

            private bool isServerSession;
            private string serverMessageSuffix;

            private bool IsWindowsServer()
            {
                // The argument is the Shell IsOS selector checked for a server OS; the result is
                // fixed for this sink's lifetime.
                return ShlwAPI.IsOS(29);
            }
            
            public EventLogAdminChannelSink(int maxLevel) : base(maxLevel) {
                if (IsWindowsServer()) {
                    isServerSession = true;
                    // The session ID is captured once at construction, so every later admin event
                    // carries the session of the process when the sink was made.
                    var sessionId = CtxSession.GetCurrentSessionId();
                    serverMessageSuffix = String.Format("{0}SessionID: {1}", Environment.NewLine, sessionId);
                }
            }

            public override void Trace(string moduleName, Category category, int level, string message) {
                // suffix session ID for Server product only
                var content = message;
                if (isServerSession) {
                    content = message + serverMessageSuffix;
                }
                // log into EventLog - Channel = EventSourceLevel.Admin
                switch (category) {
                    case Category.Info:
                        EventLogEventSource.Log.TraceCriticalMsg(moduleName, content);
                        break;

                    case Category.Warning:
                        EventLogEventSource.Log.TraceCriticalWarning(moduleName, content);
                        break;

                    case Category.Error:
                        EventLogEventSource.Log.TraceCriticalError(moduleName, content);
                        break;

                    case Category.Failure:
                        EventLogEventSource.Log.TraceCriticalFailure(moduleName, content);
                        break;

                    case Category.StrongConnection:
                        EventLogEventSource.Log.TraceCriticalStrongConnection(moduleName, content);
                        break;

                    case Category.WeakConnection:
                        EventLogEventSource.Log.TraceCriticalWeakConnection(moduleName, content);
                        break;

                    case Category.PoorConnection:
                        EventLogEventSource.Log.TraceCriticalPoorConnection(moduleName, content);
                        break;

                    case Category.Busy:
                        EventLogEventSource.Log.TraceCriticalBusy(moduleName, content);
                        break;
                }
            }

        }

        /// <summary>
        /// Routes every message, at any level, to the externally supplied ILogSink; Enabled always
        /// returns true, so level filtering is left to that sink.
        /// </summary>
        private class UnitTestLogSink : LogSink
        {
            internal ILogSink Sink { get; set; }

            public override bool Enabled(Category category, int level)
            {
                return true;
            }

            public override void Trace(string source, Category category, int level, string message)
            {
                switch (category)
                {
                    case Category.Entry:
                        // Level 5 and level 1 are the defaults used by the parameterless
                        // overloads, so the matching overload is chosen to keep the round trip
                        // identical.
                        if (level == 5)
                        {
                            // The source module name is passed as the only format argument, so the
                            // receiving sink sees the already composed message as its format
                            // string.
                            Sink.TraceEntryExit(message, new object[] { source });
                        }
                        else
                        {
                            Sink.TraceEntryExit(level, message, new object[] { source });
                        }

                        break;
                    case Category.Info:
                        if (level == 1)
                        {
                            Sink.TraceMsg(message, new object[] { source });
                        }
                        else
                        {
                            Sink.TraceMsg(level, message, new object[] { source });
                        }

                        break;
                    case Category.Error:
                        Sink.TraceErr(message, new object[] { source });
                        break;
                    case Category.Performance:
                        Sink.TracePerformance(message, new object[] { source });
                        break;
                    default:
                        Sink.TraceMsg(level, message, new object[] { source });
                        break;
                }
            }
        }

        private abstract class LogSink
        {
            public abstract bool Enabled(Category category, int level);

            public abstract void Trace(string moduleName, Category category, int level, string message);
        }

        private abstract class SimpleLogSink : LogSink
        {
            private readonly int maxLevel;

            protected SimpleLogSink(int maxLevel)
            {
                this.maxLevel = maxLevel;
            }

            public override bool Enabled(Category category, int level)
            {
                // Lower levels are more important: a message passes when its level is at or below
                // the configured maximum, e.g. maxLevel 3 accepts levels 0 to 3 and rejects 5.
                return level <= maxLevel;
            }
        }

        private class ConsoleLogSink : SimpleLogSink
        {
            public ConsoleLogSink(int maxLevel) : base(maxLevel)
            {
            }

            public override void Trace(string moduleName, Category category, int level, string message)
            {
                // Locks per sink instance so lines from concurrent threads are not interleaved.
                lock (this)
                {
                    Console.WriteLine(string.Format("{0}: {1}", moduleName, message));
                }
            }
        }

        private class DebugLogSink : SimpleLogSink
        {
            public DebugLogSink(int maxLevel) : base(maxLevel)
            {
            }

            public override void Trace(string moduleName, Category category, int level, string message)
            {
                lock (this)
                {
                    Debug.WriteLine(string.Format("{0}: {1}", moduleName, message));
                }
            }
        }

        //Writting logs to log file
        private class FileLogSink : SimpleLogSink
        {
            /// <summary>
            /// Shared across all FileLogSink instances so two sinks on the same full path reuse one
            /// StreamWriter instead of failing on a locked file.
            /// </summary>
            private static readonly IDictionary<string, StreamWriter> knownLogFiles = new Dictionary<string, StreamWriter>();

            private static readonly int ProcessId = Process.GetCurrentProcess().Id;
            protected readonly StreamWriter theFile;
            protected readonly string mLogFilePath;

            public FileLogSink(int maxLevel, string fileName, bool overwriteLogFile) : base(maxLevel)
            {
                try
                {
                    lock (knownLogFiles)
                    {
                        mLogFilePath = Path.GetFullPath(fileName);
                        // Reused writer: the header is not written again and the overwrite flag is
                        // ignored for a path already opened in this process.
                        if (knownLogFiles.TryGetValue(mLogFilePath, out theFile))
                        {
                            return;
                        }
                        // Append keeps earlier content and marks the restart; otherwise the file
                        // is truncated or created with the format header.
                        if (!overwriteLogFile && File.Exists(mLogFilePath))
                        {
                            theFile = File.AppendText(mLogFilePath);
                            knownLogFiles.Add(mLogFilePath, theFile);
                            theFile.WriteLine("************************************* Start of new log ***********************************");
                        }
                        else
                        {
                            // Directory is created first because File.CreateText fails when the
                            // folder is missing.
                            FileUtilities.CreateDirectory(Path.GetDirectoryName(mLogFilePath));
                            theFile = File.CreateText(mLogFilePath);
                            knownLogFiles.Add(mLogFilePath, theFile);
                            theFile.WriteLine("******************************************************************************************");
                            theFile.WriteLine("* Log Format: TimeStamp, ProcessId, Managed Thread Id, Wind32 Thread Id, Trace Message   *");
                            theFile.WriteLine("******************************************************************************************");
                        }
                    }
                }
                catch (Exception e)
                {
                    //do nothing
                }
            }

            public override void Trace(string moduleName, Category category, int level, string message)
            {
                // Locking on the writer serializes every sink that shares it through knownLogFiles.
                lock (theFile ?? (object)this)
                {
                    if (theFile != null)
                    {
                        // Thread IDs are padded to four digits, e.g. managed thread 7 prints as
                        // 0007.
                        theFile.WriteLine("{0} {1} {2,4:0000} {3,4:0000} : {4}: {5}",
                                          DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture),
                                          ProcessId, Thread.CurrentThread.ManagedThreadId, Kernel32API.GetCurrentWin32ThreadId(),
                                          moduleName, message);
                        theFile.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Reuses FileLogSink's file handling but always passes true for overwrite, so the JSON
        /// file is recreated each time regardless of the argument.
        /// </summary>
        private class JsonLogSink : FileLogSink
        {
            private static readonly IDictionary<string, StreamWriter> knownLogFiles = new Dictionary<string, StreamWriter>();
            private static readonly int ProcessId = Process.GetCurrentProcess().Id;
            public JsonLogSink(int maxLevel, string fileName, bool overwriteLogFile) : base(maxLevel, fileName, true)
            {
            }

            public override void Trace(string moduleName, Category category, int level, string message)
            {
                lock (theFile ?? (object)this)
                {
                    if (theFile != null)
                    {
                        // Doubled braces produce literal JSON braces in the format string; module
                        // name and message are inserted as JSON string content.
                        theFile.WriteLine(@"{{""date"":""{0}"",""pid"":""{1}"",""mtid"":""{2}"",""tid"":""{3}"",""source"":""{4}"",""msg"":""{5}""}}",                            
                            DateTime.Now.ToString("MM/dd/yy HH:mm:ss.fff", CultureInfo.InvariantCulture),
                            ProcessId, 
                            Thread.CurrentThread.ManagedThreadId, 
                            Kernel32API.GetCurrentWin32ThreadId(),
                            HttpUtility.JavaScriptStringEncode(moduleName),
                            HttpUtility.JavaScriptStringEncode(message));
                        theFile.Flush();
                    }
                }
            }
        }
        private class NLogLogSink : SimpleLogSink
        {
            private static readonly int ProcessId = Process.GetCurrentProcess().Id;

            private NLog.Logger mLogger;

            /// <summary>
            /// Replaces the process-wide NLog configuration, so creating a second instance
            /// redirects all NLog output to the latest file name.
            /// </summary>
            public NLogLogSink(int maxLevel, string fileName, bool overwriteLogFile) : base(maxLevel)
            {
                // Step 1. Create configuration object 
                var config = new NLog.Config.LoggingConfiguration();

                // Step 2. Create targets and add them to the configuration 
                var fileTarget = new NLog.Targets.FileTarget();
                fileTarget.Name = "file";
                config.AddTarget(fileTarget);

                // Step 3. Set target properties 
                fileTarget.FileName = fileName;
                fileTarget.DeleteOldFileOnStartup = overwriteLogFile; //remove old file in the beginning of a session
                // 5242880 bytes is 5 * 1024 * 1024, i.e. 5 MB; above that the file is rolled into
                // an archive.
                fileTarget.ArchiveAboveSize = 5242880; // Archive files over 5242880 or 5MB bytes.

                // Multiple process can have the same filename open with the KeepFileOpen and ConcurrentWrites properties.
                // file access mode, If true, the log file will only be opened when writing, and closed in between. Making this true significantly reduces performance.
                fileTarget.KeepFileOpen = true;
                //sequential discrimination by the replacement of numbers filename in an archive 
                fileTarget.ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.DateAndSequence;
                //date time format for archived log file name
                fileTarget.ArchiveDateFormat = "yyyy-MM-dd_HH-mm-ss";

                // only one archived log files
                fileTarget.MaxArchiveFiles = 1;

                // Step 4. Define rules 
                fileTarget.Layout = @"${message}";

                // Step 6a. Define the Rule 
                var rule = new NLog.Config.LoggingRule("*", NLog.LogLevel.Trace, fileTarget);

                // Step 6b. Add rule to the configuration 
                config.LoggingRules.Add(rule);

                // Step 7. Activate the configuration 
                NLog.LogManager.Configuration = config;

                //Create a logger
                mLogger = NLog.LogManager.GetCurrentClassLogger();

                //NOTE: Currently can only support 1 log per app (i.e. NLog.Logger and its filename are static)
                string logFilePath = Path.GetFullPath(fileName);                
                // Checked after NLog is configured and DeleteOldFileOnStartup may have removed the
                // file, so this reflects the file state at that point.
                if (!overwriteLogFile && File.Exists(logFilePath))
                {
                    mLogger.Info("************************************* Start of new log ***********************************");
                }
                else
                {
                    mLogger.Info("******************************************************************************************");
                    mLogger.Info("* Log Format: TimeStamp, ProcessId, Managed Thread Id, Wind32 Thread Id, Trace Message   *");
                    mLogger.Info("******************************************************************************************");
                }
            }

            /// <summary>
            /// Error and Failure both map to NLog Error; Warning maps to Warn; every other
            /// category, including connection-quality ones, is written as Info.
            /// </summary>
            public override void Trace(string moduleName, Category category, int level, string message)
            {
                switch (category)
                {
                    case Category.Error:
                    case Category.Failure:
                        mLogger.Error(String.Format("{0} {1} {2,4:0000} {3,4:0000} : {4}: {5}",
                                                    DateTime.Now.ToString("MM/dd/yy HH:mm:ss.fff", CultureInfo.InvariantCulture),
                                                    ProcessId, Thread.CurrentThread.ManagedThreadId, Kernel32API.GetCurrentWin32ThreadId(),
                                                    moduleName, message));
                        break;
                    case Category.Warning:
                        mLogger.Warn(String.Format("{0} {1} {2,4:0000} {3,4:0000} : {4}: {5}",
                                                    DateTime.Now.ToString("MM/dd/yy HH:mm:ss.fff", CultureInfo.InvariantCulture),
                                                    ProcessId, Thread.CurrentThread.ManagedThreadId, Kernel32API.GetCurrentWin32ThreadId(),
                                                    moduleName, message));
                        break;
                    default:
                        mLogger.Info(String.Format("{0} {1} {2,4:0000} {3,4:0000} : {4}: {5}",
                                                   DateTime.Now.ToString("MM/dd/yy HH:mm:ss.fff", CultureInfo.InvariantCulture),
                                                   ProcessId, Thread.CurrentThread.ManagedThreadId, Kernel32API.GetCurrentWin32ThreadId(),
                                                   moduleName, message));
                        break;
                } 
            }
        } 
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="LogInstance"/> class.
        /// It gets all the parameters from app.config file when the log is instantiated
        /// </summary>
        /// <param name="baseModuleName">Base name of the module.</param>
        public LogInstance(string baseModuleName)
        {
            // Reads from the running application's config through ConfigurationManager.
            Init(baseModuleName, x => ConfigurationManager.AppSettings[x]);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogInstance"/> class.
        /// It gets all the parameters from the passed-in appconfig file when the log is instantiated
        /// </summary>
        /// <param name="baseModuleName">Base name of the module.</param>
        /// <param name="appConfig">The application config.</param>
        public LogInstance(string baseModuleName, Configuration appConfig)
        {
            // The switches and the per-sink levels are all read through appConfig.
            if (appConfig == null)
            {
                throw new ArgumentNullException("appConfig");
            }
            Init(baseModuleName, CreateConfigurationAdapter(appConfig));
        }

        #region configuration handling

        private static Func<string, string> CreateConfigurationAdapter(Configuration appConfig)
        {
            return
                x =>
                    {
                        var element = appConfig.AppSettings.Settings[x];
                        if (element == null)
                        {
                            return null;
                        }
                        return element.Value;
                    };
        }

        /// <summary>
        /// Looks up the key prefix plus "Level", e.g. "LogToFileLevel"; a missing or non-numeric
        /// value gives the default of 5.
        /// </summary>
        private static int GetLogLevelFromConfig(Func<string, string> appSettings, string configPrefix)
        {
            var logLevel = 5;
            int loggingLevelFromConfig;
            if (Int32.TryParse(appSettings(configPrefix + "Level"), NumberStyles.Integer, CultureInfo.CurrentCulture, out loggingLevelFromConfig))
            {
                logLevel = loggingLevelFromConfig;
            }
            return logLevel;
        }

        #endregion

        /// <summary>
        /// Initializes the specified    .
        /// </summary>
        /// <param name="baseModuleName">Name of the base module.</param>
        /// <param name="appSettings">The callback to retrieve setting values.</param>
        private void Init(string baseModuleName, Func<string, string> appSettings)
        {
            // A sink failing mid-construction skips the remaining sinks but keeps those already
            // built, since the list is assigned after the catch.
            lock (lockObject)
            {
                var traceSinks = new List<LogSink>();
                try
                {
                    bool overwriteLog = false;
                    // Only the exact string "1" enables a sink; "true" or " 1" do not.
                    if ("1" == appSettings("LogToConsole"))
                    {
                        traceSinks.Add(new ConsoleLogSink(GetLogLevelFromConfig(appSettings, "LogToConsole")));
                    }
                    if ("1" == appSettings("LogToDebug"))
                    {
                        traceSinks.Add(new DebugLogSink(GetLogLevelFromConfig(appSettings, "LogToDebug")));
                    }
                    if ("1" == appSettings("LogToEvent"))
                    {
                        traceSinks.Add(new WindowsEventLogSink(GetLogLevelFromConfig(appSettings, "LogToEvent")));
                        // The admin channel sink is always added at level 0, so only level 0
                        // messages reach it whatever LogToEventLevel says.
                        traceSinks.Add(new EventLogAdminChannelSink((int)PriorityCategory.CRITICAL));
                    }
                    if ("1" == appSettings("OverwriteLogFile"))
                    {
                        overwriteLog = true;
                    }
                    string logFile = appSettings("LogFileName");
                    if (!String.IsNullOrEmpty(logFile))
                    {
                        try
                        {
                            // ExpandEnvironmentVariables leaves unknown variables as literal text,
                            // so the path may still contain %NAME% afterwards.
                            logFile = Environment.ExpandEnvironmentVariables(logFile);
                        }
                        catch (Exception ex)
                        {
                            //env var didn't exist
                        }

                        // The file sink needs only LogFileName to be set; there is no separate
                        // on/off switch for it.
                        traceSinks.Add(new NLogLogSink(GetLogLevelFromConfig(appSettings, "LogToFile"), logFile, overwriteLog));

                        if ("1" == appSettings("LogToJson"))
                        {
                            // *. json file name
                            string jsonFile = System.IO.Path.Combine(Path.GetDirectoryName(logFile),
                                                                     Path.GetFileNameWithoutExtension(logFile) +
                                                                     ".json");
                            traceSinks.Add(new JsonLogSink(GetLogLevelFromConfig(appSettings, "LogToJson"), jsonFile, overwriteLog));
                        }
                    }
                    mIncludeLocationInfo = appSettings("LogLocation") == "1";

                    mBaseSourceModuleName = baseModuleName;
                }
                catch
                {
                    //Do Nothing
                }
                mTraceSinks = traceSinks.ToArray();
            }
        }

        /// <summary>
        /// This method outputs a debug message along with current application information.
        /// This method is a No-Op call in retail builds.
        /// </summary>
        /// <param name="obj">Object to print.</param>
        [Conditional("DEBUG")]
        public void DebugMsg(object obj)
        {
            // A null object is replaced with the text "null" so the format call still has one
            // argument.
            Trace(null, Category.Info, 1, "{0}", obj ?? "null");
        }

        /// <summary>
        /// This method outputs a debug message along with current application information.
        /// This method is a No-Op call in retail builds.
        /// </summary>
        /// <param name="traceMessage">The debug message string.</param>
        /// <param name="args">The debug message parameters.</param>
        [Conditional("DEBUG")]
        public void DebugMsg(string traceMessage, params object[] args)
        {
            Trace(null, Category.Info, 1, traceMessage, args);
        }

        /// <summary>
        /// Writes an entry/exit log message.
        /// </summary>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The arguments.</param>
        public void TraceEntryExit(string traceMessage, params object[] args)
        {
            // Entry/exit messages default to level 5, so they are filtered out by any sink whose
            // maximum level is below 5.
            Trace(null, Category.Entry, 5, traceMessage, args);
        }
        /// <summary>
        /// Writes an entry/exit log message
        /// </summary>
        /// <param name="level">precedence level</param>
        /// <param name="traceMessage">the message</param>
        /// <param name="args">the arguments</param>
        public void TraceEntryExit(Int32 level, string traceMessage, params object[] args)
        {
            Trace(null, Category.Entry, level, traceMessage, args);
        }

        /// <summary>
        /// Trace with log level mapping
        /// </summary>
        /// <param name="logLevel">the current mapped log level</param>
        /// <param name="traceMessage">the message needs logged</param>
        /// <param name="args">the arguments</param>
        public void TraceMsg(SeverityLevel logLevel, string traceMessage, params object[] args)
        {
            // The SeverityLevel value is used directly as the numeric level compared against each
            // sink's maximum.
            Trace(null, Category.Info, (int)logLevel, traceMessage, args);
        }
        /// <summary>
        /// Writes an informational log message.
        /// </summary>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The arguments.</param>
        public void TraceMsg(string traceMessage, params object[] args)
        {
            Trace(null, Category.Info, 1, traceMessage, args);
        }

        /// <summary>
        /// Writes an error log message.
        /// </summary>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The arguments.</param>
        public void TraceErr(string traceMessage, params object[] args)
        {
            Trace(null, Category.Error, 1, traceMessage, args);
        }

        /// <summary>
        /// Writes a performance log message.
        /// </summary>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">The arguments.</param>
        public void TracePerformance(string traceMessage, params object[] args)
        {
            Trace(null, Category.Performance, 1, traceMessage, args);
        }

        /// <summary>
        /// Gets or sets the fixed log sink.
        /// NOTE: A fixed log sink is added to any other log sinks (where applicable), and will
        /// be automatically included in case of creating the log sinks from config file.
        /// </summary>
        /// <value>
        /// The fixed log sink.
        /// </value>
        public ILogSink FixedLogSink
        {
            get { return mFixedLogSink == null ? null : mFixedLogSink.Sink; }
            set
            {
                lock (lockObject)
                {
                    // Builds a new array and swaps it in, so a concurrent Trace keeps enumerating
                    // the old array unaffected.
                    var traceSinks = mTraceSinks.ToList();
                    if (mFixedLogSink != null)
                    {
                        traceSinks.Remove(mFixedLogSink);
                        mFixedLogSink = null;
                    }
                    if (value != null)
                    {
                        // A setting of null only removes the previous fixed sink.
                        mFixedLogSink = new UnitTestLogSink {Sink = value};
                        traceSinks.Add(mFixedLogSink);
                    }
                    mTraceSinks = traceSinks.ToArray();
                }
            }
        }

        public ILogPrefixer ExternalPrefixer { get; set; }

		//The main work is done here. Given a msg, it composes the final message. 
        //Then it loops thru each appender to ask them to log it (if they passed the Enabled test)
        //"This method should be publicly available so it can be called directly for optimal performance (caller is responsible for checking LogEnabled
        internal void Trace(string moduleName, Category category, Int32 level, string message, params object[] args)
        {
            //Human-readable log prints the thread ID (both internal .NET thread number and the global Win32 thread ID)
            //Also prints a prefix if it was provided.
            if (string.IsNullOrEmpty(moduleName))
            {
                moduleName = mBaseSourceModuleName;
            }

            // The message is composed at most once per call and only if some sink is enabled, so
            // fully disabled calls cost no formatting.
            string composedMessage = null; //We format the message (and locations) lazily - only on demand

            foreach (var sink in mTraceSinks)
            {
                if (sink.Enabled(category, level))
                {
                    if (composedMessage == null)
                    {
                        try
                        {
                            var sb = new StringBuilder();
                            if (ExternalPrefixer != null)
                            {
                                ExternalPrefixer.PrefixTrace(sb);
                            }
                            if (mIncludeLocationInfo)
                            {
                                FormatLocationInfo(sb);
                            }
                            // A message containing braces but no args can fail here; the catch
                            // below then logs the raw format string together with the exception.
                            sb.AppendFormat(CultureInfo.InvariantCulture, message, args);                            
                            composedMessage = sb.ToString();
                        }
                        catch (Exception e)
                        {
                            //Could not format message...
                            composedMessage = string.Format("Message format \"{0}\" failed:\n{1}", message, e);
                        }
                    }

                    try
                    {
                        // One failing sink does not stop the remaining sinks from receiving the
                        // message.
                        sink.Trace(moduleName, category, level, composedMessage);
                    }
                    catch (Exception)
                    {
                        //do nothing
                    }
                }
            }
        }


        /// <summary>
        /// Format location information (file name and line number) to a StringBuilder string
        /// If this class will be heavily used, we may consider to enhance it for performance later,
        /// currently, since it is called when logging is enabled to log messages to file,
        /// performance will not impact on general scenarios.
        /// </summary>
        /// <param name="sb">string builder to apend location information</param>
        //It outputs the file name and the line number (but only if it is called by a component that was built with full symbol information)
        private static void FormatLocationInfo(StringBuilder sb)
        {
            try
            {
                // Skipping 3 frames passes over this method, Trace and the public wrapper; it is
                // correct only when called through exactly one wrapper level.
                var stackTrace = new StackTrace(3, true);
                var calledFunction = stackTrace.GetFrame(0);
                if (!string.IsNullOrEmpty(calledFunction.GetFileName()))
                {
                    // File name left-aligned in 30 columns and the line as "L" plus 5 columns, so
                    // columns line up in the log.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0, -30} ", Path.GetFileName(calledFunction.GetFileName()));
                    if (calledFunction.GetFileLineNumber() > 0)
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "L{0, -5} ", calledFunction.GetFileLineNumber());
                    }
                }
            }
            catch (Exception)
            {
                //do nothing
            }
        }
    }
}
