/*
 * Writes metrics through CSVUtil.WriteCSV into one temporary folder and reads the file back.
 * Idle-only data leaves just the header, one session that is not idle brings rows for every
 * session, and a file over 5 MB is set aside as an .old.csv before a new one starts. The
 * constructor runs before each test, so each test starts from the folder that NewFolder gives.
 */
using System.Collections.Generic;
using System.IO;
using Obrotro.Health.api;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class CSVUtilTests
    {
        private const string Header = "Output ThinWire Bandwidth,Output Audio Bandwidth,CPU Load,ICA Round Trip Time,ICA latency,Output Print Bandwidth,Input Drive Bandwidth,Output Drive Bandwidth,FPS Value,Connection State,Time Stamp,Is UDP,Session ID";

        // Utility keeps the first CSV path of the process, so every test writes in this folder.
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "NetHealth.Tests", "csv");
        private static readonly string CSVFile = Path.Combine(Folder, "Obrotro.CQI.Data.csv");

        private static readonly CQIMetrics Idle = new CQIMetrics { SessionID = 1, ICAState = SessionState.Idle };
        private static readonly CQIMetrics Weak = new CQIMetrics { SessionID = 2, rtt = 250, Latency = 200, IsUDP = true, ICAState = SessionState.Weak };

        public CSVUtilTests()
        {
            TestHost.NewFolder("csv");
        }

        [Fact]
        public void EverySessionIsWrittenWhileOneIsNotIdle()
        {
            var csv = new CSVUtil();
            csv.WriteCSV(Folder, new Dictionary<string, CQIMetrics> { { "1", Idle } });
            Assert.Equal(new[] { Header }, File.ReadAllLines(CSVFile));

            csv.WriteCSV(Folder, new Dictionary<string, CQIMetrics> { { "1", Idle }, { "2", Weak } });
            string[] lines = File.ReadAllLines(CSVFile);
            Assert.Equal(3, lines.Length);
            string[] weak = lines[2].Split(',');
            Assert.Equal(13, weak.Length);
            // Going by Header, fields 3, 4, 9, 11 and 12 are the round trip, latency, state, UDP
            // flag and session ID.
            Assert.Equal(new[] { "250", "200", SessionState.Weak.ToString(), "True", "2" }, new[] { weak[3], weak[4], weak[9], weak[11], weak[12] });
            Assert.Equal(CSVFile, csv.CSVFile);
        }

        [Fact]
        public void AFileOverFiveMegabytesIsSetAsideAndANewOneStarted()
        {
            // One byte over 5 × 1024 × 1024, so the limit is just exceeded.
            File.WriteAllText(CSVFile, new string('x', 5 * 1024 * 1024 + 1));
            new CSVUtil().WriteCSV(Folder, new Dictionary<string, CQIMetrics> { { "2", Weak } });

            Assert.Single(Directory.GetFiles(Folder, "*.old.csv"));
            // The new file holds the header and the Weak row.
            Assert.Equal(2, File.ReadAllLines(CSVFile).Length);
        }
    }
}
