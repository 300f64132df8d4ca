/*
 * BandwidthNumber should divide by the largest of 10^9, 10^6 or 1000 that the value strictly
 * exceeds, show a whole number (1500 gives 2 Kbps), and show ??? when the value is negative.
 */
using Obrotro.Health.Utilities;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class BandwidthNumberTests
    {
        [Theory]
        [InlineData(2500000000f, "3 Gbps")]
        [InlineData(2500000f, "3 Mbps")]
        [InlineData(1500f, "2 Kbps")]
        [InlineData(1000f, "1000 bps")]
        [InlineData(-1f, "???")]
        public void ShowsTheLargestUnitThatTheValueExceeds(float bandwidth, string expected)
        {
            Assert.Equal(expected, new BandwidthNumber(bandwidth).ToString());
        }
    }
}
