using System;
using System.Configuration;

namespace Obrotro.Health.BusinessLogic
{
	/// <summary>
	/// Logging configuration exception
	/// </summary>
	public class MissingLoggingParameterException : Exception
	{
		public MissingLoggingParameterException() : base() { }

		public MissingLoggingParameterException(string message) : base(message) { }

		/// <summary>
		/// Gives, for example, "The LogFile parameter is required when the LogToFile parameter is
		/// true."
		/// </summary>
		public MissingLoggingParameterException(string missingParameter, string conditionalParameter)
			: base(string.Format("The {0} parameter is required when the {1} parameter is true.", missingParameter, conditionalParameter))
		{ }
	}

	/// <summary>
	/// Logging configuration
	/// </summary>
	public class LoggingConfiguration
	{
		/// <summary>
		/// Log to CDF
		/// </summary>
		private bool mLogToCDF;

		private bool mLogToFile;

		private bool mLogToConsole;

		private bool mLogToDebug;

		private bool mLogToEvent;

		private string mLogFileName = string.Empty;

		/// <summary>
		/// Log to CDF
		/// </summary>
		public bool LogToCDF
		{
			get { return mLogToCDF; }
			set
			{
				mLogToCDF = value;
				// Stored as "1" or "0", the only spellings ConvertTo recognises when settings are
				// read back.
				ConfigurationManager.AppSettings.Set("LogToCDF", value ? "1" : "0");
			}
		}

		/// <summary>
		/// Log to console
		/// </summary>
		public bool LogToConsole
		{
			get { return mLogToConsole; }
			set
			{
				mLogToConsole = value;
				ConfigurationManager.AppSettings.Set("LogToConsole", value ? "1" : "0");
			}
		}

		/// <summary>
		/// Log to debug output
		/// </summary>
		public bool LogToDebug
		{
			get { return mLogToDebug; }
			set
			{
				mLogToDebug = value;
				ConfigurationManager.AppSettings.Set("LogToDebug", value ? "1" : "0");
			}
		}

		/// <summary>
		/// Log to event log
		/// </summary>
		public bool LogToEvent
		{
			get { return mLogToEvent; }
			set
			{
				mLogToEvent = value;
				ConfigurationManager.AppSettings.Set("LogToEvent", value ? "1" : "0");
			}
		}

		/// <summary>
		/// Log to file
		/// </summary>
		public bool LogToFile
		{
			// There is no setter; this becomes true only when a non-empty LogFile is assigned or
			// LogFileName is present in the configuration.
			get { return mLogToFile; }
		}

		/// <summary>
		/// Log file
		/// </summary>
		public string LogFile
		{
			get
			{
				return mLogFileName;
			}
			set
			{
				// A null or empty name is ignored, so the previous file name and LogToFile state
				// are kept.
				if (!string.IsNullOrEmpty(value))
				{
					// The size check runs before the name is recorded, so an oversized file is
					// handled before anything writes to it.
					Obrotro.Health.Utilities.FileUtilities.CheckLogFileSizeAndDelete(value);
					
					ConfigurationManager.AppSettings.Set("LogFileName", value);
					
					mLogToFile = true;
					mLogFileName = value;
				}
			}
		}

		/// <summary>
		/// Module name
		/// </summary>
		public string ModuleName { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public LoggingConfiguration()
		{
			InitializeDefaults();
		}

		/// <summary>
		/// Initializes defaults
		/// </summary>
		private void InitializeDefaults()
		{
			ModuleName = "CQI";

			// The default passed in is the field's current value, false at construction, so a
			// missing key leaves the flag off.
			mLogToCDF = ConvertTo<bool>(ConfigurationManager.AppSettings["LogToCDF"], mLogToCDF);
			mLogToConsole = ConvertTo<bool>(ConfigurationManager.AppSettings["LogToConsole"], mLogToConsole);
			mLogToDebug = ConvertTo<bool>(ConfigurationManager.AppSettings["LogToDebug"], mLogToDebug);
			mLogToEvent = ConvertTo<bool>(ConfigurationManager.AppSettings["LogToEvent"], mLogToEvent);

			string logFileName = ConfigurationManager.AppSettings["LogFileName"];
			if (!string.IsNullOrEmpty(logFileName))
			{
				mLogToFile = true;
				mLogFileName = logFileName;
				// delete log file if exceeds the specified log file size
				Obrotro.Health.Utilities.FileUtilities.CheckLogFileSizeAndDelete(logFileName);
			}
		}

		/// <summary>
		/// Converts a value
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		private T ConvertTo<T>(string value, object defaultValue)
		{
			// A missing setting, or a null default, returns the default unchanged.
			if (string.IsNullOrEmpty(value) || defaultValue == null)
				return (T)defaultValue;

			T result;
			try
			{
				result = (T)defaultValue;
				Type valueType = defaultValue.GetType();
				if (valueType == typeof(Boolean))
				{
					bool convertedValue = (bool)defaultValue;
					// Only exactly "1" and "0" are recognised; "true" or "yes" keep the default,
					// so "true" still leaves the flag false.
					if (value == "1")
						convertedValue = true;
					else if (value == "0")
						convertedValue = false;
					result = (T)Convert.ChangeType(convertedValue, valueType);
				}
			}
			catch (Exception)
			{
				// On a failed conversion this returns default(T), not the supplied default.
				result = default(T);
			}
			return result;
		}

		/// <summary>
		/// Validate
		/// </summary>
		public void Validate()
		{
			// Throws MissingLoggingParameterException when file logging is on but no file name is
			// set.
			if (LogToFile)
			{
				// validate that LogFile attribute is there when LogToFile is true
				if (string.IsNullOrEmpty(LogFile))
				{
					throw new MissingLoggingParameterException("LogFile", "LogToFile");
				}
			}
		}
	}
}
