/*
 * Checks RollingFileTraceListener both on its own and as configured. The tests cover how events,
 * data and direct writes become lines, that a source declared in the app config gets the listener,
 * and how a full file is rolled over while only the newest rolled files are kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging.Tests
{
	public class RollingFileTests
	{
		[Fact]
		public void TraceListener_WritesEventsDataAndFailuresOfAnyTraceSource()
		{
			var listener = new RollingFileTraceListener("Listener", "Listener");
			File.Delete(listener.LogFilePath);
			var source = new TraceSource("AnySource", SourceLevels.All);
			// Clear removes the default listener, so only the rolling file listener receives
			// events.
			source.Listeners.Clear();
			source.Listeners.Add(listener);

			// With no arguments the format string is written as it is, braces included.
			source.TraceEvent(TraceEventType.Information, 1, "plain {0}");
			source.TraceEvent(TraceEventType.Warning, 2, "formatted {0}", "x");
			source.TraceEvent(TraceEventType.Warning, 3, "bad {2}", "a", null);
			source.TraceData(TraceEventType.Information, 4, "one");
			source.TraceData(TraceEventType.Information, 5, "a", "b");
			// The flush-buffer event writes no line of its own.
			source.TraceEvent(TraceEventType.Critical, 0, "#FlushBuffer#");
			// Text from Write and WriteLine carries no prefix, so these short lines are kept whole
			// below.
			listener.Write("write");
			listener.WriteLine("write line");
			// Fail logs an Error under the TraceListenerFail source, with the message and the
			// detail joined by a space.
			listener.Fail("failed", "detail");
			listener.Filter = new EventTypeFilter(SourceLevels.Error);
			source.TraceEvent(TraceEventType.Warning, 6, "filtered");
			source.TraceData(TraceEventType.Warning, 7, "filtered");
			source.TraceEvent(TraceEventType.Error, 8, "passed");

			// Skipping the two header lines and the first 33 characters leaves the level, the
			// source and the message.
			var lines = File.ReadAllLines(listener.LogFilePath).Skip(2).ToArray();
			Assert.Equal(new[]
			{
				"Information AnySource            plain {0}",
				"Warning     AnySource            formatted x",
				"Warning     AnySource            bad {2} message has invalid format items, provided parameters are: a; ",
				"Information AnySource            one",
				"Information AnySource            a, b",
				"write",
				"write line",
				"Error       TraceListenerFail    failed detail",
				"Error       AnySource            passed",
			}, lines.Select(l => l.Length > 33 ? l.Substring(33) : l));
		}

		[Fact]
		public void TraceListener_DeclaredInTheAppConfig_WritesTheSourceToTheFileOfTheEmptySuffix()
		{
			var marker = Guid.NewGuid().ToString();
			// The Unused suffix is passed, yet the listener from the config writes to the file of
			// the empty suffix.
			var log = new LogSource("FromConfig", "Listener from the app config", "Unused");

			log.LogInformation(marker);

			Assert.Single(log.TraceSource.Listeners.OfType<RollingFileTraceListener>());
			Assert.Equal(LogFiles.Of(""), log.LogFilePath);
			Assert.Contains(File.ReadAllLines(log.LogFilePath), l => l.EndsWith("Information FromConfig           " + marker));
		}

		[Fact]
		public void Rollover_RenamesTheFullFileAndKeepsTheNewestRolledFiles()
		{
			var listener = new RollingFileTraceListener("Rollover", "Rollover");
			var directory = Path.GetDirectoryName(listener.LogFilePath);
			foreach (var file in Directory.GetFiles(directory, "LoggingTests_Rollover*.log"))
			{
				File.Delete(file);
			}
			var megabyte = new string('x', 1024 * 1024);

			// Each rolled file that is kept holds an "after" line followed by the next megabyte.
			// So the roll happens on the write that comes after the megabyte, and only the two
			// newest rolled files remain: the ones holding after 1 and after 2.
			for (int i = 0; i < 4; i++)
			{
				listener.WriteLine(megabyte);
				listener.WriteLine("after " + i);
			}

			// The 8-digit and 9-digit parts of the name follow the roll, and sorting by name is
			// expected to put the older rolled file first.
			var rolled = Directory.GetFiles(directory, "LoggingTests_Rollover_*.log").OrderBy(f => f).ToArray();
			Assert.Equal(2, rolled.Length);
			Assert.All(rolled, f => Assert.Matches(@"LoggingTests_Rollover_\d{8}_\d{9}\.log$", f));
			Assert.Equal(new[] { "after 1", megabyte }, File.ReadAllLines(rolled[0]).Skip(2));
			Assert.Equal(new[] { "after 2", megabyte }, File.ReadAllLines(rolled[1]).Skip(2));
			var live = File.ReadAllLines(listener.LogFilePath);
			// The new live file starts again with the header.
			Assert.Equal(Environment.OSVersion.ToString(), live[1]);
			Assert.Equal("after 3", live[2]);
		}
	}
}
