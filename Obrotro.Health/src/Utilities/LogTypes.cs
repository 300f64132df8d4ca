using System.Text;

namespace Obrotro.Health.Utilities
{
    /// <summary>
    /// Kind of a log entry; the sinks route on it
    /// </summary>
    public enum Category
    {
        Info,
        Entry,
        Error,
        Warning,
        Failure,
        Private,
        Performance,
        StartEnd,
        StrongConnection,
        WeakConnection,
        PoorConnection,
        Busy,
        Idle
    }

    /// <summary>
    /// Priority of a log entry, from 0 (most critical) to 9 (verbose); a sink writes the entries
    /// at or below its level
    /// </summary>
    public enum PriorityCategory
    {
        CRITICAL = 0,
        NORMAL = 5,
        DEBUG = 8,
        VERBOSE = 9
    }

    /// <summary>
    /// Severity that a caller maps to a log level
    /// </summary>
    public enum SeverityLevel
    {
    }

    /// <summary>
    /// A log that composes and writes messages
    /// </summary>
    public interface ILogInstance
    {
        ILogSink FixedLogSink { get; set; }

        ILogPrefixer ExternalPrefixer { get; set; }

        void TraceEntryExit(string traceMessage, params object[] args);

        void TraceEntryExit(int level, string traceMessage, params object[] args);

        void TraceMsg(SeverityLevel logLevel, string traceMessage, params object[] args);

        void TraceMsg(string traceMessage, params object[] args);

        void TraceErr(string traceMessage, params object[] args);

        void TracePerformance(string traceMessage, params object[] args);
    }

    /// <summary>
    /// An outside receiver of every log entry, such as a test's
    /// </summary>
    public interface ILogSink
    {
        void TraceEntryExit(string traceMessage, params object[] args);

        void TraceEntryExit(int level, string traceMessage, params object[] args);

        void TraceMsg(string traceMessage, params object[] args);

        void TraceMsg(int level, string traceMessage, params object[] args);

        void TraceErr(string traceMessage, params object[] args);

        void TracePerformance(string traceMessage, params object[] args);
    }

    /// <summary>
    /// Writes a prefix in front of every composed message
    /// </summary>
    public interface ILogPrefixer
    {
        void PrefixTrace(StringBuilder sb);
    }

    /// <summary>
    /// Processor architecture from PROCESSOR_ARCHITECTURE
    /// </summary>
    public enum GalretiaProcessorArchitecture
    {
        X86,
        AMD64,
        IA64
    }
}
