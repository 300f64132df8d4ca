using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Obrotro.Health.api;
using Obrotro.Health.Common;
using Obrotro.Health.Utilities;
using Obrotro.NetHealth.Properties;
using Obrotro.NetHealth.UI.Common;
using Message = Obrotro.NetHealth.Messages.Message;

namespace obrotro.cqiui
{
    /// <summary>
    /// The notification: a borderless, topmost window at the bottom-right corner of the bounds it
    /// is given, with the state's image, title and message. A click on it opens the detail panel
    /// beside it. It hides itself after a while, unless the mouse is on it or the panel is open.
    /// It also keeps what the panel shows and changes: the texts, images, the notification toggle
    /// and the snooze.
    /// </summary>
    public class CQINotifier : Component
    {
        private const int NotifierWidth = 320;
        private const int NotifierHeight = 110;
        private const int HideAfterMilliseconds = 30000;

        private NotifierForm mNotifierForm;
        private Timer mHideTimer;

        #region Appearance

        public Color BodyColor { get; set; } = Color.Black;
        public Color ContentColor { get; set; } = Color.DarkGray;
        public Font ContentFont { get; set; } = new Font("Arial", 12F);
        public Padding ContentPadding { get; set; }
        public int HeaderHeight { get; set; } = 20;
        public Padding ImagePadding { get; set; }
        public ContextMenuStrip OptionsMenu { get; set; }
        public Font TitleFont { get; set; } = new Font("Arial", 13F, FontStyle.Bold);
        public Padding TitlePadding { get; set; }
        public Color TitleColor { get; set; } = Color.White;
        public Color BorderColor { get; set; } = Color.DimGray;
        public Color ButtonHoverColor { get; set; } = Color.FromArgb(51, 51, 51);
        public Color ButtonBorderColor { get; set; } = Color.Gray;

        #endregion

        #region What the detail panel shows and changes

        /// <summary>
        /// The data of the last popup
        /// </summary>
        public CQINotifierData CqiData { get; private set; }

        public string NotificationTxt = Message.NotificationLabel;
        public string SnoozeTitleTxt = Message.SnoozeLabel;
        public string Snooze0Txt = Message.SnoozeOption1;
        public string Snooze1Txt = Message.SnoozeOption2;
        public string Snooze2Txt = Message.SnoozeOption3;
        public string ProtocolTxt = Message.ICASessionProtocolLabel;
        public string RealTimeDataTxt = Message.StatsLabel;
        public string ICARTTTxt = Message.ICARoundtripLabel;
        public string LatencyTxt = Message.LatencyLabel;

        public Image ImageToggleOn = Resources.toggle_on;
        public Image ImageToggleOff = Resources.toggle_off;
        public Image ImageCheck = Resources.check;

        /// <summary>
        /// The user's choice from the last run; on until the user turns it off
        /// </summary>
        public bool IsNotificationToggleOn = NotificationSettingsUtil.GetUserNotificationSetting() != "0";
        public bool IsNotificationButtonEnabled = true;

        /// <summary>
        /// The chosen snooze row, 1 to 3; 0 for none
        /// </summary>
        public int selectItem;

        /// <summary>
        /// Automatic popups stay away until this time
        /// </summary>
        public DateTime? snoozeUntil;

        internal CQIDetailForm frmDetail;

        #endregion

        public CQINotifier()
        {
            mHideTimer = new Timer { Interval = HideAfterMilliseconds };
            mHideTimer.Tick += HideTimer_Tick;
        }

        /// <summary>
        /// Shows the notification at the bottom-right corner of bounds. An automatic popup is not
        /// shown while the user has turned notifications off or a snooze runs.
        /// </summary>
        public void Popup(Rectangle bounds, CQINotifierData data, bool openByUser)
        {
            CqiData = data;
            if (!openByUser && (!IsNotificationToggleOn || (snoozeUntil.HasValue && DateTime.Now < snoozeUntil.Value)))
            {
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Notification not shown: notifications on: {0}, snoozed until: {1}",
                    IsNotificationToggleOn, snoozeUntil);
                return;
            }

