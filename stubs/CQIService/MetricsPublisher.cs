// Part of the CQI service stand-in: every cycle it re-reads the host data, rates each session
// with the library's CQIMetrics, publishes the metrics in shared memory as NetHealth reads them,
// writes the CSV record and sends the analytics.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using CommonLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obrotro.Health.api;
using Obrotro.Health.Utilities;

namespace Obrotro.CQIService
{
    internal class MetricsPublisher
    {
        public const string SectionName = "Global\\CQIMmfNkgCse";

        /// <summary>
        /// A 2 KB section of session states, then two 1 MB sections of metrics
        /// </summary>
        public const int SectionSize = 2 * 1024 * 1024 + 2048;
        private const int StateSectionOffset = 0;
        private const int CTSectionOffset = 2 * 1024;
        private const int CTYesterdaySectionOffset = 1024 * 1024 + 50 * 1024;

        private readonly MemoryMappedViewAccessor mView;
        private readonly string mHostDataPath;
        private readonly string mCSVDirectory;
        private readonly CQIMetricGroup mMetricGroup = new CQIMetricGroup();
        private readonly CSVUtil mCSV = new CSVUtil();
        private readonly GAInsights mGA = GAInsights.GetGAInsights(ConfigurationManager.AppSettings["GATrackId"], "CQI", Utility.Version);
        private Dictionary<string, CQIMetrics> mSessions = new Dictionary<string, CQIMetrics>();
        private int mCycle;

        public MetricsPublisher(MemoryMappedViewAccessor view, string hostDataPath, string csvDirectory)
        {
            mView = view;
            mHostDataPath = hostDataPath;
            mCSVDirectory = csvDirectory;
        }

        public void RunCycle()
        {
            lock (this)
            {
                try
                {
                    // Query also resets the group's CPU sample. With no "ICA Session" counters here
                    // it finds no session to rate, so the host data's sessions are rated below.
                    mMetricGroup.Query();
                    var sessions = new Dictionary<string, CQIMetrics>();
                    foreach (JObject session in HostData.Load(mHostDataPath).Sessions)
                    {
                        string sessionId = (string)session["SessionID"];
                        CQIMetrics cm;
                        if (!mSessions.TryGetValue(sessionId, out cm))
                        {
                            cm = new CQIMetrics();
                        }
                        cm.SessionID = (uint)session["SessionID"];
                        cm.StationName = (string)session["StationName"];
                        cm.InstanceName = (string)session["InstanceName"];
                        cm.rtt = (int)session["rtt"];
                        cm.Latency = (int)session["Latency"];
                        cm.IsUDP = (bool)session["IsUDP"];
                        var lineSpeeds = (JArray)session["OutputLineSpeed"];
                        cm.OutPutLineSpeed = (float)lineSpeeds[mCycle % lineSpeeds.Count];
                        cm.UpdateSessionState(mMetricGroup);
                        sessions[sessionId] = cm;
                    }
                    mSessions = sessions;
                    mCycle++;

                    Publish(sessions);
                    mCSV.WriteCSV(mCSVDirectory, sessions);
                    foreach (CQIMetrics cm in sessions.Values)
                    {
                        GAUtil.upLoadToGAInsights(mGA, cm);
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, "CQI service cycle failed", ex);
                }
            }
        }

        private void Publish(Dictionary<string, CQIMetrics> sessions)
        {
            string timeStamp = Utility.GetTimeStamp();
            var states = sessions.ToDictionary(s => s.Key, s => s.Value.ICAState);
            string metrics = JsonConvert.SerializeObject(sessions.ToDictionary(s => s.Key, s => new CQIMetricsUI
            {
                ICAState = s.Value.ICAState,
                rtt = s.Value.rtt,
                Latency = s.Value.Latency,
                IsUDP = s.Value.IsUDP,
                timeStamp = timeStamp
            }));
            WriteSection(StateSectionOffset, timeStamp, JsonConvert.SerializeObject(states));
            WriteSection(CTSectionOffset, timeStamp, metrics);
            WriteSection(CTYesterdaySectionOffset, timeStamp, metrics);
        }

        /// <summary>
        /// A section: Int32 time stamp (seconds since 1970), Int32 length in chars, UTF-16 text
        /// </summary>
        private void WriteSection(long offset, string timeStamp, string text)
        {
            mView.Write(offset + 4, text.Length);
            mView.WriteArray(offset + 8, text.ToCharArray(), 0, text.Length);
            mView.Write(offset, int.Parse(timeStamp));
        }
    }
}
