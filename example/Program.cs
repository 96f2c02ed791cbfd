using System;
using System.IO;
using System.Linq;
using System.Threading;
using DRAVEVIO.TELRINIA.ABInstaller.Logging;

namespace Example
{
	/// <summary>
	/// Logs a few steps the way an installer does and prints the Summary and Detailed file paths.
	/// </summary>
	class Program
	{
		static void Main()
		{
			var log = new LogSource("Example", "Example installer steps", LogSource.SUMMARY);
			log.LogInformation("Installing {0}", "component A");
			// The step takes a while, so the writer thread writes the first entry before the next ones.
			Thread.Sleep(300);
			log.LogWarning("Disk space is low");
			log.LogError(new InvalidOperationException("Step failed", new IOException("File is locked")), "Step {0} failed", 2);

			foreach (var listener in log.TraceSource.Listeners.OfType<RollingFileTraceListener>())
			{
				Console.WriteLine(listener.LogFilePath);
			}
		}
	}
}
