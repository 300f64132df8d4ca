/*
 * Writes the sections the service would publish into TestHost's shared view and drives the walker
 * singleton directly. The first test checks which section is read by age, what reaches
 * CQINotifierData and when NotificationEvent fires; the second invokes the private session-switch
 * handler by reflection and watches the private timer to show that a lock stops polling and an
 * unlock resumes it only in an ICA session.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Obrotro.Health.api;
using Obrotro.Health.Common;
using Obrotro.Health.Utilities;
using Obrotro.NetHealth.Messages;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class MemorySectionWalkerTests
    {
        /// <summary>
        /// Byte offsets of the CT and CT_Yesterday sections: 2048 and 1,099,776.
        /// </summary>
        private const int CTOffset = 2 * 1024;
        private const int CTYesterdayOffset = 1024 * 1024 + 50 * 1024;

        /// <summary>
        /// Each section holds Unix seconds as an int, then the character count, then UTF-16
        /// characters from byte 8, so a 2-character text ends at byte 12.
        /// </summary>
        private static void WriteSection(MemoryMappedViewAccessor view, long offset, int timeStamp, string text)
        {
            view.Write(offset, timeStamp);
            view.Write(offset + 4, text.Length);
            view.WriteArray(offset + 8, text.ToCharArray(), 0, text.Length);
        }

        /// <summary>
        /// A one-entry map under key "0", with only the state, round trip, latency and UDP flag
        /// set.
        /// </summary>
        private static string Metrics(SessionState state, int rtt, int latency, bool isUDP)
        {
            return JsonConvert.SerializeObject(new Dictionary<string, CQIMetricsUI>
            {
                { "0", new CQIMetricsUI { ICAState = state, rtt = rtt, Latency = latency, IsUDP = isUDP } }
            });
        }

        /// <summary>
        /// The service's sections: the CT section's age picks CT (8 to 22 s) or CT_Yesterday
        /// </summary>
        private static void Publish(MemoryMappedViewAccessor view, int ageOfCT, string ct, string ctYesterday)
        {
            int now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            WriteSection(view, 0, now, "{}");
            // Both data sections get the same stamp, so the CT section's age alone decides which
            // one is read.
            WriteSection(view, CTOffset, now - ageOfCT, ct);
            WriteSection(view, CTYesterdayOffset, now - ageOfCT, ctYesterday);
        }

        [Fact]
        public void DoTaskNotifiesThisSessionsFirstStateAndEachChange()
        {
            TestHost.SeedSession(1);
            var raised = new List<bool>();
            // Records the flag each event carries; DoTask is expected to raise it with false.
            StateChangeCallbackDelegate handler = openedByUser => raised.Add(openedByUser);
            MemoryMappedViewAccessor view = TestHost.Section;
            MemorySectionWalker.NotificationEvent += handler;
            try
            {
                // Both are singletons, so each DoTask compares with the state left by the one
                // before, which is why repeating the same data raises nothing.
                MemorySectionWalker walker = MemorySectionWalker.Instance;
                CQINotifierData data = CQINotifierData.Instance;
                string poor = Metrics(SessionState.Poor, 400, 400, false);

                // Age 10 falls in CT's window, so the Weak CT data is read, and UDP shows as EDT.
                Publish(view, 10, Metrics(SessionState.Weak, 250, 200, true), poor);
                walker.DoTask();
                Assert.Equal(new[] { false }, raised);
                Assert.Equal(SessionState.Weak, data.ICAState);
                Assert.Equal(Message.WeakConnectionTitle, data.NotificationTitle);
                Assert.Equal(PolicyConfiguration.Instance.WeakConnectionNotificationMsg, data.NotificationMessage);
                Assert.Equal(NotificationImage.Yellow, data.NotificationImageName);
                Assert.Equal(TrayIcon.Orange, data.TrayResourcename);
                Assert.Equal(new[] { "EDT", "250", "200" }, new[] { data.ProtocolValue, data.ICARTTValue, data.LatencyValue });

                // Same data, no change, so no new event.
                walker.DoTask();
                Assert.Single(raised);

                // 3 s old: CT_Yesterday is read; a busy state reaches the UI as Busy.
                Publish(view, 3, poor, Metrics(SessionState.BusyGraphLag, 90, 60, false));
                walker.DoTask();
                Assert.Equal(2, raised.Count);
                Assert.Equal(SessionState.Busy, data.ICAState);
                Assert.Equal(Message.GraphicRichMsg, data.NotificationMessage);

                // Older than 30 s, or not stamped at all: nothing is read.
                Publish(view, 40, poor, poor);
                walker.DoTask();
                Publish(view, 0, poor, poor);
                walker.DoTask();
                Assert.Equal(2, raised.Count);

                // Age 15 reads CT again; None blanks the three values to ??? and grays the tray.
                Publish(view, 15, Metrics(SessionState.None, 0, 0, true), poor);
                walker.DoTask();
                Assert.Equal(3, raised.Count);
                Assert.Equal(Message.NoDataTitle, data.NotificationTitle);
                Assert.Equal(TrayIcon.Gray, data.TrayResourcename);
                Assert.Equal(new[] { "???", "???", "???" }, new[] { data.ProtocolValue, data.ICARTTValue, data.LatencyValue });
            }
            finally
            {
                // NotificationEvent is static, so the handler is removed even when an assertion
                // fails.
                MemorySectionWalker.NotificationEvent -= handler;
                TestHost.RemoveSession();
            }
        }

        /// <summary>
        /// Signals when the program logs that it leaves the data collection disabled
        /// </summary>
        private class DisablingSink : ILogSink
        {
            public readonly ManualResetEventSlim Disabled = new ManualResetEventSlim();

            public void TraceEntryExit(string traceMessage, params object[] args) { }
            public void TraceEntryExit(int level, string traceMessage, params object[] args) { }
            public void TraceMsg(string traceMessage, params object[] args) { }
            /// <summary>
            /// Only the TraceMsg overload with a level is watched for the disabling message.
            /// </summary>
            public void TraceMsg(int level, string traceMessage, params object[] args)
            {
                if (traceMessage.Contains("Disabling the data collection"))
                {
                    Disabled.Set();
                }
            }
            public void TraceErr(string traceMessage, params object[] args) { }
            public void TracePerformance(string traceMessage, params object[] args) { }
        }

        [Fact]
        public void SessionLockStopsThePollingAndUnlockResumesItInAnICASessionOnly()
        {
            TestHost.SeedSession(1);
            TestHost.UseHostData("ICA");
            var sink = new DisablingSink();
            Logger.Init("NetHealth.Tests");
            Logger.FixedLogSink = sink;
            MemoryMappedViewAccessor section = TestHost.Section;
            MemorySectionWalker walker = MemorySectionWalker.Instance;
            // The timer and the SystemEvents_SessionSwitch handler are private, so reflection
            // reaches them, and invoking the handler with a null sender replaces a real session
            // switch.
            var timer = (System.Timers.Timer)typeof(MemorySectionWalker)
                .GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(walker);
            MethodInfo handler = typeof(MemorySectionWalker)
                .GetMethod("SystemEvents_SessionSwitch", BindingFlags.NonPublic | BindingFlags.Instance);
            Action<SessionSwitchReason> raise =
                reason => handler.Invoke(walker, new object[] { null, new SessionSwitchEventArgs(reason) });
            try
            {
                walker.start();

                raise(SessionSwitchReason.SessionLock);
                // The test allows up to 5 s for the timer to stop rather than expecting it at
                // once.
                Assert.True(SpinWait.SpinUntil(() => !timer.Enabled, 5000));

                // With RDP host data, the unlock leaves collection off, which the sink sees in the
                // log.
                TestHost.UseHostData("RDP");
                raise(SessionSwitchReason.SessionUnlock);
                Assert.True(sink.Disabled.Wait(5000));
                Assert.False(timer.Enabled);

                TestHost.UseHostData("ICA");
                raise(SessionSwitchReason.SessionUnlock);
                Assert.True(SpinWait.SpinUntil(() => timer.Enabled, 5000));
            }
            finally
            {
                // Stopping the walker and resetting the static sink keep this test's state out of
                // later tests.
                walker.stop();
                Logger.FixedLogSink = null;
                TestHost.RemoveSession();
            }
        }
    }
}
