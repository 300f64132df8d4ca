namespace Obrotro.Health.api
{
    /// <summary>
    /// One session's metrics as the CQI service publishes them in shared memory
    /// </summary>
    public class CQIMetricsUI
    {
        public SessionState ICAState;
        public int rtt;
        public int Latency;
        public bool IsUDP;

        /// <summary>
        /// Seconds since 1970, as Utility.GetTimeStamp gives them
        /// </summary>
        public string timeStamp;
    }
}
