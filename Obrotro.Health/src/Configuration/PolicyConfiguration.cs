using System;
using System.Linq;
using System.Text;
using Obrotro.Health.DataAccess;
using Obrotro.Health.Utilities;
using System.Reflection;
using System.Diagnostics;
using Obrotro.Health.Common;
using Microsoft.Win32;

namespace Obrotro.Health.api
{
    /// <summary>
    /// This class should contain all of the hard coded policy settings.
    /// </summary>
    public sealed class PolicyConfiguration
    {
        #region Fields
        /// <summary>
        /// CQI is on by default. Only a policy value can turn it off.
        /// </summary>
        private bool mEnableCQI = true;

        private int mCountersRefreshInterval = 5;
        private int mProcessPriority;
        /// <summary>
        /// Both the default here and the value read from policy are used without any check.
        /// </summary>
        private int mFirstNotificationWaitTime = 30;
        private bool mDoNotShowFirstNotification = false;
        private bool mDoNotShowAllNotifications;

        private string mStrongConnectionNotificationMsg = NetHealth.Messages.Message.StrongConnectionMsg;
        private string mIdleNotificationMsg = NetHealth.Messages.Message.IdleMsg;
        private string mWeakConnectionNotificationMsg = NetHealth.Messages.Message.WeakConnectionMsg;
        private string mPoorConnectionNotificationMsg = NetHealth.Messages.Message.PoorConnectionMsg;

        // The upper limit of connection latency below which the received is considered low
        public const int DefaultLowLatencyUpperRange = 120;
        private int mLowLatencyUpperRange = DefaultLowLatencyUpperRange;

        // The lower limit of connection latency above which the received is considered high
        public const int DefaultHighLatencyLowerRange = 220;
        private int mHighLatencyLowerRange = DefaultHighLatencyLowerRange;

        // The upper limit of ICA RTT below which the received is considered low
        public const int DefaultLowIcaRttUpperRange = 150;
        private int mLowIcaRttUpperRange = DefaultLowIcaRttUpperRange;

        // The lower limit of ICA RTT above which the received is considered high
        public const int DefaultHighIcaRttLowerRange = 260;
        private int mHighIcaRttLowerRange = DefaultHighIcaRttLowerRange;

        //minimum disk space
        private int mMinimumDiskSpace = 100;

        //the number of sending HRBS
        private int mCEIPReuploadTimes = 3;

        private const string CQIRegKey = @"SOFTWARE\Policies\Obrotro\VirtualDesktopAgent\CQI";

        private const string CQIThresholdsRegKey = @"SOFTWARE\Policies\Obrotro\VirtualDesktopAgent\CQI\Thresholds";

        private bool mKeepSleepingInUnsupportedPlatform;

        private bool mDisableCEIP = false;

        private bool mFullyDisableHRBS = false;
        #endregion

        #region Constructors
        /// <summary>
        /// The instance is built in the static initializer, so Init runs once when the type is
        /// first used. Because Init catches all of its own exceptions, a registry failure never
        /// turns into a TypeInitializationException.
        /// </summary>
        static PolicyConfiguration instance = new PolicyConfiguration();

        private PolicyConfiguration()
        {
            Init();
        }
        #endregion

        #region Properties

        /// <summary>
        /// The number of sending HRBS
        /// </summary>
        public int CEIPReuploadTimes
        {
            get { return this.mCEIPReuploadTimes; }
        }

        /// <summary>
        /// Indicate whether CQI should send CEIP information
        /// </summary>
        public bool DisableCEIP
        {
            get { return mDisableCEIP; }
        }

        /// <summary>
        /// Indicate whether HRBS should be turn off
        /// </summary>
        public bool FullyDisableHRBS
        {
            get { return mFullyDisableHRBS; }
        }

        /// <summary>
        /// Controls if CQI is on or off
        /// </summary>
        public bool EnableCQI
        {
            get { return mEnableCQI; }
        }

