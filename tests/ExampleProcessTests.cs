/*
 * Starts the example program under mono as a child process and checks the Summary and Detailed
 * files it leaves behind. RunExample reads the two paths the example prints, waits for it to exit
 * and keeps only the lines whose pid column holds the child's id, so entries left in the same
 * files by earlier runs are ignored. One test checks that buffered entries reach both files by
 * exit, even when the Summary file cannot be written. The other saves per-user levels here and
 * checks that the child loads them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging.Tests
{
	/// <summary>
	/// Runs the example, whose App.config turns buffering on, as a process of its own.
	/// </summary>
	public class ExampleProcessTests
	{
		/// <summary>
		/// Four levels up from the test assembly's directory, then into the example's own build
		/// output.
		/// </summary>
		private static readonly string ExamplePath = Path.GetFullPath(Path.Combine(
			Path.GetDirectoryName(typeof(ExampleProcessTests).Assembly.Location), "..", "..", "..", "..", "example", "bin", "Debug", "net48", "Example.exe"));

		private static readonly string UserFile = Path.Combine(Path.GetDirectoryName(ExamplePath), "LogSources.user.config");

		private static readonly string SummaryFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ABInstallerExample", "Logs", "AutomationBuilderInstaller_Summary.log");

		/// <summary>
		/// Runs the example and returns its exit code and the lines that it wrote to its Summary
		/// and Detailed files.
		/// </summary>
		private static int RunExample(out string[] summary, out string[] detailed)
		{
			var start = new ProcessStartInfo("mono", "\"" + ExamplePath + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
			using (var process = Process.Start(start))
			{
				// Standard output is read to its end before WaitForExit so a full pipe cannot
				// stall the child. The first printed line is taken as the Summary path and the
				// second as the Detailed path, and Trim drops a trailing carriage return.
				var paths = process.StandardOutput.ReadToEnd().Split('\n');
				process.WaitForExit();
				var pid = " " + process.Id.ToString().PadLeft(5) + " ";
				summary = Entries(paths[0].Trim(), pid);
				detailed = Entries(paths[1].Trim(), pid);
				return process.ExitCode;
			}
		}

		private static string[] Entries(string path, string pid)
		{
			// After the 8-digit date, a space and the 12-character time, the space before the
			// 5-wide pid column sits at index 21, which is where the space-wrapped id must be
			// found. A missing file gives no entries.
			return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.IndexOf(pid) == 21).ToArray() : new string[0];
		}

		[Fact]
		public void BufferedEntries_AreWrittenWhenTheProcessExits()
		{
			// Without the user file the example uses only its configured levels, so all three of
			// its entries are expected.
			File.Delete(UserFile);

			Assert.Equal(0, RunExample(out var summary, out var detailed));

			Assert.EndsWith("Error       Example              Step 2 failed", summary.Last());
			Assert.Equal(3, summary.Length);
			Assert.Equal(summary, detailed);

			// A pass that fails, here on a directory in place of the Summary file, is logged, and
			// the writer goes on with the next.
			File.Delete(SummaryFile);
			// A directory at the Summary path makes every write to it fail. File.Exists is false
			// for a directory, so Summary yields no entries.
			Directory.CreateDirectory(SummaryFile);
			try
			{
				Assert.Equal(0, RunExample(out summary, out detailed));
				Assert.Empty(summary);
				Assert.True(detailed.Count(l => l.EndsWith("Error       Logging              Exception: System.UnauthorizedAccessException")) > 1);
			}
			finally
			{
				Directory.Delete(SummaryFile);
			}
		}

		[Fact]
		public void UserLevels_AreSavedAndLoadedByANewProcess()
		{
			LogSourcesUserConfig.SetLevel("Example", SourceLevels.Warning);
			Assert.True(LogSourcesUserConfig.IsDirty);
			LogSourcesUserConfig.Save();
			Assert.False(LogSourcesUserConfig.IsDirty);
			File.Delete(UserFile);
			// Save writes the user file next to the test assembly, and moving it beside the
			// example lets the child load it. Clear then empties this process's levels, so
			// GetLevel falls back to the given default.
			File.Move(Path.Combine(Path.GetDirectoryName(typeof(ExampleProcessTests).Assembly.Location), "LogSources.user.config"), UserFile);
			LogSourcesUserConfig.Clear();
			Assert.Equal(SourceLevels.Off, LogSourcesUserConfig.GetLevel("Example", SourceLevels.Off));

			try
			{
				Assert.Equal(0, RunExample(out var summary, out _));
				// At Warning the Information entry is dropped, which leaves the warning and the
				// error.
				Assert.Equal(2, summary.Length);
				Assert.EndsWith("Warning     Example              Disk space is low", summary[0]);

				// An unparsable user file is expected to be ignored, so the child logs all three
				// entries again.
				File.WriteAllText(UserFile, "<sources><source name=");
				Assert.Equal(0, RunExample(out summary, out _));
				Assert.Equal(3, summary.Length);
			}
			finally
			{
				File.Delete(UserFile);
			}
		}
	}
}
