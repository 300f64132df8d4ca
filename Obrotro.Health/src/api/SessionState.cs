using System.ComponentModel;

namespace Obrotro.Health.api
{
    /// <summary>
    /// Connection state of a session. The busy values lie between Busy and BusyCDM, which the
    /// memory walker folds into Busy.
    /// The description is the Message key of the connection strength.
    /// </summary>
    public enum SessionState
    {
        [Description("ConnectionStrengthNone")] None = 0,
        [Description("ConnectionStrengthHigh")] Idle,
        [Description("ConnectionStrengthHigh")] Excellent,
        [Description("ConnectionStrengthHigh")] Busy,
        [Description("ConnectionStrengthHigh")] BusyCPU,
        [Description("ConnectionStrengthHigh")] BusyGraphLag,
        [Description("ConnectionStrengthHigh")] BusyGraphSmooth,
        [Description("ConnectionStrengthHigh")] BusyPrinting,
        [Description("ConnectionStrengthHigh")] BusyCDM,
        [Description("ConnectionStrengthMedium")] Weak,
        [Description("ConnectionStrengthLow")] Poor
    }

    /// <summary>
    /// Raised when the notification is to be shown
    /// </summary>
    /// <param name="openedByUser">true when the user asked for it (tray click or hotkey)</param>
    public delegate void StateChangeCallbackDelegate(bool openedByUser);
}
