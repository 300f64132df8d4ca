/*
 * Tests of Utility.CheckForPrerequisites over the session protocol, the client product id, and
 * whether the session key lists app names.
 */
using Obrotro.Health.api;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class PrerequisitesTests
    {
        /// <summary>
        /// Client product ids written into the session key; with 1, Utility.Platform reads
        /// "Windows".
        /// </summary>
        private const int WindowsClient = 1;
        private const int UnsupportedClient = 83;

        /// <summary>
        /// Seeds protocol and session, runs the check, then deletes the session key in finally so
        /// the next call starts without one.
        /// </summary>
        private static bool Check(string protocol, int clientProductId, params string[] appNames)
        {
            TestHost.UseHostData(protocol);
            TestHost.SeedSession(clientProductId, appNames);
            try
            {
                return Utility.CheckForPrerequisites();
            }
            finally
            {
                TestHost.RemoveSession();
            }
        }

        [Fact]
        public void AnICADesktopSessionRunsAndOthersDoNot()
        {
            Assert.True(Check("ICA", WindowsClient));
            Assert.False(Utility.IsSeamlessSession());
            Assert.Equal("Windows", Utility.Platform);

            Assert.False(Check("RDP", WindowsClient));
            Assert.False(Check("Console", WindowsClient));

            // Protocol ICA alone, with the session key just removed, fails the check.
            TestHost.UseHostData("ICA");
            Assert.False(Utility.CheckForPrerequisites());
        }

        [Fact]
        public void ASeamlessSessionRunsOnlyForSupportedClients()
        {
            // App names make the session seamless, and a seamless session then passes only with a
            // supported client id.
            Assert.True(Check("ICA", WindowsClient, "notepad"));
            Assert.True(Utility.IsSeamlessSession());
            Assert.Equal("notepad", Utility.AppNamesString);

            Assert.False(Check("ICA", UnsupportedClient, "notepad"));
        }
    }
}
