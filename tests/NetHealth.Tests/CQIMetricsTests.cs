/*
 * Rate sets latency and round trip on a session, runs UpdateSessionState with the test's metric
 * group for CPU load, and reads back ICAState. The cases pin the rating bands, the raising of a
 * short round trip, a bad rating held until a strong reading, and the Idle and BusyCPU states.
 */
using Obrotro.Health.api;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class CQIMetricsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the cputime of 95 set below stays within
        /// that test.
        /// </summary>
        private readonly CQIMetricGroup mGroup = new CQIMetricGroup { cputime = 10f };

        private SessionState Rate(CQIMetrics metrics, int latency, int rtt)
        {
            metrics.Latency = latency;
            metrics.rtt = rtt;
            metrics.UpdateSessionState(mGroup);
            return metrics.ICAState;
        }

        private static CQIMetrics NewSession()
        {
            return new CQIMetrics { InstanceName = "ICA-CGP 0 (user1)" };
        }

        [Fact]
        public void LatencyOrRoundTripRateTheConnection()
        {
            // Either figure can carry the rating: latency 100 gives Excellent despite a 300 round
            // trip, and latency 0 gives None.
            Assert.Equal(SessionState.Excellent, Rate(NewSession(), 100, 300));
            Assert.Equal(SessionState.Excellent, Rate(NewSession(), 130, 140));
            Assert.Equal(SessionState.Weak, Rate(NewSession(), 230, 240));
            Assert.Equal(SessionState.Poor, Rate(NewSession(), 300, 300));
            Assert.Equal(SessionState.None, Rate(NewSession(), 0, 300));
        }

        [Fact]
        public void ARoundTripBelowTheLatencyIsRaisedToIt()
        {
            CQIMetrics metrics = NewSession();
            Assert.Equal(SessionState.Weak, Rate(metrics, 200, 100));
            Assert.Equal(200, metrics.rtt);
        }

        [Fact]
        public void AWeakOrPoorStateIsKeptUntilTheConnectionIsStrong()
        {
            CQIMetrics metrics = NewSession();
            Assert.Equal(SessionState.Weak, Rate(metrics, 200, 200));
            Assert.Equal(SessionState.Weak, Rate(metrics, 400, 400));
            Assert.Equal(SessionState.Excellent, Rate(metrics, 100, 100));
            Assert.Equal(SessionState.Poor, Rate(NewSession(), 400, 400));
        }

        [Fact]
        public void AnUnchangingLineSpeedIsIdleAndABusyCPUIsBusy()
        {
            CQIMetrics metrics = NewSession();
            foreach (float speed in new[] { 1f, 2f, 3f, 4f, 5f, 5f, 5f, 5f })
            {
                metrics.OutPutLineSpeed = speed;
            }
            Assert.Equal(SessionState.Excellent, Rate(metrics, 100, 100));
            metrics.OutPutLineSpeed = 5f;
            // Four equal speeds after the rise still count as active; a fifth equal one makes the
            // session Idle despite its good latency.
            Assert.Equal(SessionState.Idle, Rate(metrics, 100, 100));

            mGroup.cputime = 95f;
            Assert.Equal(SessionState.BusyCPU, Rate(NewSession(), 100, 100));
        }
    }
}