            if (mNotifierForm == null)
            {
                mNotifierForm = new NotifierForm(this);
            }
            mNotifierForm.Location = new Point(bounds.Right - mNotifierForm.Width, bounds.Bottom - mNotifierForm.Height);
            mNotifierForm.Show();
            mNotifierForm.Invalidate();
            mHideTimer.Stop();
            mHideTimer.Start();
        }

        /// <summary>
        /// Hides the notification
        /// </summary>
        public void Hide()
        {
            mHideTimer.Stop();
            if (mNotifierForm != null)
            {
                mNotifierForm.Hide();
            }
        }

        private void HideTimer_Tick(object sender, EventArgs e)
        {
            bool mouseOnNotifier = mNotifierForm.Bounds.Contains(Control.MousePosition);
            if (!mouseOnNotifier && !CqiData.isDetailFrmOn)
            {
                Hide();
            }
        }

        /// <summary>
        /// Opens the detail panel beside the notification
        /// </summary>
        private void ShowDetail()
        {
            if (frmDetail == null)
            {
                frmDetail = new CQIDetailForm(this);
            }
            CqiData.isDetailFrmOn = true;
            frmDetail.Location = new Point(mNotifierForm.Left - frmDetail.Width, mNotifierForm.Bottom - frmDetail.Height);
            frmDetail.Show();
            frmDetail.Activate();
        }

        private Image GetNotificationImage(NotificationImage image)
        {
            switch (image)
            {
                case NotificationImage.Green:
                    return Resources.notification_green;
                case NotificationImage.Yellow:
                    return Resources.notification_yellow;
                case NotificationImage.Red:
                    return Resources.notification_red;
                default:
                    return Resources.notification_nodata;
            }
        }

        private void PaintNotification(Graphics graphics, Rectangle bounds)
        {
            using (var bodyBrush = new SolidBrush(BodyColor))
            using (var borderPen = new Pen(BorderColor))
            using (var titleBrush = new SolidBrush(TitleColor))
            using (var contentBrush = new SolidBrush(ContentColor))
            using (var image = GetNotificationImage(CqiData.NotificationImageName))
            {
                graphics.FillRectangle(bodyBrush, bounds);
                graphics.DrawRectangle(borderPen, 0, 0, bounds.Width - 1, bounds.Height - 1);

                // The image sits left, centred on the height; title and message fill the rest.
                graphics.DrawImage(image, ImagePadding.Left, (bounds.Height - image.Height) / 2, image.Width, image.Height);
                int textLeft = ImagePadding.Left + image.Width + ImagePadding.Right + 10;
                var titleBounds = new RectangleF(textLeft + TitlePadding.Left, HeaderHeight + TitlePadding.Top,
                    bounds.Width - textLeft - TitlePadding.Horizontal - 5, TitleFont.Height);
                graphics.DrawString(CqiData.NotificationTitle, TitleFont, titleBrush, titleBounds);
                float contentTop = titleBounds.Bottom + ContentPadding.Top;
                var contentBounds = new RectangleF(textLeft + ContentPadding.Left, contentTop,
                    bounds.Width - textLeft - ContentPadding.Horizontal - 5, bounds.Height - contentTop - ContentPadding.Bottom);
                graphics.DrawString(CqiData.NotificationMessage, ContentFont, contentBrush, contentBounds);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mHideTimer.Dispose();
                if (mNotifierForm != null)
                {
                    mNotifierForm.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The notification window
        /// </summary>
        private class NotifierForm : Form
        {
            public NotifierForm(CQINotifier notifier)
            {
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                ClientSize = new Size(NotifierWidth, NotifierHeight);
                ContextMenuStrip = notifier.OptionsMenu;
                Paint += (sender, e) => notifier.PaintNotification(e.Graphics, ClientRectangle);
                MouseClick += (sender, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        notifier.ShowDetail();
                    }
                };
            }

            /// <summary>
            /// Showing without activation leaves focus in the window the user is working in.
            /// </summary>
            protected override bool ShowWithoutActivation
            {
                get { return true; }
            }
        }
    }
}
