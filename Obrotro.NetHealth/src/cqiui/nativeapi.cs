using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using Obrotro.Health.Utilities;

namespace obrotro.cqiui
{
    public static class NativeAPI
    {
        #region Variables

        /// <summary>
        /// Zero means not registered; NotificationCleanup and IsWindowsAttached both rely on
        /// resetting these to zero after unhooking.
        /// </summary>
        static IntPtr mWinForegroundEventHook = IntPtr.Zero;
        static IntPtr mWinMoveSizeEventHook = IntPtr.Zero;

        /// <summary>
        /// cbSize must be set before GetGUIThreadInfo is called, so the shared instance is built
        /// through Create and reused on every attach.
        /// </summary>
        static GUITHREADINFO mGTI = GUITHREADINFO.Create();

        #endregion

        #region Methods

        /// Register a system-global hotkey.
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(
          IntPtr hWnd, // window to receive hotkey notifications
          int id,      // id of hotkey
          Modifiers fsModifiers, // key-modifier options
          Keys vk      // virtual-key code of hotkey
          );

        /// Unregister a system-global hotkey.
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(
          IntPtr hWnd, // window that registered the hotkey
          int id       // id of hotkey
          );

        /// Attaches a delegate to window event notifications.
        [DllImport("user32.dll")]
        public static extern IntPtr SetWinEventHook(EventConstants eventMin, EventConstants eventMax,
                                                    IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc,
                                                    uint idProcess, uint idThread, EventFlags dwFlags);

        /// Removes an attached delegate.
        [DllImport("user32.dll")]
        public static extern bool UnhookWinEvent(IntPtr hWinEventHook);

        /// Obtains the thread ID and process ID for the active window.
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// Retrieves active window information.
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

        /// Retrieves window information.
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hwnd, ref RECT rectangle);

