/*
 * Reads one performance counter across all instances of a category and keeps one
 * PerformanceCounter per instance name in mPCounterDict. When built without a station dictionary,
 * GetValues brings that map in line with the category's current instances and samples each one.
 * When built with a station dictionary, GetValues returns nothing. Callers then read single
 * instances through GetValue, which creates counters on demand and closes those whose instance no
 * station claims. Dispose, also run by the finalizer, closes every counter held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Obrotro.Health.Utilities;

namespace Obrotro.Health.api
{
    public class PerfCounter : IDisposable
    {
        private string mCounterName;
        private string mCategoryName;
        private PerformanceCounterCategory mPerfCategory;

        // keyed by instance name, so a counter can be looked up by instance when needed
        private Dictionary<string, PerformanceCounter> mPCounterDict;

        /// <summary>
        /// The InstanceName values in this dictionary decide which cached counters GetValue keeps,
        /// and merely having it turns GetValues off.
        /// </summary>
        private Dictionary<string, CQIMetrics> mStationDict;

        public PerfCounter(string counterName, string categoryName)
        {
            mCounterName = counterName;
            mCategoryName = categoryName;
            mPCounterDict = new Dictionary<string, PerformanceCounter>();
        }

        public PerfCounter(string counterName, string categoryName, Dictionary<string, CQIMetrics> stationDict)
        {
            mCounterName = counterName;
            mCategoryName = categoryName;
            mPCounterDict = new Dictionary<string, PerformanceCounter>();

            mStationDict = stationDict;
        }

        private void UpdateCounter()
        {
            if (String.IsNullOrEmpty(mCategoryName))
            {
                throw new ArgumentNullException("category name");
            }

            // A category that is not installed has no instances.
            if (!PerformanceCounterCategory.Exists(mCategoryName))
            {
                // A missing category leaves the cached counters untouched and adds none.
                return;
            }
            if (mPerfCategory == null)
            {
                // The category object is created once and reused for every later instance listing.
                mPerfCategory = new PerformanceCounterCategory(mCategoryName);
            }

            string[] instanceNames = mPerfCategory.GetInstanceNames();

            // Names still in this list after the loop are instances that have disappeared from the
            // category.
            List<string> oldInstances = mPCounterDict.Keys.ToList();
            foreach (string instanceName in instanceNames ?? Enumerable.Empty<string>())
            {
                // Aggregate instances whose name contains Total or All instances are never
                // tracked.
                if (instanceName.Contains("Total") || instanceName.Contains("All instances"))
                    continue;
                if (!oldInstances.Contains(instanceName))
                {
                    PerformanceCounter pc = new PerformanceCounter();
                    // The three properties are set between BeginInit and EndInit, so the counter
                    // is initialized only once all of them are in place.
                    pc.BeginInit();
                    try
                    {
                        pc.CategoryName = mCategoryName;
                        pc.CounterName = mCounterName;
                        pc.InstanceName = instanceName;
                    }
                    finally
                    {
                        try
                        {
                            // If EndInit throws InvalidOperationException the counter is not
                            // stored, so the next update tries that instance again.
                            pc.EndInit();
                            mPCounterDict.Add(instanceName, pc);
                        }
                        catch (System.InvalidOperationException)
                        {
                        }
                    }
                }
                else
                {
                    oldInstances.Remove(instanceName);
                }
            }
            // clean up the old ones
            foreach (string instanceName in oldInstances)
            {
                // Example: with A and B cached and B and C now present, C is added, B is kept, and
                // A is closed and removed.
                mPCounterDict[instanceName].Close();
                mPCounterDict.Remove(instanceName);
            }
        }

        public Dictionary<string, float> GetValues()
        {
            Dictionary<string, float> vals = new Dictionary<string, float>();

            // Station-bound counters return an empty map here; they are read one instance at a
            // time with GetValue.
            if (mStationDict != null)
                return vals;


            UpdateCounter();

            foreach (KeyValuePair<string, PerformanceCounter> item in mPCounterDict)
            {
                try
                {
                    // A counter that fails to sample is left out instead of stopping the loop, so
                    // the result can hold fewer entries than mPCounterDict.
                    vals.Add(item.Key, item.Value.NextValue());
                }
                catch (ArgumentOutOfRangeException)
                {
                    // some counters are not simple counters and calling NextValue() yield this error
                }
                catch (Exception)
                {
                }

            }
            return vals;
        }

        public float GetValue(string instanceName)
        {
            PerformanceCounter pc = null;

            // An instance not yet cached gets a new counter, built the same way as in
            // UpdateCounter; if EndInit fails, pc stays null and the method returns -1.
            if (mPCounterDict.ContainsKey(instanceName))
            {
                pc = mPCounterDict[instanceName];
            }
            else
            {
                PerformanceCounter newPc = new PerformanceCounter();
                newPc.BeginInit();
                try
                {
                    newPc.CategoryName = mCategoryName;
                    newPc.CounterName = mCounterName;
                    newPc.InstanceName = instanceName;
                }
                finally
                {
                    try
                    {
                        newPc.EndInit();
                        mPCounterDict.Add(instanceName, newPc);
                        pc = newPc;
                    }
                    catch (System.InvalidOperationException)
                    {
                    }
                }
            }
            // clean up any perfmonitor for closed session
            if (mStationDict != null &&
                mStationDict.Count < mPCounterDict.Count)
            {
                // Pruning runs only once counters outnumber stations, e.g. stations with instances
                // X and Y and counters X, Y and Z closes Z; a null InstanceName matches no key.
                List<string> activeInstances = new List<string>();
                foreach (CQIMetrics data in mStationDict.Values)
                {
                    activeInstances.Add(data.InstanceName);
                }
                foreach (string key in mPCounterDict.Keys.ToList())
                {
                    if (!activeInstances.Contains(key))
                    {
                        mPCounterDict[key].Close();
                        mPCounterDict.Remove(key);
                    }
                }
            }
            if (pc != null)
            {
                // Each call takes a fresh sample with NextValue.
                return pc.NextValue();
            }
            return -1f;
        }

        ~PerfCounter()
        {
            Dispose();
        }

        //IDisposable member
        public void Dispose()
        {
            // Closes every cached counter and empties the map; SuppressFinalize keeps the
            // finalizer from running this again.
            foreach (System.Collections.Generic.KeyValuePair<string, PerformanceCounter> kvp in mPCounterDict)
            {
                kvp.Value.Close();
            }
            mPCounterDict.Clear();
            System.GC.SuppressFinalize(this);
        }
    }

}