        /// <summary>
        /// The interval duration at which CQI updates the various performance counters
        /// </summary>
        public int CountersRefreshInterval
        {
            get { return mCountersRefreshInterval; }
        }

        /// <summary>
        /// The priority at which the CQI process is to run
        /// </summary>
        public ProcessPriorityClass ProcessPriorityClass
        {
            get
            {
                switch (mProcessPriority)
                {
                    case 0:
                        return ProcessPriorityClass.Idle;
                    case 1:
                        return ProcessPriorityClass.BelowNormal;
                    case 2:
                        return ProcessPriorityClass.Normal;
                    case 3:
                        return ProcessPriorityClass.AboveNormal;
                    case 4:
                        return ProcessPriorityClass.High;
                    case 5:
                        // A policy value of 5 asks for RealTime priority. No check in this class
                        // stops it.
                        return ProcessPriorityClass.RealTime;
                    default:
                        // Values outside 0..5, including negatives, map to Idle, the same as 0.
                        // The default field value is 0, so with no policy the process runs at
                        // Idle.
                        return ProcessPriorityClass.Idle;
                }
            }
        }

        /// <summary>
        /// The time duration to wait before the first performance snapshot and notification
        /// </summary>
        public int FirstNotificationWaitTime
        {
            get { return mFirstNotificationWaitTime; }
        }

        /// <summary>
        /// Controls if the user can see the first notification
        /// </summary>
        public bool DoNotShowFirstNotification
        {
            get { return mDoNotShowFirstNotification; }
            // The setter changes only this in-memory copy. Init or ResetInstance overwrites it
            // with the policy value again.
            set { mDoNotShowFirstNotification = value; }
        }

        /// <summary>
        /// Controls if the user can see any notification
        /// </summary>
        public bool DoNotShowAllNotifications
        {
            get { return mDoNotShowAllNotifications; }
            set { mDoNotShowAllNotifications = value; }
        }

        /// <summary>
        /// The toast message to be displayed when the user has a good connection
        /// </summary>
        public string StrongConnectionNotificationMsg
        {
            get { return mStrongConnectionNotificationMsg; }
            set { mStrongConnectionNotificationMsg = value; }
        }

        /// <summary>
        /// The toast message to be displayed when the desktop is idle
        /// </summary>
        public string IdleNotificationMsg
        {
            get { return mIdleNotificationMsg; }
            set { mIdleNotificationMsg = value; }
        }

        /// <summary>
        /// The toast message to be displayed when the user has a poor connection
        /// </summary>
        public string WeakConnectionNotificationMsg
        {
            get { return mWeakConnectionNotificationMsg; }
            set { mWeakConnectionNotificationMsg = value; }
        }

        /// <summary>
        /// The toast message to be displayed when the user has a very bad connection
        /// </summary>
        public string PoorConnectionNotificationMsg
        {
            get { return mPoorConnectionNotificationMsg; }
            set { mPoorConnectionNotificationMsg = value; }
        }

        /// <summary>
        /// The upper limit of connection latency below which the received is considered Low
        /// </summary>
        public int LowLatencyUpperRange
        {
            get { return mLowLatencyUpperRange; }
        }

        /// <summary>
        /// The lower limit of connection latency above which the received is considered Very High
        /// </summary>
        public int HighLatencyLowerRange
        {
            get { return mHighLatencyLowerRange; }
        }

        /// <summary>
        /// The upper limit of ICA RTT below which the received is considered Low
        /// </summary>
        public int LowIcaRttUpperRange
        {
            get { return mLowIcaRttUpperRange; }
        }

        /// <summary>
        /// The lower limit of ICA RTT above which the received is considered Very High
        /// </summary>
        public int HighIcaRttLowerRange
        {
            get { return mHighIcaRttLowerRange; }
        }

