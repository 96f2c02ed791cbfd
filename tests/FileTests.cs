/*
 * Checks the file helpers: where LogFileManager puts logs and how it names them, how
 * FileSystemUtil deletes and moves files, and how RetryHelper retries, sleeps and then rethrows or
 * logs. Failures that are not rethrown are expected in the Detailed log file of the test run.
 */
using System;
using System.Diagnostics;
using System.IO;
using DRAVEVIO.TELRINIA.ABInstaller.Logging.IO;
using Xunit;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging.Tests
{
	public class FileTests
	{
		[Fact]
		public void LogFileManager_ResolvesTheLogDirectoryAndFileNameBase()
		{
			var directory = LogFileManager.GetLogDirectory();
			Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"ABInstallerLoggingTests\Logs"), directory);
			Assert.True(Directory.Exists(directory));

			var manager = new LogFileManager();
			Assert.Equal(directory, manager.AppLogDirectory);
			Assert.Equal(directory + @"\Archived", manager.BackupLogDirectory);

			Assert.Equal("LoggingTests_{0}", LogFileManager.GetLogFileNameBase());
			try
			{
				// Constructing a manager with a name base replaces the process-wide base, so the
				// finally block puts back the base that the other tests build file paths from.
				new LogFileManager("Replaced_{0}");
				Assert.Equal("Replaced_{0}", LogFileManager.GetLogFileNameBase());
			}
			finally
			{
				new LogFileManager("LoggingTests_{0}");
			}
		}

		[Fact]
		public void FileSystemUtil_DeletesTreesAndReportsFailedDeletesAndMoves()
		{
			var util = new FileSystemUtil();
			var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			var readOnly = Path.Combine(root, "sub", "read-only.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(readOnly));
			File.WriteAllText(readOnly, "x");
			File.SetAttributes(readOnly, FileAttributes.ReadOnly);

			// The tree holds a read-only file and is still expected to be removed. Deleting the
			// now missing root afterwards must not throw.
			Assert.True(util.DeleteDirectory(root));
			Assert.False(Directory.Exists(root));
			util.Delete(root);

			var missing = new FileInfo(root + ".txt");
			// A missing file fails every try. With rethrow the IOException escapes; without it the
			// path is logged to the Detailed file.
			Assert.ThrowsAny<IOException>(() => util.DeleteFileWithRetry(missing, true));
			util.DeleteFileWithRetry(missing, false);
			Assert.Contains(missing.FullName, File.ReadAllText(LogFiles.Of(LogSource.DETAILED)));

			var target = root + ".moved";
			// The move failure is wrapped in a FileException whose message names both paths and
			// whose inner exception is the FileNotFoundException.
			var failure = Assert.Throws<FileException>(() => util.MoveFile(missing.FullName, target));
			Assert.Equal("Could not move file from \"" + missing.FullName + "\" to \"" + target + "\".", failure.Message);
			Assert.IsType<FileNotFoundException>(failure.InnerException);
		}

		[Fact]
		public void RetryHelper_TriesMaxCountTimesThenRethrowsOrLogs()
		{
			var retry = new RetryHelper();
			Assert.Equal(2, retry.MaxCount);
			Assert.Equal(10, retry.SleepMillisecondsBetweenRetries);
			int calls = 0;

			Assert.Throws<InvalidOperationException>(() => retry.DoWithRetry(() => { calls++; throw new InvalidOperationException(); }, true));
			Assert.Equal(2, calls);

			var marker = Guid.NewGuid().ToString();
			// Without rethrow the generic overload returns the default value, null for string,
			// after its two tries. It logs the exception message as Information under the Logging
			// source.
			Assert.Null(retry.DoWithRetry<string>(() => { calls++; throw new InvalidOperationException(marker); }, false));
			Assert.Equal(4, calls);
			Assert.Contains("Information Logging              " + marker, File.ReadAllText(LogFiles.Of(LogSource.DETAILED)));

			retry.SleepMillisecondsBetweenRetries = 300;
			var watch = Stopwatch.StartNew();
			// This overload passes 6 as the try count. calls is 4, so the first try makes it 5 and
			// throws, one 300 ms sleep follows, and the second try makes it 6 and returns. A
			// single sleep puts the time between 300 and 599 ms.
			retry.DoWithRetry(n => { if (++calls < n) throw new InvalidOperationException(); }, 6, true);
			Assert.Equal(6, calls);
			Assert.InRange(watch.ElapsedMilliseconds, 300, 599);

			retry.MaxCount = 0;
			// With MaxCount 0 the action still runs once, taking calls from 6 to 7, and the
			// failure is swallowed.
			retry.DoWithRetry(() => { calls++; throw new InvalidOperationException(); }, false);
			Assert.Equal(7, calls);
		}
	}
}
