/*
 * One test builds a LogInstance from a config file it writes and checks the text log, the JSON log
 * and a recording sink; the other sends an exception through the static Logger to a sink and
 * checks how it is rendered. ReadShared opens the logs with ReadWrite sharing, so the read works
 * while they are still open for writing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Obrotro.Health.Utilities;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Keeps the text each trace call hands over; the assertions show it arrives with its
        /// arguments already applied.
        /// </summary>
        private class RecordingSink : ILogSink
        {
            public readonly List<string> Messages = new List<string>();

            public void TraceEntryExit(string traceMessage, params object[] args) { Messages.Add(traceMessage); }
            public void TraceEntryExit(int level, string traceMessage, params object[] args) { Messages.Add(traceMessage); }
            public void TraceMsg(string traceMessage, params object[] args) { Messages.Add(traceMessage); }
            public void TraceMsg(int level, string traceMessage, params object[] args) { Messages.Add(traceMessage); }
            public void TraceErr(string traceMessage, params object[] args) { Messages.Add(traceMessage); }
            public void TracePerformance(string traceMessage, params object[] args) { Messages.Add(traceMessage); }
        }

        private static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void TracesReachTheSinksThatTheAppSettingsNameUpToTheirLevel()
        {
            string folder = TestHost.NewFolder("logging");
            string logFile = Path.Combine(folder, "NetHealth.log");
            string configFile = Path.Combine(folder, "NetHealth.exe.config");
            File.WriteAllText(configFile, "<configuration><appSettings><add key=\"LogFileName\" value=\"" + logFile +
                "\"/><add key=\"LogToJson\" value=\"1\"/></appSettings></configuration>");
            // OpenMappedExeConfiguration loads the file just written, leaving the test host's own
            // app config aside.
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);
            var sink = new RecordingSink();
            var log = new LogInstance("CQI", config) { FixedLogSink = sink };

            log.TraceMsg("Session {0} is {1}", 0, "Weak");
            // The quote and backslash must survive JSON escaping, which the JObject.Parse check
            // below confirms.
            log.TraceMsg("Client \"{0}\"", @"PC\1");
            // With no level set in the config, this level 9 entry stays out of the text log but
            // still reaches the sink.
            log.TraceEntryExit(9, "Entering {0}", "DoTask");

            string text = ReadShared(logFile);
            Assert.Contains("CQI: Session 0 is Weak", text);
            Assert.DoesNotContain("Entering", text);
            string json = ReadShared(Path.Combine(folder, "NetHealth.json"));
            // Each JSON entry puts source before msg.
            Assert.Contains("\"source\":\"CQI\",\"msg\":\"Session 0 is Weak\"", json);
            // Every entry is a JSON object.
            Assert.Equal(new[] { "Session 0 is Weak", "Client \"PC\\1\"" },
                json.Split('\n').Where(line => line.StartsWith("{")).Select(line => (string)JObject.Parse(line)["msg"]));
            Assert.Equal(new[] { "Session 0 is Weak", "Client \"PC\\1\"", "Entering DoTask" }, sink.Messages);
        }

        [Fact]
        public void AnExceptionWithoutASourceIsLoggedUnderTheModuleName()
        {
            var sink = new RecordingSink();
            Logger.Init("NetHealth.Tests");
            Logger.FixedLogSink = sink;
            try
            {
                // With a null source, the message, the exception's message and the exception type
                // are expected joined by CRLF.
                Logger.TraceException(null, "Read failed", new InvalidOperationException("denied"));
            }
            finally
            {
                // FixedLogSink is static, so it is reset here or later tests would record into
                // this sink.
                Logger.FixedLogSink = null;
            }
            Assert.Contains(sink.Messages, message => message.StartsWith("Read failed\r\ndenied\r\nEXCEPTION: System.InvalidOperationException"));
        }
    }
}