        /// <summary>
        /// Setting that indicates whether CQI should keep sleeping if it is launched from
        /// any platform other than a Server OS VDA, Desktop OS VDA or a Windows client device.
        /// </summary>
        public bool KeepSleepingInUnsupportedPlatform
        {
            get { return mKeepSleepingInUnsupportedPlatform; }
        }

        /// <summary>
        /// Minimum disk space in MiB
        /// </summary>
        public int MinimumDiskSpace
        {
            get 
            {
                return mMinimumDiskSpace;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Gets the single instance of the object
        /// </summary>
        public static PolicyConfiguration Instance
        {
            get
            {
                // Don't use lazy instantiation as we supress data exceptions
                return instance;
            }
        }

        /// <summary>
        /// Resets the Singleton instance
        /// </summary>
        public static void ResetInstance()
        {
            // This replaces the shared instance with a fresh one that reads the registry again.
            // Callers that kept a reference to the old instance go on seeing the old values, and
            // any changes made through the setters are lost.
            instance = new PolicyConfiguration();
        }

        /// <summary>
        /// Reads the policy settings from the registry
        /// </summary>
        public void Init()
        {
            try
            {
                // Machine policy comes first, then user policy: GetValue takes the first key that
                // has the value. Each read passes the current field as its fallback, so a missing
                // value keeps the hard-coded default.
                RegistryKey[] registryPreferenceSequence = new[] { Registry.LocalMachine, Registry.CurrentUser };

                #region CQI
                // Read registry for CQI if it exists otherwise use default settings hard coded in source code
                mEnableCQI = registryPreferenceSequence.GetValue<bool>(CQIRegKey, "Enable_CQI", mEnableCQI);

                // No range check is made here, so zero or negative values from policy reach
                // callers unchanged.
                mCountersRefreshInterval = registryPreferenceSequence.GetValue<int>(CQIRegKey, "CountersRefreshInterval", mCountersRefreshInterval);

                mProcessPriority = registryPreferenceSequence.GetValue<int>(CQIRegKey, "ProcessPriority", mProcessPriority);

                mFirstNotificationWaitTime = registryPreferenceSequence.GetValue<int>(CQIRegKey, "FirstNotificationWaitTime", mFirstNotificationWaitTime);

                // The code never checks that the low limit is below the high limit. A policy could
                // set LowLatencyUpperRange = 300 with HighLatencyLowerRange = 220, and that pair
                // would be stored as given.
                mLowLatencyUpperRange = registryPreferenceSequence.GetValue<int>(CQIThresholdsRegKey, "LowLatencyUpperRange", mLowLatencyUpperRange);
                mHighLatencyLowerRange = registryPreferenceSequence.GetValue<int>(CQIThresholdsRegKey, "HighLatencyLowerRange", mHighLatencyLowerRange);

                mLowIcaRttUpperRange = registryPreferenceSequence.GetValue<int>(CQIThresholdsRegKey, "LowIcaRttUpperRange", mLowIcaRttUpperRange);
                mHighIcaRttLowerRange = registryPreferenceSequence.GetValue<int>(CQIThresholdsRegKey, "HighIcaRttLowerRange", mHighIcaRttLowerRange);

                mDoNotShowFirstNotification = registryPreferenceSequence.GetValue<bool>(CQIRegKey, "DoNotShowFirstNotification", mDoNotShowFirstNotification);
                mDoNotShowAllNotifications = registryPreferenceSequence.GetValue<bool>(CQIRegKey, "DoNotShowAllNotifications", mDoNotShowAllNotifications);

                mKeepSleepingInUnsupportedPlatform = registryPreferenceSequence.GetValue<bool>(CQIRegKey, "KeepSleepingInUnsupportedPlatform", mKeepSleepingInUnsupportedPlatform);

                // This overload has no fallback argument and its result is cast with "as". A
                // missing value or a non-string value becomes null, and the check below then skips
                // it.
                string incomingNotificationMessage = registryPreferenceSequence.GetValue(CQIRegKey, "StrongConnectionMsg") as string;
                // An empty or whitespace-only policy string, or a value that is not a string, is
                // ignored. In that case the built-in message text stays in place.
                if (!string.IsNullOrWhiteSpace(incomingNotificationMessage))
                {
                    mStrongConnectionNotificationMsg = incomingNotificationMessage;
                }

                incomingNotificationMessage = registryPreferenceSequence.GetValue(CQIRegKey, "IdleMsg") as string;
                if (!string.IsNullOrWhiteSpace(incomingNotificationMessage))
                {
                    mIdleNotificationMsg = incomingNotificationMessage;
                }

                incomingNotificationMessage = registryPreferenceSequence.GetValue(CQIRegKey, "WeakConnectionMsg") as string;
                if (!string.IsNullOrWhiteSpace(incomingNotificationMessage))
                {
                    mWeakConnectionNotificationMsg = incomingNotificationMessage;
                }

                incomingNotificationMessage = registryPreferenceSequence.GetValue(CQIRegKey, "PoorConnectionMsg") as string;
                if (!string.IsNullOrWhiteSpace(incomingNotificationMessage))
                {
                    mPoorConnectionNotificationMsg = incomingNotificationMessage;
                }

                mDisableCEIP = registryPreferenceSequence.GetValue<bool>(CQIRegKey, "DisableCEIP", mDisableCEIP);

                mFullyDisableHRBS = registryPreferenceSequence.GetValue<bool>(CQIRegKey, "FullyDisableHRBS", mFullyDisableHRBS);
                #endregion
            }
            catch (Exception exception)
            {
                // Any exception leaves every field read before the failure with its policy value
                // and every later field at its default. The instance is still built and returned.
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Configuration initialization failed. Ignoring the configuration...", exception, true, false);
            }
        }

        /// <summary>
        /// Useful for debugging
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("CQI Enabled: {0}{1}", mEnableCQI, Environment.NewLine);
            sb.AppendFormat("Counters Refresh Interval: {0}s{1}", mCountersRefreshInterval, Environment.NewLine);
            // The "s" after the priority is printed as written, even though the value is a 0..5
            // code and not a time in seconds.
            sb.AppendFormat("Process Priority: {0}s{1}", mProcessPriority, Environment.NewLine);
            sb.AppendFormat("First Notification wait time: {0}s{1}", mFirstNotificationWaitTime, Environment.NewLine);

            sb.AppendFormat("Low Latency setting: {0}ms{1}", mLowLatencyUpperRange, Environment.NewLine);
            sb.AppendFormat("High Latency setting: {0}ms{1}", mHighLatencyLowerRange, Environment.NewLine);
            sb.AppendFormat("Low ICA Roundtrip setting: {0}ms{1}", mLowIcaRttUpperRange, Environment.NewLine);
            sb.AppendFormat("High ICA Roundtrip setting: {0}ms{1}", mHighIcaRttLowerRange, Environment.NewLine);

            sb.AppendFormat("Keep Sleeping When Initiated From Unsupported Platform: {0}{1}", mKeepSleepingInUnsupportedPlatform, Environment.NewLine);

            sb.AppendFormat("Do Not Show First Notification: {0}{1}", mDoNotShowFirstNotification, Environment.NewLine);
            sb.AppendFormat("Do Not Show All Notifications: {0}{1}", mDoNotShowAllNotifications, Environment.NewLine);

            sb.AppendFormat("Strong connection notification message: {0}{1}", mStrongConnectionNotificationMsg, Environment.NewLine);

            sb.AppendFormat("Idle notification message: {0}{1}", mIdleNotificationMsg, Environment.NewLine);

            sb.AppendFormat("Weak connection notification message: {0}{1}", mWeakConnectionNotificationMsg, Environment.NewLine);
            sb.AppendFormat("Poor connection notification message: {0}{1}", mPoorConnectionNotificationMsg, Environment.NewLine);

            return sb.ToString();
        }
        #endregion
    }
}
