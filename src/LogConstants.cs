namespace DRAVEVIO.TELRINIA.ABInstaller.Logging
{
	/// <summary>
	/// Shared names, patterns and defaults for the log files, the appSettings keys and the
	/// fixed-width line layout.
	/// </summary>
	public class LogConstants
	{
		#region logfile related

		/// <summary>
		/// Mutex to be used for synchronizing file writes in different processes.
		/// </summary>
		public const string LogfileMutexName = @"DRAVEVIO_ErrorLoggingMutex";

		/// <summary>
		/// name of sub directory for archive logs.
		/// </summary>
		public const string LogArchiveSubDirectory = "Archived";

		/// <summary>
		/// Pattern for the logfile.
		/// </summary>
		public const string LogFilePattern = "{0}.log";

		/// <summary>
		/// Pattern for rollover logfiles.
		/// </summary>
		public const string RolloverLogFilePattern = "{0}_{1}.log";

		/// <summary>
		/// DateTimeFormat of LogfileName
		/// </summary>
		public const string FileNameTimeStampPattern = "yyyyMMdd_HHmmssfff";

		/// <summary>
		/// DataTimeFormat of each logged line.
		/// </summary>
		public const string TimeStampPattern = "yyyyMMdd HH:mm:ss.fff";

		#endregion

		#region AppSetting keys

		/// <summary>
		/// Other setting keys
		/// </summary>
		public const string DefaultLevelKey = "DRAVEVIO.TELRINIA.ABInstaller.Logging.DefaultEventType";
		/// <summary>
		/// Upper size of one log file; multiplied by BytePerMb, 10 gives 10485760 bytes.
		/// </summary>
		public const int DefaultMaxLogFileSizeInMegabyte = 10;
		public const int DefaultLogFilesToKeep = 2;
		/// <summary>
		/// 1024 * 1024, so megabyte settings convert to bytes.
		/// </summary>
		public const int BytePerMb = 1048576;
		public const bool DefaultClearLogFileOnAppStart = false;
		public const bool DefaultUseBufferForLogItems = false;

		public const string PathBase = "DRAVEVIO.TELRINIA.ABInstaller.Logging.PathBase";
		public const string FileNameBase = "DRAVEVIO.TELRINIA.ABInstaller.Logging.FileNameBase";

		public const string UseBufferForLogItemsKey = "DRAVEVIO.TELRINIA.ABInstaller.Logging.UseBufferForLogItems";
		public const string ClearLogFileOnAppStartKey = "DRAVEVIO.TELRINIA.ABInstaller.Logging.ClearLogFileOnAppStart";
		public const string MaxLogFileSizeInMegabyteKey = "DRAVEVIO.TELRINIA.ABInstaller.Logging.MaxLogFileSizeInMegabyte";
		public const string LogFilesToKeepKey = "DRAVEVIO.TELRINIA.ABInstaller.Logging.LogFilesToKeep";

		#endregion

		#region fixed width

		/// <summary>
		/// Column widths used to keep logged lines aligned; values wider than these are not
		/// truncated here.
		/// </summary>
		public const int ProcessIdWidth = 5;
		public const int ThreadIdWidth = 4;
		public const int EventTypeIdWidth = 11;
		public const int SourceWidth = 20;

		#endregion

		#region Miscellaneous

		/// <summary>
		/// Marker message sent through the trace source to make a buffering listener write out its
		/// pending items.
		/// </summary>
		internal const string FlushBuffer = "#FlushBuffer#";

		/// <summary>
		/// Polling interval in milliseconds for the writer thread loop.
		/// </summary>
		internal const int WriterThreadLoopTime_ms = 200;

		#endregion
	}
}
