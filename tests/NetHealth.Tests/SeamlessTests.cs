/*
 * UI test that runs real X windows through xmessage and xdotool. It checks that a seamless
 * session's notification lines up with the focused window's bottom-right corner. It also checks
 * that the notification hides once focus moves to another window. The session is seeded as ICA
 * with app name "xmessage", so the form is built for a seamless session.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using obrotro.cqiui;
using Obrotro.Health.api;
using Obrotro.NetHealth.UI.Common;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class SeamlessTests
    {
        /// <summary>
        /// Runs xdotool and returns its trimmed standard output, read to the end before WaitForExit
        /// so a full pipe cannot stall the process.
        /// </summary>
        private static string XDoTool(string arguments)
        {
            var start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process xdotool = Process.Start(start))
            {
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// Another application's window: an xmessage with the given title, and its X window id
        /// </summary>
        private static Process OtherWindow(string title, string geometry, out IntPtr window)
        {
            Process xmessage = Process.Start("xmessage", "-title " + title + " -geometry " + geometry + " " + title);
            // search --sync waits until a window named exactly the title (anchored by ^ and $)
            // exists, and its printed id becomes the handle.
            window = new IntPtr(long.Parse(XDoTool("search --sync --name ^" + title + "$")));
            return xmessage;
        }

        [Fact]
        public void TheNotificationShowsAtTheFocusedWindowsCornerAndHidesWhenAnotherWindowTakesTheFocus()
        {
            TestHost.UseHostData("ICA");
            TestHost.SeedSession(1, "xmessage");
            Assert.True(Utility.CheckForPrerequisites());
            NotificationSettingsUtil.SetUserNotificationSetting("1");
            IntPtr one, two;
            // The first window sits at 100,100 with size 300x100, and the second at 500,300, so
            // the two corners are far apart.
            using (Process first = OtherWindow("NetHealth.Tests.one", "300x100+100+100", out one))
            using (Process second = OtherWindow("NetHealth.Tests.two", "300x100+500+300", out two))
            using (var form = new CQIForm(CQINotifierData.Instance, Utility.IsSeamlessSession()))
            {
                try
                {
                    form.Show();
                    // Focus goes to the first window before Popup, because the notification is
                    // placed against the focused window.
                    XDoTool("windowfocus --sync " + one);
                    form.Popup();

                    // Single requires exactly one visible form besides the test's own.
                    Form notifier = Application.OpenForms.OfType<Form>().Single(shown => shown != form && shown.Visible);
                    var corner = new NativeAPI.RECT();
                    NativeAPI.GetWindowRect(one, ref corner);
                    Assert.Equal(new Point(corner.Right, corner.Bottom), new Point(notifier.Right, notifier.Bottom));

                    XDoTool("windowfocus --sync " + two);
                    Stopwatch waited = Stopwatch.StartNew();
                    // The hide happens through the message loop, so events are pumped every 20 ms
                    // for up to 5 seconds before the check.
                    while (notifier.Visible && waited.ElapsedMilliseconds < 5000)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    Assert.False(notifier.Visible);
                }
                finally
                {
                    // Removes the form's handler from the static event so later notifications do
                    // not reach this disposed form.
                    MemorySectionWalker.NotificationEvent -= form.Popup;
                    first.Kill();
                    second.Kill();
                    TestHost.RemoveSession();
                }
            }
        }
    }
}
