namespace Obrotro.Health.Common
{
    /// <summary>
    /// Image the notifier shows for a state
    /// </summary>
    public enum NotificationImage
    {
        NoData,
        Green,
        Yellow,
        Red
    }

    /// <summary>
    /// Tray icon for a state
    /// </summary>
    public enum TrayIcon
    {
        Gray,
        Green,
        Orange,
        Red
    }
}