        /// The GetForegroundWindow function returns a handle to the top-level window
        /// associated with the thread that is currently active. If there is no window
        /// in the currently active thread, the return value is NULL. 
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// The status returned indicates whether the function has succeeded or failed.
        /// If the function succeeds, the return value is S_OK. Otherwise, it is an HRESULT error code.
        /// </summary>
        /// <param name="hwnd">The handle of the window on which to get attribute</param>
        /// <param name="dwAttribute">The specific attribute to get</param>
        /// <param name="pvAttribute">A pointer to a variable that receives the value of the attribute</param>
        /// <param name="cbAttribute">
        /// The size, in bytes, of the attribute value being received via the pvAttribute parameter.
        /// </param>
        /// <returns>
        /// DwmGetWindowAttribute returns:
        /// S_OK if successful, or an error value otherwise. For a list of error values, see Common Hresult Values.
        /// </returns>
        /// <remarks>
        /// -Requirements
        /// Client   Requires Windows Vista.
        /// Header   Dwmapi.h
        /// Library  Dwmapi.lib
        /// DLL      Dwmapi.dll
        /// -More Info https://msdn.microsoft.com/en-us/library/windows/desktop/aa969503(v=vs.85).aspx
        /// The function returns extended frame bounds, non-client area, and client area attributes.
        /// </remarks>
        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr hwnd, DwmWindowAttribute dwAttribute, out RECT pvAttribute, uint cbAttribute);

        /// <summary>
        /// Attaches to a window to get different events.  This object assumes 
        /// responsibility for releaseing resources associated with the window's event 
        /// notifications.
        /// </summary>
        /// <param name="hwnd">A handle to the window that will receive the notifications.</param>
        /// <param name="eventCallback">The delegate for the event callback.</param>
        /// <returns>Returns true if successful.</returns>
        public static bool AttachToWindow(IntPtr hwnd, WinEventDelegate eventCallback)
        {
            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Entering");
            bool result = true;

            // Register for foreground change notifications.
            mWinForegroundEventHook = SetWinEventHook(EventConstants.EVENT_SYSTEM_FOREGROUND, EventConstants.EVENT_SYSTEM_FOREGROUND,
                                                                    IntPtr.Zero, eventCallback, 0, 0, EventFlags.WINEVENT_SKIPOWNPROCESS);
            if (mWinForegroundEventHook == IntPtr.Zero)
            {
                result = false;
                Logger.TraceCriticalError(MethodBase.GetCurrentMethod().Name, "Failed to register for foreground events");
            }

            // Register for move/size notifications.

            uint processId = 0;
            // The move/size hook is scoped to the process and thread that own hwnd, while the
            // foreground hook above uses 0, 0 and so covers every process and thread.
            uint threadId = GetWindowThreadProcessId(hwnd, out processId);
            mWinMoveSizeEventHook = SetWinEventHook(EventConstants.EVENT_SYSTEM_MOVESIZESTART, EventConstants.EVENT_SYSTEM_MOVESIZEEND,
                                                    IntPtr.Zero, eventCallback, processId, threadId, EventFlags.WINEVENT_SKIPOWNPROCESS);
            if (mWinMoveSizeEventHook == IntPtr.Zero)
            {
                result = false;
                Logger.TraceCriticalError(MethodBase.GetCurrentMethod().Name, "Failed to register for move/size events");
            }

            // If the window is currently being moved or sized, the attachment fails.
            if (!GetGUIThreadInfo(threadId, ref mGTI))
            {
                result = false;
                Logger.TraceCriticalError(MethodBase.GetCurrentMethod().Name
                    , "Failed to get window info: hwnd={0}, threadId={1}, error={2}"
                    , hwnd, threadId, Marshal.GetLastWin32Error());
            }
            // A window already in a move or size loop would have started before the hook existed,
            // so its MOVESIZESTART was missed; attachment is treated as failed rather than
            // tracking a half-seen drag.
            if (mGTI.hwndMoveSize == hwnd)
            {
                result = false;
            }


            // Any single failure undoes both hooks, so callers see either both hooks registered or
            // neither.
            if (!result)
            {
                NotificationCleanup();
            }

            return (result);
        }

        /// <summary>
        /// Determines whether the notification should be shown, based on the foreground window coordinates.
        /// </summary>
        /// <param name="hwnd">Foreground window handle</param>
        /// <param name="foreGroundWndRect">rectangle coordinates of foreground window</param>
        /// <returns>
        /// True if the notification should be displayed otherwise false.
        /// It returns false when foreground window is set to minimized.
        /// </returns>
        /// <remarks>
        /// Returned Rect coordinates may be negative when foreground window is minimized.
        /// Gets the extended window frame bounds in screen coordinates. https://msdn.microsoft.com/en-us/library/windows/desktop/aa969540(v=vs.85).aspx
        /// </remarks>
        public static bool DetermineNotificationCoordinates(IntPtr hwnd, out RECT foreGroundWndRect)
        {
            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Entering");
            

            // The extended frame bounds exclude the invisible resize borders that GetWindowRect
            // includes, so the DWM value is tried first and GetWindowRect is only a fallback.
            int result = DwmGetWindowAttribute(hwnd, DwmWindowAttribute.DWMWA_EXTENDED_FRAME_BOUNDS, out foreGroundWndRect, (uint)Marshal.SizeOf(typeof(RECT)));
            if (result != 0)
            {
                Logger.TraceVerbose("DetermineNotificationCoordinates", Logger.MessageLevel.Function,
                    "Could not get window bounds: hwnd={0}, hResult={1:X}"
                    , hwnd, result);
                // get window rect as alternate

                if (GetWindowRect(hwnd, ref foreGroundWndRect) == false)
                {
                    Logger.TraceCriticalError(MethodBase.GetCurrentMethod().Name
                        , "Could not get window rectangle: hwnd={0}, error={1}."
                        , hwnd, Marshal.GetLastWin32Error());
                    return false;
                }
                
            }

            // Check if foreground window is completely outside the screen. This happens in case of minimized window.
            if (foreGroundWndRect.Right < 0 && foreGroundWndRect.Bottom < 0)
            {
                Logger.TraceVerbose("DetermineNotificationCoordinates", Logger.MessageLevel.Function, "Foreground window is outside the screen");
                return false;
            }

            // GetWindowRect and DwmGetWindowAttribute return screen coordinates (not relative to window).
            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "leave");
            return true;
        }

        /// <summary>
        /// Checks to see whether window event attachment has occurred.
        /// </summary>
        /// <returns>Returns true if window event attachment has occurred</returns>
        public static bool IsWindowsAttached()
        {
            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Entering");
            // Only the foreground hook is tested, because AttachToWindow never leaves one hook
            // registered without the other.
            return (mWinForegroundEventHook != IntPtr.Zero);
        }

        /// <summary>
        /// Detaches from window and cleans up notification resources used.
        /// </summary>
        public static void NotificationCleanup()
        {
            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, Logger.MessageLevel.Function, "Entering");
            // Each handle is zeroed even when UnhookWinEvent fails, so a second cleanup call never
            // unhooks a stale handle.
            if (mWinForegroundEventHook != IntPtr.Zero)
            {
                if (UnhookWinEvent(mWinForegroundEventHook) == false)
                {
                    Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Failed to unregister for foreground events");
                }
                mWinForegroundEventHook = IntPtr.Zero;
            }
            if (mWinMoveSizeEventHook != IntPtr.Zero)
            {
                if (UnhookWinEvent(mWinMoveSizeEventHook) == false)
                {
                    Logger.TraceCriticalWarning(MethodBase.GetCurrentMethod().Name, "Failed to unregister for move/size events");
                }
                mWinMoveSizeEventHook = IntPtr.Zero;
            }
        }

        #endregion

        #region Internal structures

        /// Holds information about a graphical user interface (GUI) thread.
        [StructLayout(LayoutKind.Sequential)]
        public struct GUITHREADINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;

            /// Creates an instance with the correct size and cbSize set.
            public static GUITHREADINFO Create()
            {
                GUITHREADINFO result = new GUITHREADINFO();
                // Marshal.SizeOf gives the unmanaged size, which differs between 32- and 64-bit
                // processes because of the IntPtr fields.
                result.cbSize = Marshal.SizeOf(typeof(GUITHREADINFO));
                return (result);
            }
        };

        /// A data structure that contains information about an appbar.
        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public ABEdge uEdge;
            public RECT rc;
            public int lParam;

            /// Creates an instance with the correct size and cbSize set.
            public static APPBARDATA Create()
            {
                APPBARDATA result = new APPBARDATA();
                result.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                return (result);
            }
        };

        #endregion

        #region Constants

        /// Modifier keys.
        public enum Modifiers
        {
            MOD_ALT = 1,
            MOD_CONTROL = 2
        }

        /// Constants passed to SetWinEventHook.
        public enum EventConstants : uint
        {
            EVENT_SYSTEM_FOREGROUND = 3,
            EVENT_SYSTEM_MOVESIZESTART = 10,
            EVENT_SYSTEM_MOVESIZEEND = 11
        }

        /// Flags passed to SetWinEventHook.
        public enum EventFlags : uint
        {
            WINEVENT_OUTOFCONTEXT = 0,
            /// <summary>
            /// Events raised by this process are not delivered to the callback.
            /// </summary>
            WINEVENT_SKIPOWNPROCESS = 2
        }

        /// Setting location of appbar
        public enum ABEdge : uint
        {
            ABE_LEFT = 0,
            ABE_TOP = 1,
            ABE_RIGHT = 2,
            ABE_BOTTOM = 3
        }

        /// <summary>
        /// Message that retrieves the taskbar position
        /// </summary>
        public enum ABMsg : uint
        {
            ABM_GETTASKBARPOS = 0x00000005
        }

        /// <summary>
        /// The Desktop Window Manager (DWM) window attribute of interest
        /// </summary>
        public enum DwmWindowAttribute : uint
        {
            DWMWA_EXTENDED_FRAME_BOUNDS = 9              // Retrieves the extended frame bounds rectangle in screen space. 
        }

        #endregion

        #region Helper static classes

        /// <summary>
        /// SHAppBarMessage with ABM_GETTASKBARPOS fills APPBARDATA.rc and uEdge; data.cbSize must
        /// be set, so build it with APPBARDATA.Create.
        /// </summary>
        public class Shell32API
        {
            /// A data structure that contains information about an appbar.
            [DllImport("shell32.dll")]
            public static extern uint SHAppBarMessage(ABMsg dwMessage, ref APPBARDATA data);
        }

        #endregion

        #region Invokes

        /// Event notification delegate.
        public delegate void WinEventDelegate(IntPtr hWinEventHook, EventConstants eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        #endregion

        #region Structures

        /// <summary>
        /// Rectangle coordinates
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        #endregion
    }
}
