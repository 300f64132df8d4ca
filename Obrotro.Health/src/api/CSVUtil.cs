namespace Obrotro.Health.api
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Text;
    using System.Configuration;

    /// <summary>
    /// CSV util class
    /// </summary>
    public class CSVUtil
    {
        /// <summary>
		/// Data to CSV
		/// </summary>
		private bool mDataToCSV;

        /// <summary>
        /// Set FileName
        /// </summary>
        private string mFileName;


        /// <summary>
        /// The column order must match the order of the Append calls in WriteCSV: 13 columns,
        /// ending with Session ID.
        /// </summary>
        string mHeaderText = "Output ThinWire Bandwidth,Output Audio Bandwidth,CPU Load,ICA Round Trip Time,ICA latency,Output Print Bandwidth,Input Drive Bandwidth,Output Drive Bandwidth,FPS Value,Connection State,Time Stamp,Is UDP,Session ID";
        public bool DataToCSV
        {
            get
            {
                return mDataToCSV;
            }
        }

        public String CSVFile
        {
            get
            {
                return mFileName;
            }

            set
            {
                // A null or empty path is ignored, which leaves DataToCSV and the previous file
                // name unchanged.
                if (!string.IsNullOrEmpty(value))
                {
                    var logFileName = value;

                    // The size check runs before the path is recorded, so an oversized file is
                    // handled before rows are appended.
                    Utility.CheckCSVFileSizeAndDelete(logFileName);

                    try
                    {
                        ConfigurationManager.AppSettings.Set("CSVFileName", logFileName);
                    }
                    catch (NotSupportedException)
                    {
                        // Read-only app settings (Mono): the file name is kept in mFileName alone.
                    }

                    mDataToCSV = true;
                    mFileName = logFileName;
                }
            }
        }

        /// <summary>
        /// Closing flushes and releases the file. Setting the parameter to null clears only the
        /// local copy; the caller's variable still holds the closed writer.
        /// </summary>
        public void Close(StreamWriter writer)
        {
            if (writer != null)
            {
                writer.Close();
                writer = null;
            }
        }

        /// <summary>
        /// Writes a header if the file is new, then appends one row per session, but only when at
        /// least one session is not idle.
        /// </summary>
        public void WriteCSV(string fileDirectory, Dictionary<string, CQIMetrics> sessionDict)
        {
            // Checking if the directory exists in that path or not. Else Creating the directory
            if (!Directory.Exists(fileDirectory))
                Directory.CreateDirectory(fileDirectory);

            // Delete the older CSV file if one exists
            Utility.DeleteOldCsvFile(fileDirectory);

            // Assigning CSVFile also sets DataToCSV and size-checks the file, after the old CSV
            // has been removed.
            CSVFile = Utility.GetCSVFilePath(fileDirectory);

            // Characters that UTF-8 cannot encode are written as "?" instead of throwing.
            Encoding encoding = Encoding.GetEncoding(Encoding.UTF8.CodePage,
                                         new EncoderReplacementFallback(),
                                         new DecoderExceptionFallback());
            StreamWriter writer = null;

            // The header is written only when the file does not exist, so appends never repeat it;
            // a file removed by the size check gets a fresh header on the next call.
            if (!File.Exists(CSVFile))
            {
                using (writer = new StreamWriter(CSVFile, true, encoding))
                {
                    writer.Write(mHeaderText + Environment.NewLine);
                }

            }

            // Stays true for an empty dictionary, so nothing beyond the header is written.
            bool isIdle = true;
            StringBuilder sb = new StringBuilder();
            // Code to check if all Sessions are Idle. Best practice is to write only for Active sessions.
            foreach (KeyValuePair<string, CQIMetrics> session in sessionDict)
            {
                if (session.Value.ICAState != SessionState.Idle)
                {
                    isIdle = false;
                    break;
                }
            }

            // Only in case there is a Stale or active session, Proceed forward
            if (!isIdle)
            {
                // Once any session is active, every session is written, including idle ones.
                foreach (KeyValuePair<string, CQIMetrics> session in sessionDict)
                {
                    // Each row gets its own timestamp, so rows from one call can differ slightly.
                    string timestamp = Utility.GetTimeStamp();
                    CQIMetrics cqiMetric = session.Value;

                    // Append ThinWire bandwidth
                    sb.Append(cqiMetric.OutputThinWireBandwidth);
                    // Values are written unquoted, so no value may contain a comma or line break
                    // without shifting the columns.
                    sb.Append(",");
                    // Append audio bandwidth
                    sb.Append(cqiMetric.OutputAudioBandwidth);
                    sb.Append(",");
                    // Append CPU load
                    sb.Append(cqiMetric.CPUTime);
                    sb.Append(",");
                    // Append round trip time
                    sb.Append(cqiMetric.rtt);
                    sb.Append(",");

                    // Append latency
                    sb.Append(cqiMetric.Latency);
                    sb.Append(",");
                    // Append printer bandwidth
                    sb.Append(cqiMetric.OutPutPrinterBandwidth);
                    sb.Append(",");
                    // Append input drive bandwidth
                    sb.Append(cqiMetric.InputDriveBandwidth);
                    sb.Append(",");
                    // Append output drive bandwidth
                    sb.Append(cqiMetric.OutputDriveBandwidth);
                    sb.Append(",");
                    // Append FPS Value
                    sb.Append(cqiMetric.fps);
                    sb.Append(",");
                    // Append ICA State. Used to sort the CSV.
                    sb.Append(cqiMetric.ICAState);

                    sb.Append(",");
                    // Append timestamp
                    sb.Append(timestamp);
                    sb.Append(",");
                    // Append Is UDP active
                    sb.Append(cqiMetric.IsUDP);
                    sb.Append(",");
                    // Append SessionId. This information is added for easier debugging at later stages.
                    sb.Append(cqiMetric.SessionID);

                    sb.Append(Environment.NewLine);
                }

                // All rows are built in memory and appended in a single write.
                using (writer = new StreamWriter(CSVFile, true, encoding))
                {
                    writer.Write(sb.ToString());
                }
            }
        }

    }
}
