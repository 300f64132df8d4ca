using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Obrotro.Health.Utilities;

namespace Obrotro.Health.Common
{
	/// <summary>
	/// Helpers for assembly information and application paths
	/// </summary>
	public class StaticMethods
	{
		/// <summary>
		/// Empty until AppTempDirectory first runs; after that the cached path is returned and the
		/// directory is not created again.
		/// </summary>
		private static string mAppTempDirectory;

		private static string mLogFilePath;

		private static string mCSVFilePath;

		/// <summary>
		/// Name of the entry assembly
		/// </summary>
		public static string AssemblyName
		{
			// GetEntryAssembly can return null, for example under an unmanaged host;
			// GetAssemblyName then yields an empty string.
			get { return GetAssemblyName(Assembly.GetEntryAssembly()); }
		}

		/// <summary>
		/// File version of the entry assembly
		/// </summary>
		public static string AssemblyFileVersion
		{
			get { return GetAssemblyFileVersion(Assembly.GetEntryAssembly(), ".EXE"); }
		}

		/// <summary>
		/// Build (revision) number of the entry assembly file version
		/// </summary>
		public static string AssemblyBuildVersion
		{
			get
			{
				Version version = GetAssemblyFileVersionObject(Assembly.GetEntryAssembly(), ".EXE");
				if (version != null)
				{
					return version.Revision.ToString();
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Major.Minor version of the entry assembly
		/// </summary>
		public static string AssemblyVersion
		{
			get { return GetAssemblyVersion(Assembly.GetEntryAssembly()); }
		}

		/// <summary>
		/// Directory of the entry assembly
		/// </summary>
		public static string ExePath
		{
			get { return GetExePath(Assembly.GetEntryAssembly()); }
		}

		/// <summary>
		/// Application temp directory, created on first use
		/// </summary>
		public static string AppTempDirectory
		{
			get
			{
				if (string.IsNullOrEmpty(mAppTempDirectory))
				{
					// A fixed subfolder of the user temp path, created here so callers can write
					// into it at once.
					mAppTempDirectory = Path.Combine(Path.GetTempPath(), "Obrotro\\CQI");
					FileUtilities.CreateDirectory(mAppTempDirectory);
				}
				return mAppTempDirectory;
			}
		}

		/// <summary>
		/// Gets the name of an assembly
		/// </summary>
		public static string GetAssemblyName(Assembly assembly)
		{
			string name = null;
			if (assembly != null)
			{
				AssemblyName assemblyName = assembly.GetName();
				if (assemblyName != null)
				{
					name = assemblyName.Name;
				}
			}
			return name ?? string.Empty;
		}

		/// <summary>
		/// Gets the file version of an assembly, "0.0" if unknown
		/// </summary>
		public static string GetAssemblyFileVersion(Assembly assembly, string fileExtension = ".EXE")
		{
			string fileVersion = null;
			string exePath = GetExePath(assembly);
			string assemblyName = GetAssemblyName(assembly);
			if (!string.IsNullOrEmpty(exePath) && !string.IsNullOrEmpty(assemblyName))
			{
				// The file name is the assembly name plus the extension, so an executable renamed
				// on disk is not found and the result falls back to "0.0".
				string filePath = Path.Combine(exePath, assemblyName + fileExtension);
				if (File.Exists(filePath))
				{
					try
					{
						FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
						if (versionInfo != null)
						{
							fileVersion = versionInfo.FileVersion;
						}
					}
					catch (FileNotFoundException)
					{
						fileVersion = null;
					}
				}
			}
			// Reached when the file is absent, has no version resource, or the assembly is
			// unknown.
			if (fileVersion == null)
			{
				fileVersion = "0.0";
			}
			return fileVersion;
		}

		/// <summary>
		/// Gets the file version of an assembly as a Version object, null if unknown
		/// </summary>
		public static Version GetAssemblyFileVersionObject(Assembly assembly, string fileExtension = ".EXE")
		{
			Version fileVersion = null;
			string exePath = GetExePath(assembly);
			string assemblyName = GetAssemblyName(assembly);
			if (!string.IsNullOrEmpty(exePath) && !string.IsNullOrEmpty(assemblyName))
			{
				string filePath = Path.Combine(exePath, assemblyName + fileExtension);
				if (File.Exists(filePath))
				{
					try
					{
						FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
						if (versionInfo != null)
						{
							// The Version constructor throws on text it cannot parse, such as "7.1
							// beta"; the catch below turns that into null.
							fileVersion = new Version(versionInfo.FileVersion);
						}
					}
					catch (Exception ex)
					{
						Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true, false);
						fileVersion = null;
					}
				}
			}
			return fileVersion;
		}

		/// <summary>
		/// Gets the Major.Minor version of an assembly
		/// </summary>
		public static string GetAssemblyVersion(Assembly assembly)
		{
			string version = string.Empty;
			if (assembly != null)
			{
				AssemblyName assemblyName = assembly.GetName();
				if (assemblyName != null)
				{
					version = string.Format("{0}.{1}", assemblyName.Version.Major, assemblyName.Version.Minor);
				}
			}
			return version;
		}

		/// <summary>
		/// Gets the directory of an assembly
		/// </summary>
		public static string GetExePath(Assembly assembly)
		{
			if (assembly == null)
			{
				return string.Empty;
			}
			return Path.GetDirectoryName(assembly.Location);
		}

		/// <summary>
		/// Gets the log file path, trimming an oversized log file
		/// </summary>
		public static string GetLogFilePath(string directory, Assembly assembly)
		{
			// The path is built once per process, so later calls ignore their directory and
			// assembly arguments, and the size check runs only on that first call.
			if (string.IsNullOrEmpty(mLogFilePath))
			{
				mLogFilePath = Path.Combine(directory, GetAssemblyName(assembly) + ".log");
				FileUtilities.CheckLogFileSizeAndDelete(mLogFilePath);
			}
			return mLogFilePath;
		}

		/// <summary>
		/// Gets the CSV file path, trimming an oversized CSV file
		/// </summary>
		public static string GetCSVFilePath(string directory, Assembly assembly)
		{
			// Cached like the log path: the first caller's directory wins, and the size check runs
			// only once.
			if (string.IsNullOrEmpty(mCSVFilePath))
			{
				mCSVFilePath = Path.Combine(directory, GetAssemblyName(assembly) + ".csv");
				FileUtilities.CheckCSVFileSizeAndDelete(mCSVFilePath);
			}
			return mCSVFilePath;
		}
	}
}
