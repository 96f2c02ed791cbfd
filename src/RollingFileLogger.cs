/*
 * Writes log lines to one file per suffix in the log directory. Once the file grows past a
 * configured size, it is renamed aside with a timestamp, and only a configured number of renamed
 * files are kept. GetInstance keeps one logger per suffix for the whole process. Every write takes
 * a named mutex, which other processes can open by the same name, so they don't interleave lines
 * or roll over at the same time. Lines are written at once by default. With buffering configured,
 * they are queued instead, and a background thread writes them in batches when it wakes on its
 * timer or through FlushBuffer; the thread is stopped at process exit.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using DRAVEVIO.TELRINIA.ABInstaller.Logging.IO;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging
{
    public class RollingFileLogger
    {
        /// <summary>
        /// Holds one logger per suffix, and entries are never removed.
        /// </summary>
        private static ConcurrentDictionary<string, RollingFileLogger> _allInstances = new ConcurrentDictionary<string, RollingFileLogger>();


        public static RollingFileLogger GetInstance(string suffix)
        {
            // The check and the add are separate steps, so two threads can both get past this
            // check; TryAdd then decides whose instance is kept.
            if (!_allInstances.ContainsKey(suffix))
            {
                // A losing thread also builds an instance, and the constructor starts a writer
                // thread for it; that thread is stopped when the instance is dropped.
                var rfl = new RollingFileLogger(suffix);
                // Try to add to the dictionary. If already exists, use the existing instance.
                while (!_allInstances.TryAdd(suffix, rfl))
                {
                    RollingFileLogger existing;
                    // Another thread's instance won, so that instance is returned and the spare
                    // instance's writer thread is stopped.
                    if (_allInstances.TryGetValue(suffix, out existing))
                    {
                        rfl.StopWriterThread();
                        return existing;
                    }
                    // TryAdd failed but no entry was found, so the loop waits and tries again.
                    Thread.Sleep(500);
                }

                return rfl;
            }

            return _allInstances[suffix];
        }

        private string _suffix;
        private readonly string _logDirectory;
        private readonly string _logFilePath;
        /// <summary>
        /// These defaults are replaced in the constructor by configured values that parse.
        /// </summary>
        private readonly int _maxLogFileSizeInMegabyte = LogConstants.DefaultMaxLogFileSizeInMegabyte;
        private readonly int _logFilesToKeep = LogConstants.DefaultLogFilesToKeep;
        private readonly bool _useBuffering; // by default set to false

        /// <summary>
        /// WriteLine fills this queue when buffering is on and the writer thread drains it, so both
        /// sides work without a lock.
        /// </summary>
        private ConcurrentQueue<string> _buffer = new ConcurrentQueue<string>();
        /// <summary>
        /// Created on the first write. It stays null if opening it is denied, and then nothing is
        /// written.
        /// </summary>
        private Mutex _mutex;

        /// <summary>
        /// FlushBuffer sets this to cut short the writer thread's wait.
        /// </summary>
        private AutoResetEvent _wakeUpEvent = new AutoResetEvent(false);
        /// <summary>
        /// The writer thread sets this after each pass that wrote something, and FlushBuffer waits
        /// on it.
        /// </summary>
        private AutoResetEvent _bufferFlushedEvent = new AutoResetEvent(false);
        private Thread _writerThread;
        /// <summary>
        /// DoWork checks this before each pass, and StopWriterThread sets it.
        /// </summary>
        private bool _cancelRequested;


        /// <summary>
        /// The file path is fixed here from the directory and the suffix. LogFileNameBase must
        /// therefore be set before the first instance is made, or the file manager's base is stored
        /// in the static property and used by every later instance. The writer thread starts even
        /// when buffering is off.
        /// </summary>
        private RollingFileLogger(string suffix)
        {
            _suffix = suffix;
            _logDirectory = LogFileManager.GetLogDirectory();
            if (String.IsNullOrEmpty(LogFileNameBase))
            {
                LogFileNameBase = LogFileManager.GetLogFileNameBase();
            }
            _logFilePath = Path.Combine(_logDirectory, GetLogFileName());

            int maxSize;
            // Each setting is used only when it is present and parses; otherwise the default
            // stays.
            if (ConfigurationManager.AppSettings[LogConstants.MaxLogFileSizeInMegabyteKey] != null
                && Int32.TryParse(ConfigurationManager.AppSettings[LogConstants.MaxLogFileSizeInMegabyteKey], out maxSize))
            {
                _maxLogFileSizeInMegabyte = maxSize;
            }

            int filesToKeep;
            if (ConfigurationManager.AppSettings[LogConstants.LogFilesToKeepKey] != null
                && Int32.TryParse(ConfigurationManager.AppSettings[LogConstants.LogFilesToKeepKey], out filesToKeep))
            {
                _logFilesToKeep = filesToKeep;
            }

            bool useBuffer;
            if (ConfigurationManager.AppSettings[LogConstants.UseBufferForLogItemsKey] != null
                && Boolean.TryParse(ConfigurationManager.AppSettings[LogConstants.UseBufferForLogItemsKey], out useBuffer))
            {
                _useBuffering = useBuffer;
            }

            StartWriterThread();
        }


        /// <summary>
        /// LogFileNameBase contains parameter place holder {0} used for the optional file name extension. E.g. "EventLog_{0}.log" 
        /// </summary>
        public static string LogFileNameBase { get; set; }

        public string LogFilePath => _logFilePath;

        /// <summary>
        /// Chooses the path by the buffering setting read at construction.
        /// </summary>
        public void WriteLine(string message)
        {
            if (_useBuffering)
            {
                WriteLine_Buffered(message);
                return;
            }
            WriteLine_Immediately(message);
        }

        private void WriteLine_Immediately(string message)
        {
            try
            {
                // If opening the mutex is denied, the error is ignored and _mutex stays null, so
                // this line is dropped.
                if (_mutex == null)
                {
                    _mutex = new Mutex(false, LogConstants.LogfileMutexName);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }

            if (_mutex != null)
            {
                // Errors while rolling over or writing are swallowed, so a logging failure never
                // reaches the caller, and the mutex is still released.
                try
                {
                    try
                    {
                        // An AbandonedMutexException still grants ownership, so the write goes
                        // ahead after a previous owner ended without releasing the mutex.
                        _mutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                    }

                    // The rollover check runs under the mutex, so only one writer renames the
                    // file.
                    if (MustRollover())
                    {
                        Rollover();
                    }

                    var logFilePath = _logFilePath;
                    // After a rollover has renamed the file away, the path is built again from the
                    // same parts, which gives _logFilePath unless LogFileNameBase has changed
                    // since construction; the StreamWriter then creates the file.
                    if (!File.Exists(_logFilePath))
                        logFilePath = Path.Combine(_logDirectory, GetLogFileName());

                    using (var writer = new StreamWriter(logFilePath, true, Encoding.UTF8))
                    {
                        var fileInfo = new FileInfo(logFilePath);
                        // A length of zero means the file is new or empty, so the header is
                        // written before the first line.
                        if (0 == fileInfo.Length)
                            WriteHeader(writer);

                        writer.WriteLine(message);
                        writer.Flush();
                        writer.Close();
                    }
                }
                catch
                {
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Writes the entry assembly, this process and every other running process with the same
        /// name that it may read, so a shared file shows which instances wrote into it.
        /// </summary>
        private void WriteHeader(StreamWriter writer)
        {
            using (var process = Process.GetCurrentProcess())
            {
                // Writes one line for this process: the entry assembly's name, version and
                // location, plus the process id and start time.
                writer.WriteLine($"{Assembly.GetEntryAssembly().GetName().Name} {Assembly.GetEntryAssembly().GetName().Version} path: {Assembly.GetEntryAssembly().Location} id: {process.Id} started at: {process.StartTime.ToString(LogConstants.TimeStampPattern)}");
                // GetProcessesByName also returns this process, which the id check skips.
                foreach (var p in Process.GetProcessesByName(process.ProcessName))
                {
                    try
                    {
                        if (p.Id != process.Id)
                            writer.WriteLine($"Other instance: {p.MainModule.FileVersionInfo.FileVersion} path: {p.MainModule.FileVersionInfo.FileName} id: {p.Id} started at: {p.StartTime.ToString(LogConstants.TimeStampPattern)}");
                    }
                    catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                    {
                        // A process of another account or bitness, or one that has exited, hides
                        // its module and start time, so it is left out.
                    }
                    finally
                    {
                        // Each process object returned is disposed, whether or not its line was
                        // written.
                        p.Dispose();
                    }
                }
            }

            // The OS version follows the process lines.
            writer.WriteLine(Environment.OSVersion);
        }

        private string GetLogFileName()
        {
            return string.Format(LogConstants.LogFilePattern, GetLogFileNameWithoutExtension());
        }

        private string GetLogFileNameWithoutExtension()
        {
            // Example: formatting the base "EventLog_{0}.log" with the suffix "Setup" gives
            // "EventLog_Setup.log".
            return string.Format(LogFileNameBase, _suffix);
        }

        private string GetRolloverFilePath()
        {
            // The current local time, in the file name timestamp pattern, fills the second slot of
            // the rollover pattern.
            var newLogFileName = string.Format(LogConstants.RolloverLogFilePattern, GetLogFileNameWithoutExtension(), DateTime.Now.ToString(LogConstants.FileNameTimeStampPattern));
            return Path.Combine(_logDirectory, newLogFileName);
        }

        private string GetRolloverFilePattern()
        {
            // Puts "*" in the timestamp slot, giving a wildcard that matches the rolled files of
            // this suffix.
            return string.Format(LogConstants.RolloverLogFilePattern, GetLogFileNameWithoutExtension(), "*");
        }

        private bool MustRollover()
        {
            if (File.Exists(_logFilePath))
            {
                // The size is compared in megabytes and must be strictly greater than the limit,
                // so a file exactly at the limit is not rolled.
                var currentLogFileSizeInMegabytes = new FileInfo(_logFilePath).Length / LogConstants.BytePerMb;
                if (currentLogFileSizeInMegabytes > _maxLogFileSizeInMegabyte)
                {
                    return true;
                }
            }

            return false;
        }

        private void Rollover()
        {
            // MoveFile throws a FileException if the rename keeps failing, which ends this
            // rollover before any old files are deleted.
            FileSystemUtil fsUtil = new FileSystemUtil();

            // Step 1: rename current log file based on given maximum log file size.
            fsUtil.MoveFile(_logFilePath, GetRolloverFilePath());

            // Step 2: If there are more log files than allowed after ordering the files descending by name, delete the oldest ones.
            var di = new DirectoryInfo(_logDirectory);
            // Rolled names differ only in the timestamp; sorting them descending and skipping
            // _logFilesToKeep leaves the rest for deletion. Example: with 5 to keep and 7 rolled
            // files, the 2 lowest names are deleted. A value of 0 or below skips nothing, so every
            // matching file is deleted.
            var delLogFiles = di.GetFiles(GetRolloverFilePattern(), SearchOption.TopDirectoryOnly).OrderByDescending(f => f.Name).Skip(_logFilesToKeep);
            foreach (var delFile in delLogFiles)
            {
                // Failures to delete are logged by the retry helper, not thrown.
                fsUtil.Delete(delFile.FullName);
            }
        }

        private void WriteLine_Buffered(string message)
        {
            // The line is only queued here, and the writer thread writes it on its next pass.
            _buffer.Enqueue(message);
        }

        /// <summary>
        /// Wakes the writer and waits up to timeout_ms for a pass to finish. It returns at once
        /// when the queue is empty and doesn't report whether the wait timed out.
        /// </summary>
        internal void FlushBuffer(int timeout_ms = 1000)
        {
            if (_buffer.Count > 0)
            {
                // An earlier pass may have left the flushed event set, so it is reset before the
                // writer is woken.
                _bufferFlushedEvent.Reset();
                _wakeUpEvent.Set();
                _bufferFlushedEvent.WaitOne(timeout_ms);
            }
        }

        private void StartWriterThread()
        {
            if (_writerThread == null)
            {
                // A background thread doesn't keep the process alive, so the ProcessExit handler
                // stops it, which writes whatever is still queued.
                _writerThread = new Thread(DoWork);
                _writerThread.IsBackground = true;
                _writerThread.Start();
                AppDomain.CurrentDomain.ProcessExit += (sender, args) => StopWriterThread();
            }
        }

        private void StopWriterThread()
        {
            if (_writerThread != null)
            {
                // The flush comes first, so queued lines are written before the loop is told to
                // stop.
                FlushBuffer();
                _cancelRequested = true;
                // If the loop hasn't seen the flag within one second, the thread is aborted.
                if (!_writerThread.Join(1000))
                {
                    _writerThread.Abort();
                }
                _writerThread = null;
            }
        }

        private void DoWork()
        {
            // Each pass writes any queued lines, signals FlushBuffer, and then sleeps until it is
            // woken or the loop time passes.
            while (!_cancelRequested)
            {
                try
                {
                    if (_buffer.Count > 0)
                    {
                        WriteBufferToFile();
                        // This is set only after a successful write, so a failing pass leaves
                        // FlushBuffer waiting until its timeout.
                        _bufferFlushedEvent.Set();
                    }
                }
                catch (Exception ex)
                {
                    // A failed pass is logged, and the next pass writes what is still queued.
                    Log.Detailed.LogError(ex);
                }
                _wakeUpEvent.WaitOne(LogConstants.WriterThreadLoopTime_ms);
            }
        }

        // Write out items that are in the buffer in the most efficient way.
        private void WriteBufferToFile()
        {
            try
            {
                if (_mutex == null)
                {
                    _mutex = new Mutex(false, LogConstants.LogfileMutexName);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }

            // If the mutex couldn't be opened, nothing is written and the lines stay queued for a
            // later pass.
            if (_mutex != null)
            {
                try
                {
                    try
                    {
                        _mutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                    }

                    // Now check if must do rollover
                    if (MustRollover())
                    {
                        Rollover();
                    }

                    // The StreamWriter creates the file at _logFilePath if a rollover just renamed
                    // it away.
                    using (var writer = new StreamWriter(_logFilePath, true, Encoding.UTF8))
                    {
                        var fileInfo = new FileInfo(_logFilePath);
                        if (0 == fileInfo.Length)
                            WriteHeader(writer);

                        // The drain runs until the queue looks empty, so lines enqueued during the
                        // drain go into this batch as well.
                        while (_buffer.Count > 0)
                        {
                            string message;
                            if (_buffer.TryDequeue(out message))
                                writer.WriteLine(message);
                        }
                        writer.Flush();
                        writer.Close();
                    }
                }
                finally
                {
                    // Write errors are not caught here. They reach DoWork, which logs them, after
                    // the mutex has been released.
                    _mutex.ReleaseMutex();

                }
            }
        }

    }
}
