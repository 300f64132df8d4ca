using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the policy and the notifier singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.NetHealth.Tests
{
    /// <summary>
    /// The VDA that a test runs on: its registry and the host data that the native and WMI
    /// stand-ins read (see README)
    /// </summary>
    internal static class TestHost
    {
        public const string SessionKey = @"SOFTWARE\Obrotro\Ica\Session\0\Connection";
        public const string VDAKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Obrotro Virtual Desktop Agent";
        public const int ViewSize = 2 * 1024 * 1024 + 2048;

        private static readonly MemoryMappedFile mSection = MemoryMappedFile.CreateNew("Global\\CQIMmfNkgCse", ViewSize);

        /// <summary>
        /// The service's shared memory section, created once: the walker singleton maps it when a
        /// test first uses the walker, and keeps that mapping
        /// </summary>
        public static readonly MemoryMappedViewAccessor Section = mSection.CreateViewAccessor(0, ViewSize);

        /// <summary>
        /// Writes host data with the given protocol and WMI part, and points the stand-ins at it.
        /// </summary>
        public static void UseHostData(string protocol, string wmi = "{}")
        {
            string path = Path.Combine(Path.GetTempPath(), "NetHealth.Tests.host-data.json");
            File.WriteAllText(path, "{ \"Protocol\": \"" + protocol + "\", \"ServerOS\": false, \"WMI\": " + wmi + " }");
            Environment.SetEnvironmentVariable("NETHEALTH_HOST_DATA", path);
        }

        /// <summary>
        /// The session key of session 0 (Mono's session) and the VDA's uninstall key
        /// </summary>
        public static void SeedSession(int clientProductId, params string[] appNames)
        {
            using (RegistryKey session = Registry.LocalMachine.CreateSubKey(SessionKey))
            {
                session.SetValue("ClientProductId", clientProductId, RegistryValueKind.DWord);
                session.SetValue("ClientName", "CLIENT-PC");
                session.SetValue("ClientVersion", "22.3.0.38");
                session.SetValue("AppName", appNames, RegistryValueKind.MultiString);
            }
            using (RegistryKey vda = Registry.LocalMachine.CreateSubKey(VDAKey))
            {
                vda.SetValue("DisplayVersion", "7.15.0.0");
            }
        }

        public static void RemoveSession()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro\Ica\Session\0", false);
        }

        /// <summary>
        /// A fresh empty folder
        /// </summary>
        public static string NewFolder(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "NetHealth.Tests", name);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
