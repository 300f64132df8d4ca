using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obrotro.Health.Utilities
{
    /// <summary>
    /// Encapsulation class with CQI specific Performance Counters including retry feature
    /// </summary>
    public class PerfCounter : IDisposable
    {
        #region private fields
        /// <summary>
        /// Initialization, NextValue and Close all hold mInstanceLock, so they never run at the
        /// same time on one instance.
        /// </summary>
        private string mCounterName;
        private string mCategoryName;
        private string mMachineName;
        private string mSessionName;
        private string mInstanceName;
        private PerformanceCounter mPerfCounter;
        private bool mDisposed;
        private readonly object mInstanceLock = new object(); 
        #endregion

        #region constructor

        /// <summary>
        /// Constructor given a Performancecounter instance to create our CQI specific Performance Counter
        /// </summary>
        /// <param name="counter"></param>
        public PerfCounter(PerformanceCounter counter)
        {
            // Wraps an existing counter and skips the instance lookup. mSessionName stays null,
            // and a null counter leaves the wrapper unloaded.
            mPerfCounter = counter;
            if (counter != null)
            {
                mCategoryName = counter.CategoryName;
                mCounterName = counter.CounterName;
                mMachineName = counter.MachineName;
                mInstanceName = counter.InstanceName;
            }
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="counterName"></param>
        /// <param name="categoryName"></param>
        /// <param name="sessionName"></param>
        /// <param name="machineName"></param>
        public PerfCounter(string counterName, string categoryName, string sessionName, string machineName = "")
        {
            // Runs the lookup at once. Apart from an empty category name, failure does not throw,
            // so check Loaded() afterwards.
            mCounterName = counterName;
            mCategoryName = categoryName;
            mMachineName = machineName;
            mSessionName = sessionName;

            InitCounter();
        } 
        #endregion

        #region private methods

        private void InitCounter()
        {
            Logger.TraceEntry("InitCounter");
            if (string.IsNullOrEmpty(mCategoryName))
            {
                throw new ArgumentNullException("category name");
            }
            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Category: {0}, MachineName: {1}, CounterName: {2}, SessionName: {3}", mCategoryName, mMachineName, mCounterName, mSessionName);

            // retryCount runs 0..5, giving six attempts. With no matching instance each attempt
            // waits 500 ms, up to 3 s in total. A loadFactor ArgumentOutOfRangeException is
            // treated as transient and waits 300 ms. Any other exception ends the loop with no
            // counter.
            lock (mInstanceLock)
            {
                // Retry for max 5 times
                for (int retryCount = 0; retryCount <= 5;)
                {
                    try
                    {
                        PerformanceCounterCategory category = null;

                        if (string.IsNullOrEmpty(mMachineName))
                        {
                            if (!PerformanceCounterCategory.Exists(mCategoryName))
                            {
                                throw new GenericGalretiaHealthException(string.Format("Performance Counter Category \"{0}\" doesn't exist", mCategoryName));
                            }
                            category = new PerformanceCounterCategory(mCategoryName);
                        }
                        else
                        {
                            if (!PerformanceCounterCategory.Exists(mCategoryName, mMachineName))
                            {
                                throw new GenericGalretiaHealthException(string.Format("Performance Counter Category \"{0}\" doesn't exist on \"{1}\"", mCategoryName, mMachineName));
                            }
                            category = new PerformanceCounterCategory(mCategoryName, mMachineName);
                        }

                        if (category != null)
                        {
                            mDisposed = false;
                            var instanceNames = category.GetInstanceNames();
                            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, (int)PriorityCategory.VERBOSE, "Performance Counter Instance count: {0}", instanceNames != null ? instanceNames.Length : 0);

                            foreach (string instanceName in instanceNames ?? Enumerable.Empty<string>())
                            {
                                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, (int)PriorityCategory.VERBOSE, "Performance Counter Instance Name: {0}", instanceName);
                                if (instanceName != null)
                                {
                                    // Only the first regex match of the instance name is compared,
                                    // ignoring case, with the session name. For example, "Alpha
                                    // Beta (2)" yields "Alpha Beta", because the parenthesis ends
                                    // the match and the match must end on a word character. A null
                                    // session name throws here and lands in the general catch.
                                    MatchCollection matches = Regex.Matches(instanceName, @"([\w\s\-]+\w+)");

                                    if (matches.Count > 0 && matches[0].Value.ToUpper() == mSessionName.ToUpper())
                                    {
                                        mInstanceName = instanceName;
                                        
                                        mPerfCounter = new PerformanceCounter();
                                        // BeginInit defers initialization until EndInit, so the
                                        // properties are applied together. EndInit sits in finally
                                        // so the component never stays in init mode if a setter
                                        // throws. An empty machine name keeps the default, the
                                        // local machine.
                                        mPerfCounter.BeginInit();
                                        try
                                        {
                                            mPerfCounter.CategoryName = mCategoryName;
                                            mPerfCounter.CounterName = mCounterName;
                                            mPerfCounter.InstanceName = mInstanceName;
                                            if (!string.IsNullOrEmpty(mMachineName))
                                            {
                                                mPerfCounter.MachineName = mMachineName;
                                            }
                                        }
                                        finally
                                        {
                                            mPerfCounter.EndInit();
                                        }
                                        Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Performance Counters for Instance {0} initialized.", instanceName);
                                        // The first matching instance wins; later instances with
                                        // the same session prefix are ignored.
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Performance Counter category can not be instantiated for the session: {0}", mSessionName);
                        }

                        // The counter is still null here only when no instance matched, so this
                        // attempt counts as a retry.
                        if (mPerfCounter == null)
                        {
                            Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "There is no instance of the counter \"{0}\" in the session: {1}", mCounterName, mSessionName);
                            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Retry {0}", retryCount + 1);

                            Thread.Sleep(500);
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (ArgumentOutOfRangeException argOutRangeExcp)
                    {
                        // Unlike the general catch, a non-loadFactor ArgumentOutOfRangeException
                        // clears the counter but does not leave the loop, so the remaining
                        // attempts still run.
                        if (argOutRangeExcp.ParamName.Contains("loadFactor"))
                        {
                            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Retry {0}", retryCount + 1);
                            Thread.Sleep(300);
                        }
                        else
                        {
                            Logger.TraceException(MethodBase.GetCurrentMethod().Name, argOutRangeExcp, true, true);
                            mPerfCounter = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true, true);
                        mPerfCounter = null;
                        break;
                    }

                    retryCount++;
                }
            }
            Logger.TraceExit("InitCounter");
        } 
        #endregion

        #region public virtual methods

        /// <summary>
        /// False after Close, after Dispose, or after a failed lookup.
        /// </summary>
        public bool Loaded()
        {
            return (mPerfCounter != null);
        }

        public virtual float NextValue()
        {
            lock (mInstanceLock)
            {
                // Retry reading the counter while it fails with a loadFactor error
                float value = 0;
                // Returns 0 when no counter is loaded or when all six attempts hit the loadFactor
                // error; other exceptions propagate. For calculated counters the first sample
                // after creation is normally 0, because PerformanceCounter needs two readings.
                if (mPerfCounter != null)
                {
                    for (int retryCount = 0; retryCount <= 5;)
                    {
                        try
                        {
                            value = mPerfCounter.NextValue();
                            break;
                        }
                        catch (ArgumentOutOfRangeException argOutRangeExcp)
                        {
                            if (argOutRangeExcp.ParamName.Contains("loadFactor"))
                            {
                                Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Retry {0} for Counter: {1}", retryCount + 1, mCounterName);
                                Thread.Sleep(250);
                            }
                            else
                            {
                                throw;
                            }
                        }
                        retryCount++;
                    }
                }
                return value;
            }
        }

        /// <summary>
        /// Release the refereceed performance counters.
        /// </summary>
        public virtual void Close()
        {
            // Repeated calls do nothing once the counter has been cleared.
            lock (mInstanceLock)
            {
                if (mPerfCounter != null)
                {
                    mPerfCounter.Close();
                    mPerfCounter = null;
                }
            }
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Finalizes an instance of the <see cref="PerfCounter"/> class.
        /// </summary>
        ~PerfCounter()
        {
            // The finalizer passes false, so the wrapped counter is not touched during
            // finalization.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is suppressed, so Dispose(false) does not
            // run a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases object resources as appropriate. 
        /// </summary>
        /// <param name="bDisposing"></param>
        protected virtual void Dispose(bool bDisposing)
        {
            // Ignore multiple calls to Dispose.
            if (!this.mDisposed)
            {
                // Free managed resources.
                if (bDisposing)
                {
                    Close();
                }
                this.mDisposed = true;
            }
        }

        #endregion
    }
}
