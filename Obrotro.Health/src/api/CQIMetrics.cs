/*
 * Holds one station's latest connection readings and turns them into a SessionState.
 * OutPutLineSpeed keeps a rolling history that is used to detect idleness. UpdateSessionState is
 * called by CQIMetricGroup.Query after the readings are filled. It checks idleness first, then the
 * shared CPU sample, then latency and round-trip thresholds from PolicyConfiguration. Last, it
 * reads bandwidth counters through the group to tell graphics, drive-transfer and printing load
 * apart. The previous ICAState is read back during evaluation, so the result depends on earlier
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

using static Obrotro.Health.api.CQIMetricGroup;
using Obrotro.Health.Utilities;

namespace Obrotro.Health.api
{
    public class CQIMetrics
    {
        // CPU time
        public float CPUTime = default(float);

        // Counters under ICA session
        public uint SessionID = default(uint);
        public string StationName = null;
        public bool IsUDP = false;
        public int rtt = default(int);
        public int fps = default(int);
        /// <summary>
        /// Raw performance counter instance name, set by the line speed pass in Query; it is also
        /// the key for the per-instance bandwidth reads.
        /// </summary>
        public string InstanceName = null;

        private float mOutPutLineSpeed = default(float);
        public int Latency = default(int);
        public float OutputThinWireBandwidth = default(float);
        public float OutputAudioBandwidth = default(float);

        public float OutPutPrinterBandwidth = default(float);
        public float InputDriveBandwidth = default(float);
        public float OutputDriveBandwidth = default(float);

        /// <summary>
        /// Last evaluated state; EvaluateSessionState returns it again while latency and rtt stay
        /// above the excellent thresholds.
        /// </summary>
        public SessionState ICAState;

        /// <summary>
        /// This field is static and writable, so it bounds the history of every instance; the
        /// setter drops only one sample per write, so lowering it shrinks the queues gradually.
        /// </summary>
        public static int NUMBER_OF_PERFORMANCE_DATA_POINTS = 10;

        Queue<float> mLineSpeedHistory = new Queue<float>();

        public float OutPutLineSpeed
        {
            set
            {
                mOutPutLineSpeed = value;
                mLineSpeedHistory.Enqueue(value);
                if (mLineSpeedHistory.Count > NUMBER_OF_PERFORMANCE_DATA_POINTS)
                {
                    mLineSpeedHistory.Dequeue();
                }
            }
            get => mOutPutLineSpeed;
        }

        private bool IsIdle
        {
            get
            {
                bool isIdle = false;
                // Idle needs at least 9 samples whose last 5 are exactly equal floats, e.g.
                // ...,7,7,7,7,7 is idle while ...,7,7,7,7,8 is not; with the default limit of 10,
                // that means 9 or 10 stored samples.
                if (mLineSpeedHistory != null && mLineSpeedHistory.Count > 8 && (new List<float>(mLineSpeedHistory.Skip(mLineSpeedHistory.Count - 5)).Distinct().Count()) == 1)
                {
                    isIdle = true;
                }
                return isIdle;
            }
        }

        public void UpdateSessionState(CQIMetricGroup cmg)
        {
            ICAState = EvaluateSessionState(cmg);
        }

        private SessionState EvaluateSessionState(CQIMetricGroup cmg)
        {
            // to avoid min latency > rtt, which doesn't make sense
            if (rtt < Latency)
            {
                // This overwrites the stored rtt until Query reads a new one, e.g. Latency 120
                // with rtt 80 leaves rtt at 120.
                rtt = Latency;
            }
            // Check for line speed
            if (IsIdle)
            {
                // Idleness is decided before the CPU sample is taken, so a query in which every
                // session is idle never reads the CPU counter.
                return SessionState.Idle;
            }
            SessionState val = SessionState.None;

            // CPU stuff -- this counter is session indepedent
            if (cmg.cputime == -1.0)
            {
                // The first non-idle session of a Query samples the machine-wide counter and
                // caches the value in the group; the rest reuse it, so they all see the same CPU
                // figure.
                CPUTime = cmg.cputime = cmg.cpu.NextValue();
            }
            else
            {
                CPUTime = cmg.cputime;
            }
            // Because the CPU figure is shared, at 90 percent or more every non-idle session in
            // the query reports BusyCPU before any latency check.
            if (CPUTime >= 90.0f) 
            {
                return SessionState.BusyCPU;
            }

            // A latency of 0 or less skips all remaining checks and yields None.
            if (Latency > 0)
            {
                // Either threshold is enough for Excellent; rtt has already been raised to at
                // least Latency above.
                if (Latency <= PolicyConfiguration.Instance.LowLatencyUpperRange || rtt <= PolicyConfiguration.Instance.LowIcaRttUpperRange)
                {
                    return SessionState.Excellent;
                }
                else if (ICAState != SessionState.Idle &&  // keep the previously reported state
                         ICAState != default(SessionState) && // unless it was idle or never reported
                         ICAState != SessionState.None)
                {
                    // Returning the earlier state here skips the bandwidth reads below, so those
                    // fields keep older values.
                    return ICAState;
                }
                else if (Latency <= PolicyConfiguration.Instance.HighLatencyLowerRange || rtt <= PolicyConfiguration.Instance.HighIcaRttLowerRange)
                {
                    // Weak and Poor are only provisional; any load pattern found below replaces
                    // them.
                    val = SessionState.Weak;
                }
                else
                {
                    val = SessionState.Poor;
                }

                // GetValue returns -1 when no counter can be built for the instance, and -1 stays
                // below every threshold here.
                OutputThinWireBandwidth = cmg.OutputThinWireBandwidth.GetValue(InstanceName);
                OutputAudioBandwidth = cmg.OutputAudioBandwidth.GetValue(InstanceName);

                //Continue to evaluate graphics performance
                if (OutputThinWireBandwidth >= 100 * 1024 * 8 ||
                    OutputAudioBandwidth >= 10 * 1024)
                {

                    // Query 5 -- fps
                    WMIAccessor thinwireinfo = new WMIAccessor("root\\obrotro\\hdx",
                        "Obrotro_VirtualChannel_Thinwire_Enum",
                        string.Format("SessionID = {0}", SessionID), null);
                    // Reached only when thinwire is at least 100*1024*8 = 819200 or audio is at
                    // least 10*1024 = 10240; the query is filtered to this session.
                    List<ManagementObject> mosEnum = thinwireinfo.QueryObjects();
                    
                    if (mosEnum.Count > 0)
                    {
                        // The last returned object supplies fps; with no objects, fps keeps its
                        // value from an earlier call.
                        ManagementObject mos = mosEnum[mosEnum.Count-1];
                        fps = WMIAccessor.GetPropertyData<int>(mos, "Component_fps", null);
                    }

                    // At 12 fps or more the load counts as smooth, e.g. 15 gives BusyGraphSmooth
                    // and 8 gives BusyGraphLag.
                    if (fps >= 12)
                    {
                        val = SessionState.BusyGraphSmooth;
                    }
                    else
                    {
                        val = SessionState.BusyGraphLag;
                    }
                }//BusyGraphics condition
                else
                {
                    //Not graphic evaluate File Transfer 
                    InputDriveBandwidth = cmg.InputDriveBandwidth.GetValue(InstanceName);
                    OutputDriveBandwidth = cmg.OutputDriveBandwidth.GetValue(InstanceName);

                    // Either drive direction above 1*1024*1024 = 1048576 counts as a drive
                    // transfer.
                    if (InputDriveBandwidth > 1 * 1024 * 1024 ||
                        OutputDriveBandwidth > 1 * 1024 * 1024)
                    {
                        val = SessionState.BusyCDM;
                    }
                    else
                    {
                        //Not CDM and Graphics, Evaluate Printing
                        OutPutPrinterBandwidth = cmg.OutputPrinterBandwidth.GetValue(InstanceName);
                        // Printer load above 1024 gives BusyPrinting; otherwise val stays Weak or
                        // Poor.
                        if (OutPutPrinterBandwidth > 1 * 1024)
                        {
                            val = SessionState.BusyPrinting;
                        }
                    }
                }//Non-Graphics bandwidth evaluation	
            }//latency > 0

            return val;
        }
    }

}
