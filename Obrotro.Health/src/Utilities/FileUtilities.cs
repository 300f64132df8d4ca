using System;
using System.IO;
using System.Reflection;

namespace Obrotro.Health.Utilities
{
    /// <summary>
    /// Utility class for handling File related utility functions.
    /// </summary>
    public static class FileUtilities
    {
        /// <summary>
        /// Creates a directory on path specified, if the directory doesn't already exist.
        /// <param name="path">path to directory</param>
        /// <returns>true on success</returns>
        /// </summary>
        public static bool CreateDirectory(string path)
        {
            // Directory.CreateDirectory also succeeds on an existing directory, so the Exists
            // check only skips a call. A permission failure is logged and rethrown. An overlong
            // path is logged and reported as false. Any other exception, such as IOException or
            // ArgumentException, propagates without being logged.
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (UnauthorizedAccessException)
            {
                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "The caller does not have the required permission");
                throw;
            }
            catch (PathTooLongException)
            {
                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "File path is too long. Path: {0}", path); 
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks for the size of the log file and takes appropriate action to delete all old log files before renaming the log file to .old
        /// </summary>
        /// <param name="logFilePath">Log file passed as string.</param>
        public static void CheckLogFileSizeAndDelete(string logFilePath)
        {
            if (string.IsNullOrEmpty(logFilePath) == false && File.Exists(logFilePath))
            {
                // 5242880 bytes is 5 × 1024 × 1024, so rotation starts once the file passes 5 MiB;
                // a file of exactly that size is kept. Every *.old file in the directory is
                // deleted, not only this file's earlier copy, so File.Move never finds an existing
                // target.
                if (GetFileSize(logFilePath) > 5242880L)
                {
                    // Delete all old log files before renaming
                    string[] oldFiles = Directory.GetFiles(new FileInfo(logFilePath).DirectoryName, "*.old");
                    foreach (string oldFile in oldFiles)
                    {
                        Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Deleting old log file {0}", oldFile);
                        File.Delete(oldFile);
                    }

                    // Rename
                    File.Move(logFilePath, logFilePath + ".old");
                    Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Renaming log file {0}", logFilePath);
                }
            }
        }

        /// <summary>
        /// Checks for the size of the CSV file and takes appropriate action to delete all old CSV files before renaming the CSV file to .old.csv
        /// </summary>
        /// <param name="csvFilePath">CSV file passed as string.</param>
        public static void CheckCSVFileSizeAndDelete(string csvFilePath)
        {
            if (string.IsNullOrEmpty(csvFilePath) == false && File.Exists(csvFilePath))
            {
                // Same 5 MiB threshold as the log file. The new name keeps a .csv ending, e.g.
                // data.csv becomes data.csv.old.csv. Every *.old.csv file in the directory is
                // deleted first so the move has no existing target.
                if (GetFileSize(csvFilePath) > 5242880L)
                {
                    // Delete all old csv files before renaming
                    string[] oldFiles = Directory.GetFiles(new FileInfo(csvFilePath).DirectoryName, "*.old.csv");
                    foreach (string oldFile in oldFiles)
                    {
                        Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Deleting old csv file {0}", oldFile);
                        File.Delete(oldFile);
                    }

                    // Rename
                    File.Move(csvFilePath, csvFilePath + ".old.csv");
                    Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Renaming csv file {0}", csvFilePath);
                }
            }
        }

        /// <summary>
        /// Gets the file size
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>-1 on error, else file size</returns>
        public static long GetFileSize(string filePath)
        {
            // -1 stands for a missing file. Because callers compare against a positive threshold,
            // a file that vanished after their own Exists check is never rotated.
            long fileSize = -1;

            if (File.Exists(filePath))
            {
                FileInfo fi = new FileInfo(filePath);
                fileSize = fi.Length;
            }

            return fileSize;
        }
    }
}
