using System.IO;
using Xunit;

// The tests share the process-wide loggers, log files and per-user levels, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging.Tests
{
	static class LogFiles
	{
		/// <summary>
		/// Path of the log file that the loggers of a suffix write to.
		/// </summary>
		internal static string Of(string suffix)
		{
			return Path.Combine(LogFileManager.GetLogDirectory(), string.Format(LogFileManager.GetLogFileNameBase(), suffix) + ".log");
		}
	}
}
