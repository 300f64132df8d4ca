using System.ComponentModel;

namespace Obrotro.Health.api
{
    /// <summary>
    /// Connection state of a session. The service (CQIMetrics, CSVUtil), the memory walker and the
    /// tray form each name the states their own way, so every value has an alias per caller. The
    /// busy values lie between STRONGFINEST and STRONGFTFGFFLCU, which the walker folds into one.
    /// The description is the Message key of the connection strength.
    /// </summary>
    public enum SessionState
    {
        [Description("ConnectionStrengthNone")] None = 0,
        [Description("ConnectionStrengthNone")] NODATAST = None,
        [Description("ConnectionStrengthNone")] NoData = None,

        [Description("ConnectionStrengthHigh")] Idle,
        [Description("ConnectionStrengthHigh")] IDLEST = Idle,
        [Description("ConnectionStrengthHigh")] InActive = Idle,

        [Description("ConnectionStrengthHigh")] Excellent,
        [Description("ConnectionStrengthHigh")] STRONGST = Excellent,
        [Description("ConnectionStrengthHigh")] Strong = Excellent,

        [Description("ConnectionStrengthHigh")] Busy,
        [Description("ConnectionStrengthHigh")] STRONGFINEST = Busy,
        [Description("ConnectionStrengthHigh")] BusyCPU,
        [Description("ConnectionStrengthHigh")] STRONGFFLCU = BusyCPU,
        [Description("ConnectionStrengthHigh")] BusyGraphLag,
        [Description("ConnectionStrengthHigh")] STRONGGFGG = BusyGraphLag,
        [Description("ConnectionStrengthHigh")] BusyGraphSmooth,
        [Description("ConnectionStrengthHigh")] STRONGGFNONG = BusyGraphSmooth,
        [Description("ConnectionStrengthHigh")] BusyPrinting,
        [Description("ConnectionStrengthHigh")] STRONGFTFGFNONG = BusyPrinting,
        [Description("ConnectionStrengthHigh")] BusyCDM,
        [Description("ConnectionStrengthHigh")] STRONGFTFGFFLCU = BusyCDM,

        [Description("ConnectionStrengthMedium")] Weak,
        [Description("ConnectionStrengthMedium")] WEAKST = Weak,

        [Description("ConnectionStrengthLow")] Poor,
        [Description("ConnectionStrengthLow")] POORST = Poor
    }

    /// <summary>
    /// Raised when the notification is to be shown
    /// </summary>
    /// <param name="openedByUser">true when the user asked for it (tray click or hotkey)</param>
    public delegate void StateChangeCallbackDelegate(bool openedByUser);
}
