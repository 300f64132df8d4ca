/*
 * Performance counter in the "ICA Session" category, with the session name normalised by
 * CommonUtils to form the counter instance.
 */
using Obrotro.Health.Utilities;

namespace Obrotro.Health.DataProviders
{
    /// <summary>
    /// For HDX monitoring
    /// </summary>
    public class HDXCounter : PerfCounter
    {
        public HDXCounter(string counterName, string sessionName, string machineName = "") : base(counterName, "ICA Session", CommonUtils.NormalizeSessionName(sessionName), machineName) { }

    }
}
