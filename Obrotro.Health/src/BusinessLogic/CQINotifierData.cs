/*
 * Holds shared notifier display state: which image and tray icon to show, a snooze count, the
 * session state, text readings for protocol, ICA RTT and latency, and the notification title and
 * message. Every caller gets the same instance through Instance. The title and message setters
 * raise a changed flag; callers clear it with StartUpdate, assign values, then read
 * IsPropertyChanged.
 */
using Obrotro.Health.Common;

namespace Obrotro.Health.api
{
    public class CQINotifierData
    {
        #region Fields

        /// <summary>
        /// Only the title and message setters set this and only StartUpdate clears it.
        /// </summary>
        private bool mPropertyChanged;

        public NotificationImage NotificationImageName;
        public TrayIcon TrayResourcename;
        public bool isDetailFrmOn;
        public int SnoozeCount;

        private string mNotificationTitle = NetHealth.Messages.Message.NoDataTitle;
        private string mNotificationMessage = NetHealth.Messages.Message.NoDataMsg;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Gets the single instance of the object
        /// </summary>
        public static CQINotifierData Instance
        {
            get
            {
                return Nested.mInstance;
            }
        }

        /// <summary>
        /// The nested static constructor runs on first access to Instance, creating the object
        /// then.
        /// </summary>
        private class Nested
        {
            internal static readonly CQINotifierData mInstance;

            static Nested()
            {
                mInstance = new CQINotifierData();
            }
        }

        #endregion Constructors

        #region Properties
        public SessionState ICAState { get; set; }

        /// <summary>
        /// "??" stays until a reading is assigned.
        /// </summary>
        public string ProtocolValue = "??";

        public string ICARTTValue = "??";

        public string LatencyValue = "??";

        public bool IsFirstTime = true;

        #endregion Properties

        #region Methods
        public bool IsPropertyChanged() { return mPropertyChanged; }

        public void StartUpdate()
        {
            mPropertyChanged = false;
        }

        #endregion Methods

        #region Field Properties
        public string NotificationTitle
        {
            get
            {
                return mNotificationTitle;
            }

            set
            {
                // Assigning equal text leaves the flag untouched, so two identical updates count
                // as one change.
                if (mNotificationTitle != value)
                {
                    mNotificationTitle = value;
                    mPropertyChanged = true;
                }
            }
        }
        public string NotificationMessage
        {
            get
            {
                return mNotificationMessage;
            }

            set
            {
                if (mNotificationMessage != value)
                {
                    mNotificationMessage = value;
                    mPropertyChanged = true;
                }
            }
        }
        #endregion Field Properties
    }
}
