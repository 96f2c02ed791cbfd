/*
 * Checks LogSource from the outside: the layout of the lines it writes, which file a suffix leads
 * to, where levels come from, and how Require and HandleException report failures. Entries strips
 * the date, time, pid and thread columns and drops lines without them, such as the header and the
 * exception detail lines. What remains is the padded level, the padded source name and the
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging.Tests
{
	public class LogSourceTests
	{
		/// <summary>
		/// Padded to 5, like the pid column of each log line.
		/// </summary>
		private static readonly string Pid = Process.GetCurrentProcess().Id.ToString().PadLeft(5);

		/// <summary>
		/// The entries of a log file without their time, pid and thread columns.
		/// </summary>
		private static string[] Entries(string path)
		{
			// The date, the time, the 5-wide pid and the 4-wide thread column, each followed by
			// one space, make 33 characters in all.
			var prefix = new Regex(@"^\d{8} \d\d:\d\d:\d\d\.\d{3} " + Pid + @" [ \d]{4} ");
			return File.ReadAllLines(path).Where(l => prefix.IsMatch(l)).Select(l => prefix.Replace(l, "")).ToArray();
		}

		[Fact]
		public void LogSource_WritesEachEntryAsOneLineToTheSummaryAndDetailedFiles()
		{
			var log = new LogSource("Job1", "Summary source", LogSource.SUMMARY);
			Assert.Equal(LogFiles.Of(LogSource.SUMMARY), log.LogFilePath);
			// Both files are deleted so that they start over with their two header lines and hold
			// only this test's entries.
			File.Delete(log.LogFilePath);
			File.Delete(LogFiles.Of(LogSource.DETAILED));
			Exception ex;
			// The exception is thrown and caught so that it carries a stack trace, which is
			// expected to name this test method in the file.
			try { throw new InvalidOperationException("outer", new IOException("inner")); }
			catch (Exception e) { ex = e; }

			log.LogCritical(ex);
			log.LogCriticalWithoutException("critical {0}", 1);
			log.LogError(ex, "error {0}", 2);
			log.LogErrorWithoutException("error {0}", 3);
			log.LogWarning("warning {0}", 4);
			log.LogInformation("information {0}", 5);
			log.LogVerbose("verbose {0}", 6);
			log.LogError(new Exception("never thrown"));
			// Format item {3} is out of range for three arguments. The raw message is therefore
			// kept, with the arguments joined by "; " and the null shown as nothing.
			log.LogWarning("bad {3}", "a", null, "b");

			var lines = File.ReadAllLines(log.LogFilePath);
			// The first header line may start with a byte order mark, which is trimmed before
			// matching the assembly name, version, path, process id and start time.
			Assert.Matches(@"^DRAVEVIO\.TELRINIA\.ABInstaller\.Logging\.Tests 1\.0\.0\.0 path: .+\.exe id: " + Pid.Trim() + @" started at: \d{8} ", lines[0].TrimStart('\uFEFF'));
			Assert.Equal(Environment.OSVersion.ToString(), lines[1]);
			Assert.Equal(new[]
			{
				"Critical    Job1                 Exception: System.InvalidOperationException",
				"Critical    Job1                 critical 1",
				"Error       Job1                 error 2",
				"Error       Job1                 error 3",
				"Warning     Job1                 warning 4",
				"Information Job1                 information 5",
				"Verbose     Job1                 verbose 6",
				"Error       Job1                 Exception: System.Exception",
				"Warning     Job1                 bad {3} message has invalid format items, provided parameters are: a; ; b",
			}, Entries(log.LogFilePath));
			// Exception details go on lines of their own, without the prefix. They include the
			// inner exception and the message of the exception that was never thrown.
			var exceptionLines = new[] { "Message: outer", "Inner Exception: System.IO.IOException", "Message: inner", "Message: never thrown" };
			Assert.All(exceptionLines, l => Assert.Contains(l, lines));
			Assert.Contains(lines, l => l.Contains(nameof(LogSource_WritesEachEntryAsOneLineToTheSummaryAndDetailedFiles)));
			// The Summary source's entries are expected in the Detailed file too, line for line.
			Assert.Equal(lines, File.ReadAllLines(LogFiles.Of(LogSource.DETAILED)));
		}

		[Fact]
		public void LogSource_WithoutSuffix_WritesToTheFileOfTheEmptySuffix()
		{
			var marker = Guid.NewGuid().ToString();
			var log = new LogSource("NoSuffix", "Source without suffix");

			log.LogWarning(marker);

			Assert.Equal(LogFiles.Of(""), log.LogFilePath);
			Assert.Contains("Warning     NoSuffix             " + marker, Entries(log.LogFilePath));
		}

		[Fact]
		public void Levels_ComeFromAppSettingsThenSourceSwitchesThenUserLevels()
		{
			// All three sources use the Levels suffix, and each name takes its level from a
			// different place in the configuration.
			var byDefault = new LogSource("NotConfigured", "Level from appSettings", "Levels");
			var bySwitchValue = new LogSource("BySwitchValue", "Level from switchValue", "Levels");
			var bySwitchName = new LogSource("BySwitchName", "Level from switchName", "Levels");
			LogSourcesUserConfig.SetLevel("BySwitchName", SourceLevels.Verbose);
			// A source created after the user level is set picks that level up. bySwitchName,
			// created before, keeps the level its switch gave it.
			var byUser = new LogSource("BySwitchName", "Level from the user", "Levels");

			Assert.True(byDefault.IsVerboseEnabled());
			Assert.True(bySwitchValue.IsWarningEnabled());
			Assert.False(bySwitchValue.IsInformationEnabled());
			Assert.False(bySwitchName.IsWarningEnabled());
			Assert.True(byUser.IsVerboseEnabled());

			var marker = Guid.NewGuid().ToString();
			bySwitchValue.LogInformation("information " + marker);
			bySwitchValue.LogWarning("warning " + marker);
			// The file is not deleted, so the marker singles out this run's lines. Only the
			// warning passes the Warning level.
			var entries = Entries(bySwitchValue.LogFilePath).Where(l => l.Contains(marker));
			Assert.Equal(new[] { "Warning     BySwitchValue        warning " + marker }, entries);
		}

		[Fact]
		public void Require_PassesValidArgumentsAndLogsThenThrowsOnInvalidOnes()
		{
			var log = new LogSource("Require", "Assertions", "Require");
			File.Delete(log.LogFilePath);

			log.Require(new object());
			log.Require("text");
			log.Require(true);
			log.Require(new object(), "object");
			log.Require("text", "string");
			log.Require(true, "bool");
			// Checks that pass write nothing, so the file is never created.
			Assert.False(File.Exists(log.LogFilePath));

			var messages = new[]
			{
				Assert.Throws<ArgumentException>(() => log.Require((object)null)).Message,
				Assert.Throws<ArgumentException>(() => log.Require("")).Message,
				Assert.Throws<ArgumentException>(() => log.Require(false)).Message,
				Assert.Throws<ArgumentException>(() => log.Require((object)null, "object")).Message,
				Assert.Throws<ArgumentException>(() => log.Require((string)null, "string")).Message,
				Assert.Throws<ArgumentException>(() => log.Require(false, "bool")).Message,
			};

			var failed = "Assert validation failed!";
			// Without a message the exception text is the fixed default; with one it is that
			// message.
			Assert.Equal(new[] { failed, failed, failed, "object", "string", "bool" }, messages);
			Assert.Equal(6, Entries(log.LogFilePath).Count(l => l == "Error       Require              Exception: System.ArgumentException"));
			// Each failure also writes its exception message on a Message line, in the order the
			// checks ran.
			Assert.Equal(messages.Select(m => "Message: " + m), File.ReadAllLines(log.LogFilePath).Where(l => l.StartsWith("Message: ")));
		}

		[Fact]
		public void HandleException_LogsTheWholeExceptionAsAnErrorAndNeverThrows()
		{
			var log = new LogSource("Handle", "Exception handling", "Handle");
			File.Delete(log.LogFilePath);

			log.HandleException(new InvalidOperationException("outer", new AccessViolationException("inner")), true);
			// A null exception with a default message must still return without throwing.
			log.HandleException("default message", null, true);

			var lines = File.ReadAllLines(log.LogFilePath);
			Assert.Contains("Error       Handle               Exception: System.InvalidOperationException", Entries(log.LogFilePath));
			Assert.Contains("Inner Exception: System.AccessViolationException", lines);
			Assert.Contains("Message: inner", lines);
		}
	}
}
