// Stand-in for the CQI service (CQISvc) that runs beside NetHealth on a VDA and is not in this
// tree. It seeds the registry from the run's host data, publishes every session's metrics in the
// shared memory section Global\CQIMmfNkgCse every few seconds, writes the CSV record and sends the
// analytics, and runs NetHealth in its own process, because Mono's named memory maps are
// process-local.
using System;
using System.Configuration;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Obrotro.Health.Utilities;

namespace Obrotro.CQIService
{
    internal class Program
    {
        // Not a divisor of NetHealth's 15 s, so its reads do not keep landing in the second of a write,
        // which it takes for no data.
        private const int CycleMilliseconds = 4000;

        /// <summary>
        /// CQIService.exe [host-data.json]
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string hostDataPath = Path.GetFullPath(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("NETHEALTH_HOST_DATA"));
            // The native and WMI stand-ins read the host data through this variable.
            Environment.SetEnvironmentVariable("NETHEALTH_HOST_DATA", hostDataPath);
            Logger.Init("CQIService");
            Logger.TraceCriticalMsg(string.Empty, "CQI service stand-in started with host data {0}", hostDataPath);

            HostData.Load(hostDataPath).SeedRegistry();
            using (var mmf = MemoryMappedFile.CreateNew(MetricsPublisher.SectionName, MetricsPublisher.SectionSize))
            using (var view = mmf.CreateViewAccessor(0, MetricsPublisher.SectionSize))
            using (new AnalyticsEndpoint(ConfigurationManager.AppSettings["AnalyticsEndpointPrefix"], Setting("AnalyticsLogFile")))
            {
                var publisher = new MetricsPublisher(view, hostDataPath, Setting("CSVDirectory"));
                using (new Timer(state => publisher.RunCycle(), null, 0, CycleMilliseconds))
                {
                    // NetHealth runs with its own configuration and statics, in this process.
                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    var setup = new AppDomainSetup
                    {
                        ApplicationBase = baseDirectory,
                        ConfigurationFile = Path.Combine(baseDirectory, "NetHealth.exe.config")
                    };
                    AppDomain netHealth = AppDomain.CreateDomain("NetHealth", null, setup);
                    int exitCode = netHealth.ExecuteAssembly(Path.Combine(baseDirectory, "NetHealth.exe"));
                    Logger.TraceCriticalMsg(string.Empty, "NetHealth exited");
                    return exitCode;
                }
            }
        }

        /// <summary>
        /// An app setting with environment variables expanded
        /// </summary>
        private static string Setting(string name)
        {
            return Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings[name]);
        }
    }
}
