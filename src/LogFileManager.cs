using System;
using System.Configuration;
using System.IO;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging
{
	/// <summary>
	/// Resolves the log directory, its archive subfolder and the rollover settings from
	/// appSettings.
	/// </summary>
	public class LogFileManager
	{
		/// <summary>
		/// Static and cached after first resolution, so every instance in the process shares the
		/// same base path and file name.
		/// </summary>
		private static string _logPathBase;
		private static string _logFileNameBase;

		private readonly bool _clearLogFileOnAppStart;
		private readonly int _logFilesToKeep = LogConstants.DefaultLogFilesToKeep;

		#region constructor set ups

		public LogFileManager()
		{
			GetAppLogDirectory();
			BackupLogDirectory = string.Format(@"{0}\{1}", AppLogDirectory, LogConstants.LogArchiveSubDirectory);

			bool bTempBool;
			// A missing or unparsable value keeps the default of false.
			if ((ConfigurationManager.AppSettings[LogConstants.ClearLogFileOnAppStartKey] != null) && bool.TryParse(ConfigurationManager.AppSettings[LogConstants.ClearLogFileOnAppStartKey], out bTempBool))
			{
				_clearLogFileOnAppStart = bTempBool;
			}

			int iTemp;
			if ((ConfigurationManager.AppSettings[LogConstants.LogFilesToKeepKey] != null) && int.TryParse(ConfigurationManager.AppSettings[LogConstants.LogFilesToKeepKey], out iTemp))
			{
				_logFilesToKeep = iTemp;
			}

			// Zero or negative counts would leave no files to roll into, so they are replaced by
			// 10.
			if (_logFilesToKeep <= 0)
			{
				// overwrite negative or null to avoid funny functions
				_logFilesToKeep = 10;
			}
		}

		/// <summary>
		/// Overwrites the process-wide file name base, affecting every later GetLogFileNameBase
		/// call.
		/// </summary>
		public LogFileManager(string logFileNameBase) : this()
		{
			_logFileNameBase = logFileNameBase;
		}

		#endregion

		#region main properties

		public string AppLogDirectory { get; set; }
		public string BackupLogDirectory { get; set; }

		#endregion

		#region set ups

		/// <summary>
		/// Return custom or default directory for logfiles.
		/// </summary>
		/// <returns></returns>
		public string GetAppLogDirectory()
		{
			if (string.IsNullOrEmpty(AppLogDirectory))
			{
				AppLogDirectory = GetLogDirectory();
			}
			return AppLogDirectory;
		}

		/// <summary>
		/// Returns directory where to put all logfiles.
		/// </summary>
		/// <returns></returns>
		public static string GetLogDirectory()
		{
			// Determine personal folder + logs
			string personalFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			// Falls back to the temp folder when the documents folder is unavailable.
			if (!Directory.Exists(personalFolder))
			{
				// Determine folder temporary if personal path is [null]
				personalFolder = Path.GetTempPath();
			}

			// Get base log path from application configuration
			if (string.IsNullOrEmpty(_logPathBase))
			{
				_logPathBase = ConfigurationManager.AppSettings[LogConstants.PathBase];
				if (string.IsNullOrEmpty(_logPathBase))
				{
					_logPathBase = @"AutomationBuilder\Logs";
				}
			}

			// Combine both paths
			string logfileDirPath = Path.Combine(personalFolder, _logPathBase);
			// Creates the directory on first use so later file writes do not fail on a missing
			// path.
			if (!Directory.Exists(logfileDirPath))
			{
				Directory.CreateDirectory(logfileDirPath);
			}

			return logfileDirPath;
		}

		/// <summary>
		/// Provides the (base) name of the log file.
		/// </summary>
		/// <returns></returns>
		public static string GetLogFileNameBase()
		{
			if (string.IsNullOrEmpty(_logFileNameBase))
			{
				_logFileNameBase = ConfigurationManager.AppSettings[LogConstants.FileNameBase];

				if (string.IsNullOrEmpty(_logFileNameBase))
				{
					// Contains a format placeholder, filled in by the caller.
					_logFileNameBase = "AutomationBuilderInstaller_{0}";
				}
			}
			return _logFileNameBase;
		}

		#endregion region
	}
}
