/*
 * Lazily creates two shared LogSource objects named "Logging", one summary and one detailed. Each
 * is built on first access to its property and then returned from its static field.
 */
using System.Windows.Forms;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging
{
	class Log : ILogSourceProvider
	{
		private static string NAME = "Logging";
		private static string DESCRIPTION_SUMMARY = "Brief summary of activity";
		private static string DESCRIPTION_DETAILED = "Detailed activity";

		private static LogSource _summary = null;
		private static LogSource _detailed = null;

		public static LogSource Summary
		{
			get
			{
				if (_summary == null)
				{
					// The summary suffix makes LogSource add a second, detailed file listener.
					_summary = new LogSource(NAME, DESCRIPTION_SUMMARY, LogSource.SUMMARY);
				}
				return _summary;
			}
		}

		public static LogSource Detailed
		{
			get
			{
				if (_detailed == null)
				{
					_detailed = new LogSource(NAME, DESCRIPTION_DETAILED, LogSource.DETAILED);
				}
				return _detailed;
			}
		}
	}
}
