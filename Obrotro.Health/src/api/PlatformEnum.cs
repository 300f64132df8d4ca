using System.ComponentModel;

namespace Obrotro.Health.api
{
    /// <summary>
    /// Client platforms by the product id that the session's ClientProductId holds
    /// </summary>
    public enum PlatformEnum
    {
        [Description("Windows")] Windows = 1,
        [Description("Linux/Unix")] LinuxUnix = 81,
        [Description("Mac")] Mac = 82
    }
}
