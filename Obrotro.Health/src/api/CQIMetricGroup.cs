/*
 * Gathers connection-quality readings for every session on the machine and turns each into a
 * state. Query first lists sessions over WMI and keeps one CQIMetrics object per station name. It
 * then fills line speed and latency from per-instance performance counters and round-trip time
 * from a second WMI class. It drops stations the line speed counter no longer reports, and asks
 * each remaining object to evaluate itself. The same objects sit in two dictionaries, one keyed by
 * station name and one by session ID, and persist across calls so their history carries over. The
 * five bandwidth counters share the station dictionary and are read per instance during
 * evaluation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

using Obrotro.Health.Utilities;

namespace Obrotro.Health.api
{
    public class CQIMetricGroup
    {
        /// <summary>
        /// Callback that receives a station's metrics and one counter reading, whose key is the raw
        /// counter instance name and whose value is the sample.
        /// </summary>
        public delegate void PMOperation(CQIMetrics cm, KeyValuePair<string, float> kv);

        public const string ICA_SESSION_PERF_CATEGORY_NAME = "ICA Session";
        public const string ICASession_OutputSessionLineSpeedCounterName = "Output Session Line Speed";
        public const string ICASession_LatencyLastRecordedCounterName = "Latency - Last Recorded";
        public const string ICASession_InputSessionBandwidthCounterName = "Input Session Bandwidth";
        public const string ICASession_OutputSessionBandwidthCounterName = "Output Session Bandwidth";
        public const string ICASession_OutputThinWireBandwidthCounterName = "Output ThinWire Bandwidth";
        public const string ICASession_OutputAudioBandwidthCounterName = "Output Audio Bandwidth";
        public const string ICASession_OutputPrinterBandwidthCounterName = "Output Printer Bandwidth";
        public const string ICASession_InputDriveBandwidthCounterName = "Input Drive Bandwidth";
        public const string ICASession_OutputDriveBandwidthCounterName = "Output Drive Bandwidth";        

        /// <summary>
        /// Machine-wide CPU counter for the _Total instance; EvaluateSessionState samples it at
        /// most once per Query and keeps the result in cputime.
        /// </summary>
        internal PerformanceCounter cpu;
        internal PerfCounter PCOutputSessionLineSpeed;
        internal PerfCounter PCLatency;
        /// <summary>
        /// A value of -1 means not yet sampled in the current Query; Query resets it, and the first
        /// evaluated session that is not idle fills it.
        /// </summary>
        internal float cputime=-1;       //Total CPU time across all threads and all cores

        /// <summary>
        /// These are read one instance at a time through GetValue during state evaluation; they are
        /// built with stationDict so counters for stations that are gone get closed.
        /// </summary>
        internal PerfCounter OutputThinWireBandwidth;
        internal PerfCounter OutputAudioBandwidth;
        internal PerfCounter OutputPrinterBandwidth;
        internal PerfCounter InputDriveBandwidth;
        internal PerfCounter OutputDriveBandwidth;

        private WMIAccessor rttinfo;
        private WMIAccessor protocolinfo;
        /// <summary>
        /// Keyed by session ID as a decimal string; the values are the same objects held in
        /// stationDict.
        /// </summary>
        private Dictionary<string, CQIMetrics> sessionDict;
        /// <summary>
        /// Keyed by normalized, uppercased station name, e.g. "abc#2" is stored as "ABC 2"; the
        /// five bandwidth counters share this same dictionary.
        /// </summary>
        private Dictionary<string, CQIMetrics> stationDict;
        public CQIMetricGroup()
        {
            //total cpu of all core                                
            cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            PCOutputSessionLineSpeed = new PerfCounter(ICASession_OutputSessionLineSpeedCounterName,
                                ICA_SESSION_PERF_CATEGORY_NAME);
            PCLatency = new PerfCounter(ICASession_LatencyLastRecordedCounterName,
                                ICA_SESSION_PERF_CATEGORY_NAME);
            // The last argument lists the same properties that Query reads from each returned
            // object.
            rttinfo = new WMIAccessor("root\\obrotro\\euem", "Obrotro_Euem_Roundtrip",
                                null, "RoundtripTime,SessionID");
            protocolinfo = new WMIAccessor("root\\obrotro\\hdx", "Obrotro_Sessions",
                                null, "StationName,SessionID");
            sessionDict = new Dictionary<string, CQIMetrics>();
            stationDict = new Dictionary<string, CQIMetrics>();

            OutputThinWireBandwidth = new PerfCounter(ICASession_OutputThinWireBandwidthCounterName,
                                                      ICA_SESSION_PERF_CATEGORY_NAME, stationDict);
            OutputAudioBandwidth = new PerfCounter(ICASession_OutputAudioBandwidthCounterName,
                                      ICA_SESSION_PERF_CATEGORY_NAME, stationDict);
            OutputPrinterBandwidth = new PerfCounter(ICASession_OutputPrinterBandwidthCounterName,
                                                ICA_SESSION_PERF_CATEGORY_NAME, stationDict);
            InputDriveBandwidth = new PerfCounter(ICASession_InputDriveBandwidthCounterName,
                                      ICA_SESSION_PERF_CATEGORY_NAME, stationDict);
            OutputDriveBandwidth = new PerfCounter(ICASession_OutputDriveBandwidthCounterName,
                                                   ICA_SESSION_PERF_CATEGORY_NAME, stationDict);
        }

        // Returns the metrics of each session, keyed by session ID.
        public Dictionary<string, CQIMetrics> Query()
        {
            // Clearing InstanceName marks every station as unseen; only the line speed pass below
            // sets it again, and stations still null at the end are dropped.
            foreach (KeyValuePair<string, CQIMetrics> item in stationDict)
            {
                CQIMetrics cm = item.Value;
                cm.InstanceName = null;
            }
            // Forces one fresh CPU sample per Query, shared by every session evaluated in it.
            cputime = -1f;

            foreach (ManagementObject mo in protocolinfo.QueryObjects())
            {
                var sn = WMIAccessor.GetPropertyData<string>(mo, "StationName", null);
                // Uppercased so it matches the keys that GetPMValues derives from counter instance
                // names.
                string stationname = NormalizeSessionName(sn).ToUpper();
                CQIMetrics cm;
                if (!stationDict.TryGetValue(stationname, out cm))
                {
                    cm = new CQIMetrics();
                    stationDict.Add(stationname, cm);
                    cm.CPUTime = 0f;
                    cm.StationName = sn;
                }
                // A station reused by a new session leaves no entry under its old session ID.
                CQIMetrics previous;
                // The entry is compared by reference, so one now owned by another station under
                // that ID is left alone; a new entry still has SessionID 0, so it looks up "0".
                if (sessionDict.TryGetValue(cm.SessionID.ToString(), out previous) && previous == cm)
                {
                    sessionDict.Remove(cm.SessionID.ToString());
                }
                cm.SessionID = WMIAccessor.GetPropertyData<uint>(mo, "SessionID", null);
                // Removing first lets Add succeed when another station still holds this ID; the
                // station that comes later in the WMI list wins.
                sessionDict.Remove(cm.SessionID.ToString()); // there could be dups
                sessionDict.Add(cm.SessionID.ToString(), cm);
            }

            // Query 1 -- Line Speed
            GetPMValues(PCOutputSessionLineSpeed, stationDict, (cm, kv) => {
                // InstanceName is set only here, so a station counts as present this round only if
                // the line speed counter reports it; the setter also appends to the idle history.
                cm.OutPutLineSpeed = kv.Value;
                cm.InstanceName = kv.Key;
            });

            // Query 2 -- RTT
            foreach (ManagementObject mo in rttinfo.QueryObjects())
            {
                // Round-trip time is matched by session ID, not station name; sessions missing
                // from this WMI class keep their previous rtt.
                var sessionID = WMIAccessor.GetPropertyData<uint>(mo, "SessionID", null);
                CQIMetrics cm;
                if (sessionDict.TryGetValue(sessionID.ToString(), out cm))
                {
                    cm.rtt = WMIAccessor.GetPropertyData<int>(mo, "RoundtripTime", null);
                }
            }

            // Query 6 -- Latency
            GetPMValues(PCLatency, stationDict, (cm, kv) => {
                // Latency is truncated to int; stations with no latency instance keep their last
                // value.
                cm.Latency = (int)kv.Value;
            });


            // iterate over a copy of the pairs, since keys are removed from the dictionary
            foreach (KeyValuePair<string, CQIMetrics> item in stationDict.ToList())
            {
                CQIMetrics cm = item.Value;
                // A null here means the line speed counter did not report the station this round;
                // removing it also drops its session ID entry.
                if (cm.InstanceName == null)
                {
                    stationDict.Remove(item.Key);
                    sessionDict.Remove(cm.SessionID.ToString());
                    // some how the perf counter may become empty after a session transferred and re-connected.
                }
            }
            foreach (KeyValuePair<string, CQIMetrics> item in sessionDict)
            {
                CQIMetrics cm = item.Value;
                // Passing this gives each evaluation the shared CPU sample and the bandwidth
                // counters.
                cm.UpdateSessionState(this);
            }
            // The live dictionary is returned, so the next Query call changes its contents and the
            // objects in it.
            return sessionDict;
        }

        /// <summary>
        /// Samples every instance of pc and hands each reading to po when its derived name matches
        /// a known station; readings for other names are discarded, so stations must already come
        /// from WMI.
        /// </summary>
        private static void GetPMValues(PerfCounter pc, 
                        Dictionary<string, CQIMetrics> stationDict,
                        PMOperation po)
        {
            foreach (KeyValuePair<string, float> kv in pc.GetValues())
            {
                // Takes the first run, at least two characters long, of word characters, spaces or
                // hyphens that ends in a word character; e.g. key "abc 1 (x)" gives "abc 1",
                // uppercased to "ABC 1". Keys with no such run are skipped.
                MatchCollection matches = Regex.Matches(kv.Key, @"([\w\s\-]+\w+)");
                if (matches.Count <= 0)
                {
                    continue;
                }
                string instanceName = matches[0].Value.ToUpper();   // the # may extend the instance name to multiple values
                CQIMetrics cm;
                if (stationDict.TryGetValue(instanceName, out cm))
                {
                    po(cm, kv);
                }
            }
        }

        // Normalize the name. Perhaps should be part of environment
        public static string NormalizeSessionName(string sessionName)
        {
            // Null or empty names map to "Console"; otherwise each '#' becomes a space, e.g.
            // "abc#2" becomes "abc 2", and case is left unchanged.
            if (sessionName == null || sessionName.Length == 0)
            {
                return "Console";
            }
            return sessionName.Replace('#', ' ');
        }

        public void WriteToFile(string Message)
        {
        }
    }

}
