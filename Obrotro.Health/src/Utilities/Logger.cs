using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obrotro.Health.Utilities
{
    /// <summary>
    /// Logger helper class. It just internally calls the core log module.
    /// this is to prevent change of Logger everywhere when start using CQILogger 
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// The lock object.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// Log levels of the traces that follow a function's steps
        /// </summary>
        public static class MessageLevel
        {
            public const int Function = 16;
        }

        /// <summary>
        /// Singleton instance of the log instance. The same instance can be used to trace debug, information, warning and error messages.
        /// There can be multiple instances of the log class.
        /// </summary>
        static LogInstance logInstance = null;

        /// <summary>
        /// Fixed Log sink, which can be set before creating logInstance.
        /// When creating logInstance, it will push this fixed sink to logInstance.
        /// </summary>
        static ILogSink fixedLogSink = null;

        /// <summary>
        /// Get or Set Fixed Log Sink, which is not affected by ConfigurationChanged event.
        /// </summary>
        public static ILogSink FixedLogSink
        {
            // A value set before Init is kept and handed to the instance that Init creates. A
            // value set after Init also updates the live instance. The lock stops this setter and
            // Init from interleaving.
            get { return fixedLogSink; }
            set
            {
                lock (lockObject)
                {
                    fixedLogSink = value;
                    if (logInstance != null)
                    {
                        logInstance.FixedLogSink = value;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the log instance once for the given base module.
        /// </summary>
        public static void Init(string baseModuleName)
        {
            // Only the first Init call takes effect; later calls return unchanged, whatever module
            // name or configuration they pass. Until Init runs, every Trace method below drops its
            // message without error.
            lock (lockObject)
            {
                if (logInstance != null)
                    return;

                logInstance = new LogInstance(baseModuleName) { FixedLogSink = fixedLogSink };
            }
        }

        /// <summary>
        /// Same first-call-wins rule as the other overload; appConfig is used only when no instance
        /// exists yet.
        /// </summary>
        public static void Init(string baseModuleName, Configuration appConfig)
        {
            lock (lockObject)
            {
                if (logInstance != null)
                    return;

                logInstance = new LogInstance(baseModuleName, appConfig) { FixedLogSink = fixedLogSink };
            }
        }

        /// <summary>
        /// Get or Set External ILogPrefixer. ExternalPrefixer will be passed to inner ILogSink when LogInstance created LogSink.
        /// </summary>
        public static ILogPrefixer ExternalPrefixer
        {
            // Unlike FixedLogSink, this value is not stored when no instance exists. Before Init,
            // reading returns null and setting is ignored.
            get { return logInstance != null ? logInstance.ExternalPrefixer : null; }
            set
            {
                if (logInstance != null)
                    logInstance.ExternalPrefixer = value;
            }
        }

        #region Legacy DebugMessages
        /// <summary>
        /// Debug message trace with the object. This trace information is considered nice to have and
        /// can be removed in the future or masked if the class considers it unnecessary
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugMsg(object obj)
        {
            // No log messages are expected to use this function as it is used by prerelease code.
        }

        /// <summary>
        /// Debug message trace with source as method name. 
        /// This provides more information to the caller
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugMsg(string source, object obj)
        {
            // No log messages are expected to use this function as it is used by prerelease code.
        }

        /// <summary>
        /// Logs the Debug Message.
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        [Conditional("DEBUG")]
        public static void DebugMsg(string source, string traceMessage, params object[] args)
        {
            // Because of the Conditional attribute, calls to these DebugMsg overloads are omitted
            // from callers built without the DEBUG symbol, and their arguments are never
            // evaluated.
            if (logInstance != null)
                logInstance.Trace(source, Category.Info, (int)PriorityCategory.DEBUG, traceMessage, args);
        }
        #endregion

        /// <summary>
        /// Logs the entry information of a method or a reference point
        /// </summary>
        /// <param name="source">Source is the calling member by default. e,g. method, property...</param>
        public static void TraceEntry([CallerMemberName] string source = "")
        {
            // The CallerMemberName default fills source with the calling method or property name,
            // so callers normally pass nothing. Entry and exit are logged under Category.Entry at
            // DEBUG priority.
            TraceEntryExit(source, (int)PriorityCategory.DEBUG, "Entry");
        }

        /// <summary>
        /// Logs the exit information of a method or a reference point.
        /// Method will internally use DEBUG priority for storing it to all logs/event viewer
        /// </summary>
        /// <param name="source">Source is the calling member by default. e,g. method, property...</param>
        public static void TraceExit([CallerMemberName] string source = "")
        {
            TraceEntryExit(source, (int)PriorityCategory.DEBUG, "Exit");
        }

        /// <summary>
        /// Logs the Entry/Exit trace message.
        /// </summary>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceEntryExitNoSrc(string traceMessage, params object[] args)
        {
            // The NoSrc variants pass a null source through to the log instance.
            TraceEntryExit(null, (int)PriorityCategory.DEBUG, traceMessage, args);
        }

        /// <summary>
        /// Logs the Entry/Exit trace message at DEBUG priorty.
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceEntryExit(string source, string traceMessage, params object[] args)
        {
            TraceEntryExit(source, (int)PriorityCategory.DEBUG, traceMessage, args);
        }

        /// <summary>
        /// Logs the Entry/Exit trace message.
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="logLevel">The log level.</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceEntryExit(string source, int logLevel, string traceMessage, params object[] args)
        {
            // Every entry/exit variant ends here; the category is always Entry and only the
            // priority varies.
            if (logInstance != null)
                logInstance.Trace(source, Category.Entry, logLevel, traceMessage, args);
        }

        #region TraceMessage
        /// <summary>
        /// Logs the event message.
        /// </summary>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceMsgNoSrc(string traceMessage, params object[] args)
        {
            TraceMsg(null, (int)PriorityCategory.NORMAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the event message.
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceMsg(string source, string traceMessage, params object[] args)
        {
            // Without an explicit level, messages go out at NORMAL priority.
            TraceMsg(source, (int)PriorityCategory.NORMAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the event message.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="logLevel">LogLevel is the priority of the log category. This ranges from 0 (most critical) to 9 (Verbose/Debug/Nice to have). By default the priority is 5</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">Arguments</param>
        public static void TraceMsg(string source, int logLevel, string traceMessage, params object[] args)
        {
            // Central path for Category.Info messages. The NoSrc, TraceVerbose and
            // TraceCriticalMsg wrappers differ only in the priority and source they pass.
            if (logInstance != null)
                logInstance.Trace(source, Category.Info, logLevel, traceMessage, args);
        }
        #endregion

        #region TraceBlockConnection
        /// <summary>
        /// Logs the strong connection message.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="logLevel">LogLevel is the priority of the log category. This ranges from 0 (most critical) to 9 (Verbose/Debug/Nice to have). By default the priority is 5</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">Arguments</param>
        public static void TraceStrongConnection(string source, int logLevel, string traceMessage, params object[] args)
        {
            // The five connection methods share one shape and differ only in the Category they
            // attach. The TraceCritical... wrappers below call them at CRITICAL priority.
            if (logInstance != null)
                logInstance.Trace(source, Category.StrongConnection, logLevel, traceMessage, args);
        }

        /// <summary>
        /// Logs the Idle Connection Message.
        /// <param name="source">Source is the calling member by default. e,g. method, property...</param>
        /// <param name="logLevel">LogLevel is the priority of the log category. This ranges from 0 (most critical) to 9 (Verbose/Debug/Nice to have). By default the priority is 5</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param> 
        /// </summary>
        public static void TraceIdleConnection(string source, int logLevel, string traceMessage, params object[] args)
        {
            if (logInstance != null)
                logInstance.Trace(source, Category.Idle, logLevel, traceMessage, args);
        }

        /// <summary>
        /// Logs the Busy Connection Message.
        /// </summary>
        /// <param name="source">Source is the calling member by default. e,g. method, property...</param>
        /// <param name="logLevel">LogLevel is the priority of the log category. This ranges from 0 (most critical) to 9 (Verbose/Debug/Nice to have). By default the priority is 5</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param> 
        public static void TraceBusyConnection(string source, int logLevel, string traceMessage, params object[] args)
        {
            if (logInstance != null)
                logInstance.Trace(source, Category.Busy, logLevel, traceMessage, args);
        }

        /// <summary>
        /// Logs the weak connection message.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="logLevel">LogLevel is the priority of the log category. This ranges from 0 (most critical) to 9 (Verbose/Debug/Nice to have). By default the priority is 5</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">Arguments</param>
        public static void TraceWeakConnection(string source, int logLevel, string traceMessage, params object[] args)
        {
            if (logInstance != null)
                logInstance.Trace(source, Category.WeakConnection, logLevel, traceMessage, args);
        }

        /// <summary>
        /// Logs the poor connection message.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="logLevel">LogLevel is the priority of the log category. This ranges from 0 (most critical) to 9 (Verbose/Debug/Nice to have). By default the priority is 5</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">Arguments</param>
        public static void TracePoorConnection(string source, int logLevel, string traceMessage, params object[] args)
        {
            if (logInstance != null)
                logInstance.Trace(source, Category.PoorConnection, logLevel, traceMessage, args);
        }
        #endregion
        #region TraceVerbose

        /// <summary>
        /// Logs the event message.
        /// </summary>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceVerboseNoSrc(string traceMessage, params object[] args)
        {
            // Verbose messages are ordinary Info entries at DEBUG priority, not a separate
            // category.
            TraceMsg(null, (int)PriorityCategory.DEBUG, traceMessage, args);
        }

        /// <summary>
        /// Logs the event message.
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceVerbose(string source, string traceMessage, params object[] args)
        {
            TraceMsg(source, (int)PriorityCategory.DEBUG, traceMessage, args);
        }

        /// <summary>
        /// Log the verbose messsage
        /// </summary>
        /// <param name="source"> the source to get source.tostring for trace</param>
        /// <param name="traceMessage"> traceMessage</param>
        /// <param name="args"> Arguments </param>
        public static void TraceVerbose(object source, string traceMessage, params object[] args)
        {
            // A null source object becomes an empty string here, whereas the NoSrc variants pass
            // null.
            TraceMsg(source != null ? source.ToString() : string.Empty, (int)PriorityCategory.DEBUG, traceMessage, args);
        }

        /// <summary>
        /// Trace verbose the enumerated list
        /// </summary>
        /// <typeparam name="T"> Enumerated type </typeparam>
        /// <param name="source"> source </param>
        /// <param name="list"> List to be traced </param>
        public static void TraceVerbose<T>(string source, System.Collections.Generic.IEnumerable<T> list)
        {
            // A null list logs nothing, and an empty list logs an empty message. Each element is
            // followed by a space, e.g. [1, 2] gives "1 2 ". A null element adds only its space.
            if (list != null)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                foreach (T element in list)
                {
                    sb.Append(element);
                    sb.Append(" ");
                }
                TraceVerbose(source, sb.ToString());
            }
        }

        /// <summary>
        /// Logs the event message.
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="logLevel">The log level.</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceVerbose(string source, int logLevel, string traceMessage, params object[] args)
        {
            // Priorities run from 0 (most critical) to 9. Raising anything below DEBUG up to DEBUG
            // keeps a verbose message from being logged as more urgent than DEBUG. Levels above
            // DEBUG pass through unchanged.
            if (logLevel < (int)PriorityCategory.DEBUG)
                logLevel = (int)PriorityCategory.DEBUG;

            TraceMsg(source, logLevel, traceMessage, args);
        }
        #endregion

        #region TraceWarning
        /// <summary>
        /// Logs the warning messages.
        /// Method will internally use PriorityCategory.NORMAL for storing it to all logs/event viewer
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceWarning(string source, string traceMessage, params object[] args)
        {
            // Warnings default to NORMAL priority; use the overload with logLevel to change it.
            TraceWarning(source, (int)PriorityCategory.NORMAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the warning messages.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="logLevel">LogLevel is the priority of the log category. This ranges from 0 (most critical) to 9 (Verbose/Debug/Nice to have). By default the priority is 5</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">Arguments</param>
        public static void TraceWarning(string source, int logLevel, string traceMessage, params object[] args)
        {
            if (logInstance != null)
                logInstance.Trace(source, Category.Warning, logLevel, traceMessage, args);
        }
        #endregion

        #region TraceErr
        /// <summary>
        /// Logs the error messages.
        /// Method will internally use PriorityCategory.NORMAL for storing it to all logs/event viewer
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceErr(string source, string traceMessage, params object[] args)
        {
            TraceErr(source, (int)PriorityCategory.NORMAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the error messages.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="logLevel">LogLevel is the priority of the log category. This ranges from 0 (most critical) to 9 (Verbose/Debug/Nice to have). By default the priority is 5</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="args">Arguments</param>
        public static void TraceErr(string source, int logLevel, string traceMessage, params object[] args)
        {
            if (logInstance != null)
                logInstance.Trace(source, Category.Error, logLevel, traceMessage, args);
        }
        #endregion

        #region TracePerformance

        /// <summary>
        /// Logs the performance info.
        /// Method will internally use PriorityCategory.NORMAL for storing it to all logs/event viewer
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TracePerformance(string source, string traceMessage, params object[] args)
        {
            // Performance entries have no priority overload and are always logged at NORMAL.
            if (logInstance != null)
                logInstance.Trace(source, Category.Performance, (int)PriorityCategory.NORMAL, traceMessage, args);
        }
        #endregion

        #region TraceException
        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., the object of a class, method, property...</param>
        /// <param name="description">Description</param>
        /// <param name="logLevel">LogLevel is the priority of the log category. This ranges from 0 (most critical) to 9 (Verbose/Debug/Nice to have). By default the priority is 5</param>
        /// <param name="ex">The ex.</param>
        /// <param name="bIncludeCallStack">if set to <c>true</c> [b include call stack].</param>
        /// <param name="bInnerException">if set to <c>true</c> [b inner exception].</param>
        private static void TraceException(object source, string description, int logLevel, Exception ex, bool bIncludeCallStack = true, bool bInnerException = false)
        {
            // Does nothing for a null exception or before Init. The entry is the description (if
            // any) and the message on separate lines, then the type and optionally the stack
            // trace, e.g. "Read failed\r\nAccess denied\r\nEXCEPTION:
            // System.UnauthorizedAccessException".
            if (ex == null || logInstance == null)
                return;

            StringBuilder sb = new StringBuilder(string.IsNullOrEmpty(description) ? ex.Message : string.Format("{0}\r\n{1}", description, ex.Message));
            sb.Append("\r\nEXCEPTION: ");
            sb.Append(ex.GetType().FullName);

            if (bIncludeCallStack && !string.IsNullOrEmpty(ex.StackTrace))
            {
                sb.Append("\r\n");
                sb.Append(ex.StackTrace);
            }
            // source goes through ToString, so callers may pass either an object or a method-name
            // string; a null source gives the base module name.
            logInstance.Trace(source?.ToString(), Category.Failure, logLevel, sb.ToString());

            // Each inner exception gets its own Failure entry, written after the outer one and
            // without the description. The recursion walks the whole chain, one entry per level.
            if (bInnerException && ex.InnerException != null)
            {
                TraceException(source, string.Empty, logLevel, ex.InnerException, bIncludeCallStack, bInnerException);
            }
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., the object of a class, method, property...</param>
        /// <param name="description">Description</param>
        /// <param name="ex">The ex.</param>
        /// <param name="bIncludeCallStack">if set to true, the exception's call stack is entered in the Logger</param>
        /// <param name="bInnerException">if set to true, the inner exception (if any) is also entered as an exception Logger entry</param>
        /// <remarks>
        /// Method will internally use PriorityCategory.NORMAL for storing it to all logs/event viewer
        /// </remarks>
        public static void TraceException(object source, string description, Exception ex, bool bIncludeCallStack = true, bool bInnerException = false)
        {
            // The public overloads fix the priority to NORMAL; only TraceCriticalException uses
            // another level.
            TraceException(source, description, (int)PriorityCategory.NORMAL, ex, bIncludeCallStack, bInnerException);
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., the object of a class, method, property...</param>
        /// <param name="ex">The ex.</param>
        /// <param name="bIncludeCallStack">if set to true, the exception's call stack is entered in the Logger</param>
        /// <param name="bInnerException">if set to true, the inner exception (if any) is also entered as an exception Logger entry</param>
        public static void TraceException(object source, Exception ex, bool bIncludeCallStack = true, bool bInnerException = false)
        {
            TraceException(source, string.Empty, (int)PriorityCategory.NORMAL, ex, bIncludeCallStack, bInnerException);
        }
        #endregion

        #region TraceCriticalMessage

        /// <summary>
        /// Logs the event message.
        /// </summary>
        /// <param name="source">ie., the class name </param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceCriticalMsg(string source, string traceMessage, params object[] args)
        {
            // The TraceCritical... wrappers fix the priority to CRITICAL and keep the category of
            // the method they forward to.
            TraceMsg(source, (int)PriorityCategory.CRITICAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the strong connection message.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceCriticalStrongConnection(string source, string traceMessage, params object[] args)
        {
            TraceStrongConnection(source, (int)PriorityCategory.CRITICAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the Idle Connection Message.
        /// <param name="source">Source is the calling member by default. e,g. method, property...</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param> 
        /// </summary>
        public static void TraceCriticalIdleConnection(string source, string traceMessage, params object[] args)
        {
            TraceIdleConnection(source, (int)PriorityCategory.CRITICAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the Busy Connection Message.
        /// </summary>
        /// <param name="source">Source is the calling member by default. e,g. method, property...</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param> 
        public static void TraceCriticalBusyConnection(string source, string traceMessage, params object[] args)
        {
            TraceBusyConnection(source, (int)PriorityCategory.CRITICAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the weak connection message.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceCriticalWeakConnection(string source, string traceMessage, params object[] args)
        {
            TraceWeakConnection(source, (int)PriorityCategory.CRITICAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the poor connection message.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceCriticalPoorConnection(string source, string traceMessage, params object[] args)
        {
            TracePoorConnection(source, (int)PriorityCategory.CRITICAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the warning messages.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceCriticalWarning(string source, string traceMessage, params object[] args)
        {
            TraceWarning(source, (int)PriorityCategory.CRITICAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the error messages.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., method, property...</param>
        /// <param name="traceMessage">traceMessage, message to be logged</param>
        /// <param name="args">Arguments</param>
        public static void TraceCriticalError(string source, string traceMessage, params object[] args)
        {
            TraceErr(source, (int)PriorityCategory.CRITICAL, traceMessage, args);
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="source">Source is the calling member. e.g., the object of a class, method, property...</param>
        /// <param name="description">Description</param>
        /// <param name="ex">The ex.</param>
        /// <param name="bIncludeCallStack">if set to true, the exception's call stack is entered in the Logger</param>
        /// <param name="bInnerException">if set to true, the inner exception (if any) is also entered as an exception Logger entry</param>
        public static void TraceCriticalException(object source, string description, Exception ex, bool bIncludeCallStack = true, bool bInnerException = false)
        {
            TraceException(source, description, (int)PriorityCategory.CRITICAL, ex, bIncludeCallStack, bInnerException);
        }
        #endregion
    }
}
