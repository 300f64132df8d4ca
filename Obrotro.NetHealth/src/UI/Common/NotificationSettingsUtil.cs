using Microsoft.Win32;
using Obrotro.Health.DataAccess;

namespace Obrotro.NetHealth.UI.Common
{
    /// <summary>
    /// Keeps the user's choice to be notified ("1") or not ("0") in the current user's registry
    /// </summary>
    public static class NotificationSettingsUtil
    {
        private const string UserSettingsRegKey = @"SOFTWARE\Obrotro\VirtualDesktopAgent\CQI";
        private const string NotificationSettingValueName = "UserNotificationSetting";

        public static bool SetUserNotificationSetting(string setting)
        {
            return RegistryAccessor.SetValue(Registry.CurrentUser, UserSettingsRegKey, NotificationSettingValueName, setting, RegistryValueKind.String);
        }

        /// <summary>
        /// The stored choice, or null when the user has made none
        /// </summary>
        public static string GetUserNotificationSetting()
        {
            return RegistryAccessor.GetValue(Registry.CurrentUser, UserSettingsRegKey, NotificationSettingValueName) as string;
        }
    }
}
