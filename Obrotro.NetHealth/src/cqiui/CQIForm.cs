/*
 * Hosts a hidden, minimized window that owns a tray icon and a CQINotifier, and shows the notifier
 * when MemorySectionWalker raises NotificationEvent or when the user asks for it. In normal mode,
 * Popup updates the tray icon and tooltip from the shared CQINotifierData and shows the notifier
 * in the primary screen's working area. In seamless mode, the tray icon is hidden and Ctrl+Alt+H
 * opens the notifier. The notifier is then placed relative to the foreground window, whose window
 * events WinEventProc follows in order to hide, reposition or detach it. Dispose removes the event
 * subscription, the window hooks and the hotkey.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Obrotro.Health.api;
using Obrotro.Health.Common;
using Obrotro.Health.Utilities;
using Obrotro.NetHealth;
using Obrotro.NetHealth.Properties;
using Message = Obrotro.NetHealth.Messages.Message;

namespace obrotro.cqiui
{
    public class CQIForm : Form
    {
        /// <summary>
        /// This id is passed to RegisterHotKey and UnregisterHotKey, and WndProc matches it against
        /// the hotkey message's WParam.
        /// </summary>
        private const int HotkeyId = 9000;

        private IContainer components;

        /// <summary>
        /// Holds the window the notification is attached to in seamless mode; Popup and
        /// WinEventProc compare incoming windows against it.
        /// </summary>
        private IntPtr mForegroundWnd;

        // Attach To Window
        private NativeAPI.WinEventDelegate mWinEventProcDelegate;

        private CQINotifier cqiNotifier1;
        private bool isSeamless;
        private CQINotifierData mCqiData;

        private NotifyIcon Tray;

        /// <summary>
        /// isSeamless fixes the mode for the form's whole lifetime. cqiData is the shared object
        /// whose fields Popup reads each time it runs.
        /// </summary>
        public CQIForm(CQINotifierData cqiData, bool isSeamless = false)
        {
            this.isSeamless = isSeamless;
            mCqiData = cqiData;
            InitializeComponent();

            MemorySectionWalker.NotificationEvent += Popup;
            // The callback is kept in a field so it stays reachable for as long as the native hook
            // may call it. A delegate referenced only from unmanaged code could be
            // garbage-collected.
            mWinEventProcDelegate = WinEventProc;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The window is hidden at load, since it serves only as owner of the tray icon, target
            // of the hotkey message and thread for Invoke.
            Visible = false;
            Hide();

            if (isSeamless)
            {
                Tray.Visible = false;
                // Register the hotkey for popping up the notification
                bool hotkeyRegistered = NativeAPI.RegisterHotKey(Handle, HotkeyId, NativeAPI.Modifiers.MOD_ALT | NativeAPI.Modifiers.MOD_CONTROL,
                    Keys.H);
                // The registration result is only logged; if registration fails, the notifier
                // can't be opened by key in seamless mode.
                Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Hotkey Ctrl+Alt+H registered: {0}", hotkeyRegistered);
            }

            CommonUtils.RemoveIdleMemoryPages();
        }

        public void Popup(bool openbyuser = false)
        {
            // Runs on the form's thread and blocks the caller until it finishes. A return inside
            // the lambda skips only the display, so RemoveIdleMemoryPages still runs afterwards.
            Invoke((MethodInvoker)(() =>
            {
                if (isSeamless)
                {
                    // Get foreground window
                    var foregroundWnd = NativeAPI.GetForegroundWindow();
                    // If there is no foreground window, or no coordinates for it, nothing is shown
                    // and the current attachment is left as it is.
                    if (foregroundWnd == IntPtr.Zero)
                    {
                        return;
                    }

                    NativeAPI.RECT notificationCoordinates;
                    if (!NativeAPI.DetermineNotificationCoordinates(foregroundWnd, out notificationCoordinates))
                    {
                        return;
                    }

                    // Attach to foreground window if not already attached 
                    if (NativeAPI.IsWindowsAttached())
                    {
                        Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "windows already attached{0}{1}",
                            mForegroundWnd, foregroundWnd);
                        // An attachment to a different window is cleaned up before attaching to
                        // the new one; if the window is the same, the existing hook is kept.
                        if (mForegroundWnd != foregroundWnd)
                        {
                            NativeAPI.NotificationCleanup();
                            NativeAPI.AttachToWindow(foregroundWnd, mWinEventProcDelegate);
                            mForegroundWnd = foregroundWnd;
                            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "windows reattached");
                        }
                    }
                    else
                    {
                        // attach to Foreground window
                        NativeAPI.AttachToWindow(foregroundWnd, mWinEventProcDelegate);
                        mForegroundWnd = foregroundWnd;
                    }


                    // Display notification
                    var bounds = new Rectangle(notificationCoordinates.Left, notificationCoordinates.Top,
                        notificationCoordinates.Right - notificationCoordinates.Left,
                        notificationCoordinates.Bottom - notificationCoordinates.Top);

                    // RECT holds edges while Rectangle needs a size, so Left 100 and Right 400
                    // give a width of 300. The policy blocks only automatic popups; a tray click
                    // or the hotkey passes openbyuser true and still shows the notifier.
                    if (!PolicyConfiguration.Instance.DoNotShowAllNotifications || openbyuser)
                    {
                        cqiNotifier1.Popup(bounds, mCqiData, openbyuser);
                    }
                }
                else
                {
                    // The tray icon and tooltip always follow the current data, even when policy
                    // suppresses the popup itself. A value not listed here leaves the previous
                    // icon or text in place.
                    switch (mCqiData.TrayResourcename)
                    {
                        case TrayIcon.Gray:
                            Tray.Icon = Resources.systray_gray;
                            break;
                        case TrayIcon.Green:
                            Tray.Icon = Resources.systray_green;
                            break;
                        case TrayIcon.Orange:
                            Tray.Icon = Resources.systray_orange;
                            break;
                        case TrayIcon.Red:
                            Tray.Icon = Resources.systray_red;
                            break;
                    }

                    switch (mCqiData.ICAState)
                    {
                        case SessionState.None:
                            Tray.Text = Message.NoDataTitle;
                            break;
                        case SessionState.Excellent:
                            Tray.Text = Message.StrongConnectionTitle;
                            break;
                        case SessionState.Busy:
                            Tray.Text = Message.BusyTitle;
                            break;
                        case SessionState.Weak:
                            Tray.Text = Message.WeakConnectionTitle;
                            break;
                        case SessionState.Poor:
                            Tray.Text = Message.PoorConnectionTitle;
                            break;
                        case SessionState.Idle:
                            Tray.Text = Message.IdleTitle;
                            break;
                    }

                    if (!PolicyConfiguration.Instance.DoNotShowAllNotifications || openbyuser)
                    {
                        cqiNotifier1.Popup(Screen.PrimaryScreen.WorkingArea, mCqiData, openbyuser);
                    }
                }
            }));

            CommonUtils.RemoveIdleMemoryPages();
        }

        /// <summary>
        /// A tray click counts as a user request, so it shows the notifier even when policy blocks
        /// automatic ones.
        /// </summary>
        private void Tray_Click(object sender, EventArgs e)
        {
            Popup(true);
        }

        //This function is called every event defined in SetWinEventHook
        //Key function which gets called always and acts in attaching and detaching the notification
        private void WinEventProc(IntPtr hWinEventHook, NativeAPI.EventConstants eventType, IntPtr hwnd, int idObject,
            int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            // Hook callbacks are marshalled onto the form's thread, so calls into the notifier and
            // into Popup happen there. Popup's own Invoke then runs inline, because it is already
            // on that thread.
            Invoke((MethodInvoker)(() =>
            {
                // Based on the reason for process
                switch (eventType)
                {
                    case NativeAPI.EventConstants.EVENT_SYSTEM_FOREGROUND:
                        Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Foreground");
                        // When another window comes to the front, the notification is hidden and
                        // the current attachment is cleaned up.
                        if (mForegroundWnd != hwnd)
                        {
                            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Foregroundif{0},{1}",
                                mForegroundWnd, hwnd);
                            cqiNotifier1.Hide();
                            NativeAPI.NotificationCleanup();
                        }

                        break;
                    // When App shifting the windows
                    case NativeAPI.EventConstants.EVENT_SYSTEM_MOVESIZESTART:
                        Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Movestart");
                        // Only a move or resize of the attached window hides the notification;
                        // MOVESIZEEND shows it again.
                        if (mForegroundWnd == hwnd)
                        {
                            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Movestart if");
                            cqiNotifier1.Hide();
                        }

                        break;
                    //  When App Move ends
                    case NativeAPI.EventConstants.EVENT_SYSTEM_MOVESIZEEND:
                        // When the move ends, the coordinates are recomputed. If they can be
                        // found, Popup repositions the notification as an automatic popup, which
                        // policy can suppress; otherwise the attachment is dropped.
                        if (mForegroundWnd == hwnd)
                        {
                            NativeAPI.RECT rect;
                            if (NativeAPI.DetermineNotificationCoordinates(mForegroundWnd, out rect))
                            {
                                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Moveend if");
                                Popup();
                                return;
                            }

                            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Moveend else");
                            NativeAPI.NotificationCleanup();
                        }

                        break;
                }
            }));
        }

        protected void UnRegisterHotkey()
        {
            // Only seamless mode registered the hotkey in Load, so only then is there something to
            // unregister.
            if (isSeamless)
            {
                NativeAPI.UnregisterHotKey(Handle, HotkeyId);
            }
        }

        // Catch the hotkey event
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            switch (m.Msg)
            {
                // 0x0312 is WM_HOTKEY, and WParam carries the id given to RegisterHotKey. The base
                // WndProc still runs for every message, including this one.
                case 0x0312:

                    if (m.WParam.ToInt32() == HotkeyId)
                    {
                        if (isSeamless)
                        {
                            Popup(true);
                        }
                    }

                    break;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        ///     Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The hotkey is unregistered only when components exist, which is always true once
            // InitializeComponent has run. The walker's notifications and the window event hooks
            // stop with the form.
            if (disposing && (components != null))
            {
                MemorySectionWalker.NotificationEvent -= Popup;
                NativeAPI.NotificationCleanup();
                UnRegisterHotkey();
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            Tray = new NotifyIcon(components);
            cqiNotifier1 = new CQINotifier();
            SuspendLayout();
            Tray.Icon = Resources.systray_gray;
            Tray.Text = Message.NoDataTitle;
            Tray.Visible = true;
            Tray.Click += Tray_Click;
            //
            // cqiNotifier1
            //
            cqiNotifier1.BodyColor = Color.FromArgb(0, 0, 0);
            cqiNotifier1.ContentColor = Color.FromArgb(171, 171, 171);
            cqiNotifier1.ContentFont = new Font("Arial", 12F);
            cqiNotifier1.ContentPadding = new Padding(0, 5, 0, 0);
            cqiNotifier1.HeaderHeight = 20;
            cqiNotifier1.ImagePadding = new Padding(10, 0, 0, 0);
            cqiNotifier1.OptionsMenu = null;
            cqiNotifier1.TitleFont = new Font("Arial", 13F, FontStyle.Bold);
            cqiNotifier1.TitlePadding = new Padding(0);
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 261);
            Name = "Form1";
            ShowInTaskbar = false;
            Text = "Form1";
            WindowState = FormWindowState.Minimized;
            Load += Form1_Load;

            ResumeLayout(false);
        }

        #endregion
    }
}
