/*
 * Tests that drive the CQINotifier popup and its detail panel through the shared CQINotifierData
 * singleton and the stored user notification setting. The first test checks that the stored
 * setting sets the toggle when the notifier is built. It then shows that popups passed false stay
 * hidden while the toggle is off or a snooze is still running, and that popups passed true show
 * anyway. The second test seeds host data, opens and draws the detail panel, and then clicks its
 * snooze rows by calling the form's mouse handler directly.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using obrotro.cqiui;
using Obrotro.Health.api;
using Obrotro.NetHealth.UI.Common;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class NotifierTests
    {
        /// <summary>
        /// Fixed 1024x768 screen bounds at the origin, passed to every Popup call here.
        /// </summary>
        private static readonly Rectangle Screen = new Rectangle(0, 0, 1024, 768);

        /// <summary>
        /// Any visible open form counts, so each test hides the notifier before the next check; a
        /// form left visible would break a later false assertion.
        /// </summary>
        private static bool NotificationShown()
        {
            return Application.OpenForms.OfType<Form>().Any(form => form.Visible);
        }

        private static void Click(Form form, int x, int y)
        {
            // OnMouseUp is protected on Control, so it is called through reflection: a left-button
            // release at client point (x, y) with no real input.
            typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        [Fact]
        public void AutomaticPopupsFollowTheUsersChoiceAndSnoozeButTheUsersOwnAlwaysShow()
        {
            // Stored as "0" before the notifier is built, because the constructor reads it; the
            // "1" case below turns the toggle on.
            NotificationSettingsUtil.SetUserNotificationSetting("0");
            using (var notifier = new CQINotifier())
            {
                Assert.False(notifier.IsNotificationToggleOn);
                notifier.Popup(Screen, CQINotifierData.Instance, false);
                Assert.False(NotificationShown());
                notifier.Popup(Screen, CQINotifierData.Instance, true);
                Assert.True(NotificationShown());
                notifier.Hide();

                notifier.IsNotificationToggleOn = true;
                // A snooze 30 minutes ahead blocks the automatic popup even with the toggle on;
                // one that ended a minute ago no longer does.
                notifier.snoozeUntil = DateTime.Now.AddMinutes(30);
                notifier.Popup(Screen, CQINotifierData.Instance, false);
                Assert.False(NotificationShown());
                notifier.snoozeUntil = DateTime.Now.AddMinutes(-1);
                notifier.Popup(Screen, CQINotifierData.Instance, false);
                Assert.True(NotificationShown());
                notifier.Hide();
            }

            NotificationSettingsUtil.SetUserNotificationSetting("1");
            using (var notifier = new CQINotifier())
            {
                Assert.True(notifier.IsNotificationToggleOn);
            }
        }

        [Fact]
        public void TheDetailPanelShowsTheProtocolThatWMIReports()
        {
            // Host data with protocol ICA and one WMI session 0 whose UDP flag is true.
            TestHost.UseHostData("ICA", "{ \"root\\\\obrotro\\\\hdx\": { \"Obrotro_Sessions\": [ { \"SessionID\": 0, \"IsHDXProtocolUDP\": true } ] } }");
            // Starting from TCP shows that the EDT checked below was put in while the popup and
            // panel were built and drawn.
            CQINotifierData.Instance.ProtocolValue = "TCP";
            using (var notifier = new CQINotifier())
            {
                notifier.Popup(Screen, CQINotifierData.Instance, true);
                using (var panel = new CQIDetailForm(notifier))
                using (var picture = new Bitmap(panel.Width, panel.Height))
                {
                    Assert.Equal(new Size(152, 275), panel.ClientSize);
                    panel.DrawToBitmap(picture, new Rectangle(Point.Empty, panel.Size));
                    Assert.Equal("EDT", notifier.CqiData.ProtocolValue);

                    // A click on the second snooze row snoozes for 4 hours; a click beside the rows
                    // leaves that snooze as it is.
                    notifier.IsNotificationToggleOn = true;
                    notifier.selectItem = 0;
                    int snoozeCount = CQINotifierData.Instance.SnoozeCount;
                    Click(panel, 30, 100);
                    DateTime? snoozedUntil = notifier.snoozeUntil;
                    // The snooze is set at click time, so it lies between 239 and 240 minutes from
                    // now if under a minute passes before this check.
                    Assert.InRange(snoozedUntil.Value, DateTime.Now.AddMinutes(239), DateTime.Now.AddMinutes(240));
                    Click(panel, 30, 200);
                    // The count rose by one over both clicks, so only the click on the row
                    // counted.
                    Assert.Equal(snoozedUntil, notifier.snoozeUntil);
                    Assert.Equal(snoozeCount + 1, CQINotifierData.Instance.SnoozeCount);
                }
                // Hidden so this form does not make NotificationShown true in other tests.
                notifier.Hide();
            }
        }
    }
}
