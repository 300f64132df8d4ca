/*
 * Draws and handles a small borderless, always-on-top detail panel for a CQINotifier. The panel
 * holds a notification on/off toggle, three snooze rows, the session protocol, and colour-coded
 * ICA RTT and latency values. All text, colours, images and data come from the notifier held in
 * Parent, and clicks write back to it through the toggle state, selectItem and snoozeUntil.
 * Painting is owner-drawn: brushes and pens are created on the first Paint and released in
 * Dispose, and hover flags set in MouseMove decide which snooze rows get highlighted. Losing focus
 * closes the form and clears the notifier's reference to it.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using Obrotro.Health.api;
using Obrotro.Health.Utilities;
using Obrotro.NetHealth.UI.Common;

namespace obrotro.cqiui
{
    internal class CQIDetailForm : Form
    {
        /// <summary>
        /// Hover flags for the three snooze rows. They are recomputed on every mouse move and
        /// cleared whenever the form becomes visible, and Paint highlights a row only while its
        /// flag is set.
        /// </summary>
        private bool mouseOnSnooze0;
        private bool mouseOnSnooze1;
        private bool mouseOnSnooze2;

        // Bounds
        private Rectangle rcBody;
        /// <summary>
        /// Both are captured once from Width and Height in AllocateGDIObjects. rcForm is one pixel
        /// smaller in each direction because DrawRectangle draws one pixel past the right and
        /// bottom edges, which keeps the border inside the client area.
        /// </summary>
        private Rectangle rcForm;

        // GDI+
        private Brush brushBody;
        private Brush brushButtonHover;
        private Brush brushTitle;
        private Brush brushContent;
        /// <summary>
        /// These are value colours for the RTT and latency readings: green, orange or red by
        /// threshold, and gray when the value doesn't parse as an integer.
        /// </summary>
        private Brush brushRedValue;
        private Brush brushGreenValue;
        private Brush brushOrangeValue;
        private Brush brushGrayValue;

        private Pen penButtonBorder;
        private Pen penLine;
        private Pen penBorder;

        // Fonts
        private Font SectionTitleFont;
        /// <summary>
        /// Left margins in pixels: section titles start at x=10, while snooze rows and data labels
        /// start at x=20.
        /// </summary>
        private int SectionLeft;
        private int ContentLeft;
        private Font ContentFont;

        /// <summary>
        /// Set by AllocateGDIObjects on the first paint and cleared by DisposeGDIObjects. It guards
        /// both, so the objects are created once and disposed only if they exist.
        /// </summary>
        private bool gdiInitialized;

        /// <summary>
        /// Returning true lets the panel appear without taking activation from the window the user
        /// is working in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // The style bit is applied when the window is created, so the window is topmost
                // from the moment its handle exists, in addition to the TopMost property set in
                // the constructor.
                var createParams = base.CreateParams;
                createParams.ExStyle |= 0x8; // TOPMOST
                return createParams;
            }
        }


        public CQIDetailForm(CQINotifier parent)
        {
            InitializeComponent();
            // This assigns the CQINotifier-typed Parent declared in this class, which hides
            // Control.Parent, so the form is not placed inside another control.
            Parent = parent;

            // Double buffering together with AllPaintingInWmPaint lets the frequent Invalidate
            // calls from MouseMove repaint without flicker. ResizeRedraw repaints the whole client
            // area when the size changes.
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);

            SetStyle(ControlStyles.AllPaintingInWmPaint, true);

            ShowInTaskbar = false;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.None;

            StartPosition = FormStartPosition.Manual;

            VisibleChanged += DetailForm_VisibleChanged;
            Paint += DetailForm_Paint;
            LostFocus += DetailForm_LoseFocus;
            MouseMove += DetailForm_MouseMove;
            MouseUp += DetailForm_MouseUp;

            // The form owns these fonts and disposes them in Dispose, whether or not painting ever
            // happened.
            SectionTitleFont = new Font("Arial", 10, FontStyle.Bold);
            SectionLeft = 10;

            ContentLeft = 20;
            ContentFont = new Font("Arial", 8, FontStyle.Bold);
            Logger.TraceVerbose("User Notification",
                "Session State: {0}, Rtt Value: {1}, Latency Value: {2}, Protocol: {3}",
                Parent.CqiData.ICAState, Parent.CqiData.ICARTTValue, Parent.CqiData.LatencyValue,
                Parent.CqiData.ProtocolValue);
        }

        private void DetailForm_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                // Clears any highlight left from an earlier showing, so a row isn't drawn as
                // hovered before the pointer moves.
                mouseOnSnooze0 = false;
                mouseOnSnooze1 = false;
                mouseOnSnooze2 = false;
            }
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            ClientSize = new Size(152, 275);
            FormBorderStyle = FormBorderStyle.None;
            Name = "CQIDetailForm";
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ResumeLayout(false);
        }

        /// <summary>
        /// Because it is named Parent, this property hides Control.Parent inside this class, and
        /// every Parent use here reads the notifier.
        /// </summary>
        public CQINotifier Parent { get; set; }

        /// <summary>
        /// Snooze row rectangles are 80x20 at x=ContentLeft, with tops at 70, 92 and 114, so rows
        /// are 22 pixels apart and never overlap. The check-mark position in Paint, 70 + 22 *
        /// (selectItem - 1), depends on this spacing.
        /// </summary>
        private Rectangle RectSnooze0
        {
            get { return new Rectangle(ContentLeft, 70, 80, 20); }
        }

        private Rectangle RectSnooze1
        {
            get { return new Rectangle(ContentLeft, 92, 80, 20); }
        }

        private Rectangle RectSnooze2
        {
            get { return new Rectangle(ContentLeft, 114, 80, 20); }
        }

        private Rectangle RectToggleNotification
        {
            // This is the same place Paint draws the toggle image: 36x18, ending 5 pixels from the
            // right edge at the header height. On a 152-pixel-wide form, for example, x is 111.
            get { return new Rectangle(Width - 36 - 5, Parent.HeaderHeight, 36, 18); }
        }

        private void DetailForm_Paint(object sender, PaintEventArgs e)
        {
            // Allocation is deferred to the first paint, so the colours are read from Parent only
            // once the form is actually drawn.
            if (!gdiInitialized)
            {
                AllocateGDIObjects();
            }

            e.Graphics.FillRectangle(brushBody, rcBody);
            e.Graphics.DrawRectangle(penBorder, rcForm);

            int sectionTop;

            e.Graphics.DrawString(Parent.NotificationTxt, SectionTitleFont, brushTitle, SectionLeft,
                Parent.HeaderHeight);

            // Policy is re-checked on every paint. When it suppresses all notifications, the
            // toggle is forced off and MouseUp ignores clicks on it; otherwise the toggle becomes
            // clickable again and keeps its current state.
            if (PolicyConfiguration.Instance.DoNotShowAllNotifications)
            {
                Parent.IsNotificationToggleOn = false;
                Parent.IsNotificationButtonEnabled = false;
            }
            else
            {
                Parent.IsNotificationButtonEnabled = true;
            }

            if (Parent.IsNotificationToggleOn)
            {
                e.Graphics.DrawImage(Parent.ImageToggleOn, Width - 36 - 5, Parent.HeaderHeight, 36, 18);
            }
            else
            {
                e.Graphics.DrawImage(Parent.ImageToggleOff, Width - 36 - 5, Parent.HeaderHeight, 36, 18);
            }

            // The snooze title and rows exist only while notifications are toggled on, which
            // matches MouseUp ignoring row clicks in the off state.
            if (Parent.IsNotificationToggleOn)
            {
                e.Graphics.DrawString(Parent.SnoozeTitleTxt, SectionTitleFont, brushTitle, SectionLeft,
                    Parent.HeaderHeight + 30);

                if (mouseOnSnooze0)
                {
                    e.Graphics.FillRectangle(brushButtonHover, RectSnooze0);
                    e.Graphics.DrawRectangle(penButtonBorder, RectSnooze0);
                }

                if (mouseOnSnooze1)
                {
                    e.Graphics.FillRectangle(brushButtonHover, RectSnooze1);
                    e.Graphics.DrawRectangle(penButtonBorder, RectSnooze1);
                }

                if (mouseOnSnooze2)
                {
                    e.Graphics.FillRectangle(brushButtonHover, RectSnooze2);
                    e.Graphics.DrawRectangle(penButtonBorder, RectSnooze2);
                }

                e.Graphics.DrawString(Parent.Snooze0Txt, ContentFont, brushContent, RectSnooze0.Left + 2,
                    RectSnooze0.Top + 2);
                e.Graphics.DrawString(Parent.Snooze1Txt, ContentFont, brushContent, RectSnooze1.Left + 2,
                    RectSnooze1.Top + 2);
                e.Graphics.DrawString(Parent.Snooze2Txt, ContentFont, brushContent, RectSnooze2.Left + 2,
                    RectSnooze2.Top + 2);
                // The check mark is drawn only for selectItem 1 to 3, in the 18 pixels left of the
                // row and 1 pixel below its top. For example, selectItem 2 gives y = 70 + 22 + 1 =
                // 93.
                if (Parent.selectItem > 0 && Parent.selectItem < 4)
                {
                    e.Graphics.DrawImage(Parent.ImageCheck, ContentLeft - 18, 70 + 22 * (Parent.selectItem - 1) + 1,
                        18, 18);
                }
            }

            // The data section moves down when the snooze rows are shown. With the toggle on, the
            // protocol title is at y=150, the real-time title at 180, RTT at 210 and latency at
            // 230; with it off, these are 50, 80, 110 and 130.
            sectionTop = 120;

            if (!Parent.IsNotificationToggleOn)
            {
                sectionTop = 20;
            }

            e.Graphics.DrawString(Parent.ProtocolTxt, SectionTitleFont, brushTitle, SectionLeft, sectionTop + 30);
            var textWidth = 0;
            // The protocol is re-read from WMI on every repaint, filtered to the current session.
            // The last returned object decides between EDT and TCP, and if nothing matches, the
            // ProtocolValue already stored on the data is drawn unchanged.
            var sessionID = Utility.getCurrentSessionId();
            var wmiAccessor = new WMIAccessor("root\\obrotro\\hdx", "Obrotro_Sessions",
                string.Format("SessionID = {0}", sessionID));
            var hdxobjEnum = wmiAccessor.QueryObjects();
            if (hdxobjEnum.Count > 0)
            {
                var isUDPProtocol = WMIAccessor.GetPropertyData<bool>(hdxobjEnum[hdxobjEnum.Count - 1],
                    "IsHDXProtocolUDP");
                Parent.CqiData.ProtocolValue = isUDPProtocol ? "EDT" : "TCP";
            }
            // The value is right-aligned 5 pixels from the right edge by measuring its drawn width
            // first; the RTT and latency values below use the same pattern.
            textWidth = (int)e.Graphics.MeasureString(Parent.CqiData.ProtocolValue, SectionTitleFont).Width;
            e.Graphics.DrawString(Parent.CqiData.ProtocolValue, SectionTitleFont, brushTitle, Width - textWidth - 5,
                sectionTop + 30);

            e.Graphics.DrawString(Parent.RealTimeDataTxt, SectionTitleFont, brushTitle, SectionLeft, sectionTop + 60);

            var latencyBrush = brushGrayValue;
            var icaRttBrush = brushGrayValue;

            int latencyValue;
            // Non-numeric latency keeps the gray brush. Otherwise the two policy bounds split the
            // range inclusively: with bounds of 100 and 200, a value of 100 is green, 150 is
            // orange and 201 is red.
            if (int.TryParse(Parent.CqiData.LatencyValue, out latencyValue))
            {
                if (latencyValue <= PolicyConfiguration.Instance.LowLatencyUpperRange)
                {
                    latencyBrush = brushGreenValue;
                }
                else if (latencyValue <= PolicyConfiguration.Instance.HighLatencyLowerRange)
                {
                    latencyBrush = brushOrangeValue;
                }
                else
                {
                    latencyBrush = brushRedValue;
                }
            }

            int icaRttValue;
            // Uses the same three-way split as latency, against the ICA RTT bounds from policy.
            if (int.TryParse(Parent.CqiData.ICARTTValue, out icaRttValue))
            {
                if (icaRttValue <= PolicyConfiguration.Instance.LowIcaRttUpperRange)
                {
                    icaRttBrush = brushGreenValue;
                }
                else if (icaRttValue <= PolicyConfiguration.Instance.HighIcaRttLowerRange)
                {
                    icaRttBrush = brushOrangeValue;
                }
                else
                {
                    icaRttBrush = brushRedValue;
                }
            }

            // The raw strings are shown with the unit appended even when they don't parse as
            // numbers, and in that case they are drawn in gray.
            var icaRttStr = Parent.CqiData.ICARTTValue + " ms";
            var latencyStr = Parent.CqiData.LatencyValue + " ms";

            e.Graphics.DrawString(Parent.ICARTTTxt, ContentFont, brushContent, ContentLeft, sectionTop + 30 + 60);
            textWidth = (int)e.Graphics.MeasureString(icaRttStr, ContentFont).Width;
            e.Graphics.DrawString(icaRttStr, ContentFont, icaRttBrush, Width - textWidth - 5,
                sectionTop + 30 + 60);

            e.Graphics.DrawString(Parent.LatencyTxt, ContentFont, brushContent, ContentLeft, sectionTop + 50 + 60);
            textWidth = (int)e.Graphics.MeasureString(latencyStr, ContentFont).Width;
            e.Graphics.DrawString(latencyStr, ContentFont, latencyBrush, Width - textWidth - 5,
                sectionTop + 50 + 60);
        }

        private void DetailForm_MouseMove(object sender, MouseEventArgs e)
        {
            // The flags follow the pointer, and the form is invalidated on every move so the
            // highlight is redrawn. Because the rows don't overlap, at most one flag is true at a
            // time.
            mouseOnSnooze0 = RectSnooze0.Contains(e.X, e.Y);
            mouseOnSnooze1 = RectSnooze1.Contains(e.X, e.Y);
            mouseOnSnooze2 = RectSnooze2.Contains(e.X, e.Y);
            Invalidate();
        }


        private void DetailForm_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // The toggle reacts only while the policy allows notifications, since Paint clears
                // IsNotificationButtonEnabled otherwise. The new state is saved as "0" for off and
                // "1" for on.
                if (RectToggleNotification.Contains(e.X, e.Y) && Parent.IsNotificationButtonEnabled)
                {
                    Parent.IsNotificationToggleOn = !Parent.IsNotificationToggleOn;

                    if (!Parent.IsNotificationToggleOn)
                    {
                        NotificationSettingsUtil.SetUserNotificationSetting("0");
                    }
                    else
                    {
                        NotificationSettingsUtil.SetUserNotificationSetting("1");
                    }
                }

                // While the toggle is off, including right after a click that just turned it off,
                // the snooze rows are inactive and the click handling ends here.
                if (!Parent.IsNotificationToggleOn)
                {
                    return;
                }

                if (RectSnooze0.Contains(e.X, e.Y))
                {
                    // Clicking the row that is already selected deselects it, setting selectItem
                    // to 0. Clicking another row selects that row instead; for example, with
                    // selectItem 1, a click on the third row gives 3.
                    Parent.selectItem = Parent.selectItem == 1 ? 0 : 1;
                }
                else if (RectSnooze1.Contains(e.X, e.Y))
                {
                    Parent.selectItem = Parent.selectItem == 2 ? 0 : 2;
                }
                else if (RectSnooze2.Contains(e.X, e.Y))
                {
                    Parent.selectItem = Parent.selectItem == 3 ? 0 : 3;
                }
                else
                {
                    // A click outside all rows leaves both selectItem and snoozeUntil unchanged.
                    return;
                }

                // Only a click on a row starts or clears a snooze. The durations are 30, 240 and
                // 480 minutes.
                switch (Parent.selectItem)
                {
                    // Deselecting clears snoozeUntil. Each selection restarts the snooze from the
                    // current local time and adds one to SnoozeCount, so every switch between rows
                    // is counted.
                    case 0:
                        Parent.snoozeUntil = null;
                        break;
                    case 1:
                        Parent.snoozeUntil = DateTime.Now.AddMinutes(30);
                        CQINotifierData.Instance.SnoozeCount++;
                        break;
                    case 2:
                        Parent.snoozeUntil = DateTime.Now.AddMinutes(240);
                        CQINotifierData.Instance.SnoozeCount++;
                        break;
                    case 3:
                        Parent.snoozeUntil = DateTime.Now.AddMinutes(480);
                        CQINotifierData.Instance.SnoozeCount++;
                        break;
                    default:
                        Parent.snoozeUntil = null;
                        break;
                }
            }
        }

        private void DetailForm_LoseFocus(object sender, EventArgs e)
        {
            // Closing a focused form raises LostFocus again on Mono; one close is enough.
            LostFocus -= DetailForm_LoseFocus;
            // Clears the parent's record of the open detail form. frmDetail is reset after Close
            // so the notifier no longer refers to this closed form.
            Parent.CqiData.isDetailFrmOn = false;
            Close();
            Parent.frmDetail = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Brushes and pens exist only after the first paint, which is why
                // DisposeGDIObjects checks gdiInitialized first.
                DisposeGDIObjects();
                SectionTitleFont.Dispose();
                ContentFont.Dispose();
            }

            base.Dispose(disposing);
        }

        private void AllocateGDIObjects()
        {
            // Colours and bounds are fixed here at the first paint. Later colour changes on the
            // notifier, or a resize, don't update these objects.
            rcBody = new Rectangle(0, 0, Width, Height);

            rcForm = new Rectangle(0, 0, Width - 1, Height - 1);

            brushBody = new SolidBrush(Parent.BodyColor);

            brushButtonHover = new SolidBrush(Parent.ButtonHoverColor);
            penButtonBorder = new Pen(Parent.ButtonBorderColor);

            penLine = new Pen(Parent.ContentColor, 2);

            penBorder = new Pen(Parent.BorderColor);


            brushTitle = new SolidBrush(Parent.TitleColor);

            brushContent = new SolidBrush(Parent.ContentColor);

            brushRedValue = new SolidBrush(Color.Red);
            brushGreenValue = new SolidBrush(Color.Green);
            brushOrangeValue = new SolidBrush(ColorTranslator.FromHtml("#FF9E1B"));
            brushGrayValue = new SolidBrush(Color.Gray);

            gdiInitialized = true;
        }

        private void DisposeGDIObjects()
        {
            if (gdiInitialized)
            {
                brushBody.Dispose();

                brushButtonHover.Dispose();

                penButtonBorder.Dispose();

                penLine.Dispose();
                penBorder.Dispose();

                brushTitle.Dispose();
                brushContent.Dispose();
                brushRedValue.Dispose();
                brushGreenValue.Dispose();
                brushOrangeValue.Dispose();
                brushGrayValue.Dispose();

                // Reset so that a second call skips objects that are already disposed.
                gdiInitialized = false;
            }
        }
    }
}
