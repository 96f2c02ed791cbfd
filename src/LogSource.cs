using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging
{
	/// <summary>
	/// Named trace source with its own level; the level comes from the default, then the app
	/// config, then the per-user file, each overriding the previous.
	/// </summary>
	public class LogSource
	{
		#region Public members - Definition of the two possible characteristics of a logfile.

		public static string DETAILED = "Detailed";
		public static string SUMMARY = "Summary";

		#endregion

		#region Fields & properties

		private readonly TraceSource _source;
		/// <summary>
		/// Incremented per written entry and used as the trace event id; not thread-safe.
		/// </summary>
		private int _runningId = 0;
		private string _suffix;

		public string Name
		{
			get; private set;
		}

		public string Description
		{
			get; private set;
		}

		public TraceSource TraceSource
		{
			get { return _source; }
		}

		/// <summary>
		/// Returns the path of the logfile, if there is any.
		/// </summary>
		public string LogFilePath
		{
			get
			{
				// Returns the first rolling file listener's path, so for a summary source this is
				// the summary file, not the extra detailed one.
				foreach (TraceListener listener in _source.Listeners)
				{
					if (listener is RollingFileTraceListener rollingFileListener)
					{
						return rollingFileListener.LogFilePath;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// returns a list of all LogSource instances.
		/// </summary>
		public static ObservableCollection<LogSource> AllInstances
		{
			get
			{
				return _allInstances;
			}
		}
		/// <summary>
		/// Every constructed source is added here and never removed, so creating sources repeatedly
		/// grows this list.
		/// </summary>
		private static ObservableCollection<LogSource> _allInstances = new ObservableCollection<LogSource>();

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new logsource, logging writes in a log file.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="description"></param>
		/// <param name="suffix"></param>
		public LogSource(string name, string description, string suffix = null)
		{
			Name = name;
			Description = description;
			_suffix = suffix;

			// Get LogLevel from default and Application config
			SourceLevels logLevel = LogSourcesAppConfig.GetDefaultLevel();
			logLevel = LogSourcesAppConfig.GetLevel(name, logLevel);
			// The per-user file wins over the app config, which wins over the default setting.
			logLevel = LogSourcesUserConfig.GetLevel(name, logLevel);

			_source = new TraceSource(name, logLevel);
			// Set again explicitly because a source configured in the app config may bring its own
			// switch.
			_source.Switch.Level = logLevel;

			bool hasFileListener = false;
			// Listeners declared in the app config are kept; file listeners are added only if none
			// is configured.
			foreach (TraceListener listener in _source.Listeners)
			{
				if (listener is RollingFileTraceListener)
				{
					hasFileListener = true;
				}
			}

			if (!hasFileListener)
			{
				_source.Listeners.Add(new RollingFileTraceListener(name, suffix));

				// add an additional detailed listener if a summary is requested
				if (SUMMARY.Equals(suffix))
				{
					// Summary sources also write to the detailed file, so the detailed log is a
					// superset.
					_source.Listeners.Add(new RollingFileTraceListener(name, DETAILED));
				}
			}

			// Registration happens even if this source name already exists, yielding duplicates.
			AllInstances.Add(this);
		}

		#endregion

		#region LogFunctions

		/// <summary>
		/// Writes a Critical message to LogSource without an exception.
		/// </summary>
		/// <param name="message">Message of log entry to write.</param>
		/// <param name="messageParams">Format parameters of message.</param>
		public void LogCriticalWithoutException(string message, params object[] messageParams)
		{
			// Null exception means only the message is formatted.
			LogCritical(null, message, messageParams);
		}

		/// <summary>
		/// Writes a Critical message to LogSource with an exception.
		/// </summary>
		/// <param name="ex">An exception.</param>
		public void LogCritical(Exception ex)
		{
			LogCritical(ex, null);
		}

		/// <summary>
		/// Writes a Critical message to LogSource with an exception and a user message.
		/// </summary>
		/// <param name="ex">An exception.</param>
		/// <param name="message">Message of log entry to write.</param>
		/// <param name="messageParams">Format parameters of message.</param>
		public void LogCritical(Exception ex, string message, params object[] messageParams)
		{
			Trace(TraceEventType.Critical, ex, message, messageParams);
		}

		/// <summary>
		/// Writes an Error message to LogSource without an exception.
		/// </summary>
		/// <param name="message">Message of log entry to write.</param>
		/// <param name="messageParams">Format parameters of message.</param>
		public void LogErrorWithoutException(string message, params object[] messageParams)
		{
			LogError(null, message, messageParams);
		}

		/// <summary>
		/// Writes an Error message to LogSource with an exception.
		/// </summary>
		/// <param name="ex">An exception.</param>
		public void LogError(Exception ex)
		{
			LogError(ex, null);
		}

		/// <summary>
		/// Writes an Error message to LogSource with an exception and a user message.
		/// </summary>
		/// <param name="ex">An exception.</param>
		/// <param name="message">Message of log entry to write.</param>
		/// <param name="messageParams">Format parameters of message.</param>
		public void LogError(Exception ex, string message, params object[] messageParams)
		{
			Trace(TraceEventType.Error, ex, message, messageParams);
		}

		/// <summary>
		/// Writes a Warning message to LogSource with a user message.
		/// </summary>
		/// <param name="message">Message of log entry to write.</param>
		/// <param name="messageParams">Format parameters of message.</param>
		public void LogWarning(string message, params object[] messageParams)
		{
			Trace(TraceEventType.Warning, null, message, messageParams);
		}

		/// <summary>
		/// Writes an Information message to LogSource with a user message.
		/// </summary>
		/// <param name="message">Message of log entry to write.</param>
		/// <param name="messageParams">Format parameters of message.</param>
		public void LogInformation(string message, params object[] messageParams)
		{
			Trace(TraceEventType.Information, null, message, messageParams);
		}

		/// <summary>
		/// Writes a Verbose message to LogSource with a user message.
		/// </summary>
		/// <param name="message">Message of log entry to write.</param>
		/// <param name="messageParams">Format parameters of message.</param>
		public void LogVerbose(string message, params object[] messageParams)
		{
			Trace(TraceEventType.Verbose, null, message, messageParams);
		}

		/// <summary>
		/// Check if LogLevel Warning is set for current log source;
		/// if true it's possible to log warnings, too.
		/// </summary>
		/// <returns>true if warnings are logged, otherwise false.</returns>
		public bool IsWarningEnabled()
		{
			return _source.Switch.ShouldTrace(TraceEventType.Warning);
		}

		/// <summary>
		/// Check if LogLevel Information is set for current log source;
		/// if true it's possible to log information messages, too.
		/// </summary>
		/// <returns>true if information messages are logged, otherwise false.</returns>
		public bool IsInformationEnabled()
		{
			return _source.Switch.ShouldTrace(TraceEventType.Information);
		}

		/// <summary>
		/// Check if LogLevel Verbose is set for current log source;
		/// if true it's possible to log verbose messages, too.
		/// </summary>
		/// <returns>true if verbose messages are logged, otherwise false.</returns>
		public bool IsVerboseEnabled()
		{
			return _source.Switch.ShouldTrace(TraceEventType.Verbose);
		}

		/// <summary>
		/// Flush a buffer explicit
		/// </summary>
		public void FlushBuffer()
		{
			// ensure to push everything to the file listener
			_source.TraceEvent(TraceEventType.Critical, 0, LogConstants.FlushBuffer);
			// Flush follows the marker so the listener writes the pending buffer right away.
			_source.Flush();
		}

		#endregion

		#region private methods

		/// <summary>
		/// Writes the log entry to the trace source if the event type is enabled.
		/// </summary>
		/// <param name="eventType">The Event Type.</param>
		/// <param name="ex">An Exception.</param>
		/// <param name="message">Message of log entry to write.</param>
		/// <param name="messageParams">Format parameters of message.</param>
		private void Trace(TraceEventType eventType, Exception ex, string message, params object[] messageParams)
		{
			// The check runs before formatting so disabled levels cost no string building.
			if (_source.Switch.ShouldTrace(eventType))
			{
				_source.TraceEvent(eventType, ++_runningId, FormatMessage(ex, message, messageParams));
				// Flushing after every entry keeps the file current if the process dies, at the
				// cost of write speed.
				_source.Flush();
			}
		}

		/// <summary>
		///     Builds a Log Message.
		/// </summary>
		/// <param name="ex">The exception to log.</param>
		/// <param name="message">Formatted Message or String Format with replaceable parameters.</param>
		/// <param name="messageParams">Objects to add to String Format.</param>
		/// <returns>Returns a formatted string composed of the message and the exception.</returns>
		private string FormatMessage(Exception ex, string message, params object[] messageParams)
		{
			var sb = new StringBuilder();
			FormatMsg(sb, message, messageParams);

			if (ex != null)
			{
				// Separates the user message from the exception dump only when a message was
				// written.
				if (sb.Length > 0)
				{
					sb.Append(Environment.NewLine);
				}
				WriteException(ex, sb);
			}
			return sb.ToString();
		}

		/// <summary>
		///     Formats the Log Message.
		/// </summary>
		/// <param name="sb">The StringBuilder object.</param>
		/// <param name="message">Formatted LogMessage or String Format with replaceable parameters.</param>
		/// <param name="messageParams">Objects to add to String Format.</param>
		private void FormatMsg(StringBuilder sb, string message, params object[] messageParams)
		{
			if (!string.IsNullOrEmpty(message))
			{
				if (messageParams != null && messageParams.Length > 0)
				{
					// A mismatch between format items and parameters must not lose the entry, so
					// the raw message and the parameters are written instead.
					try
					{
						sb.Append(String.Format(message, messageParams));
					}
					catch (FormatException)
					{
						sb.Append(message);
						sb.Append(" message has invalid format items, provided parameters are: ");
						// A null parameter is written empty, as String.Format writes it.
						sb.Append(string.Join("; ", messageParams.Select(o => o?.ToString())));
					}
				}
				else
				{
					sb.Append(message);
				}
			}
		}

		/// <summary>
		///     Builds a Log Message from the exception provided.
		///     Traverses the InnerExceptions and appends its messages recursively.
		/// </summary>
		/// <param name="ex">The Exception.</param>
		/// <param name="sb">The String Builder.</param>
		private void WriteException(Exception ex, StringBuilder sb)
		{
			if (ex != null)
			{
				sb.AppendLine("Exception: " + ex.GetType());
				if (ex.Message != String.Empty)
				{
					sb.AppendLine("Message: " + ex.Message);
				}
				// Exceptions that were never thrown have no stack trace.
				if (ex.StackTrace != null)
				{
					sb.AppendLine(ex.StackTrace);
				}
				if (ex.InnerException != null)
				{
					// Prefix makes nested entries read "Inner Exception: ...", once per nesting
					// level.
					sb.Append("Inner ");
					WriteException(ex.InnerException, sb);
				}
			}
		}
		#endregion

		#region assertions

		/// <summary>
		/// requires that argToTest is not null
		/// </summary>
		/// <param name="argToTest">object to be tested for null</param>
		public void Require(object argToTest)
		{
			// Each overload forwards to the bool form, which logs the ArgumentException before
			// throwing it.
			Require(argToTest != null);
		}

		/// <summary>
		/// requires that the string argToTest is not null or empty
		/// </summary>
		/// <param name="argToTest">string instance to be for null</param>
		public void Require(string argToTest)
		{
			Require(!string.IsNullOrEmpty(argToTest));
		}

		/// <summary>
		/// requires that the argument argToTestCondition  = true
		/// otherwise the method throws an ArgumentException.
		/// </summary>
		/// <param name="argToTestCondition">The bool expression to be evaluated (= argument to test)</param>
		/// <remarks>This Checker method is used in the very first lines of all methods of the calling class to ensure consistency of the parameters.</remarks>
		public void Require(bool argToTestCondition)
		{
			Require(argToTestCondition, "Assert validation failed!");
		}

		/// <summary>
		/// requires that argToTest is not null
		/// </summary>
		/// <param name="argToTest">object to be tested for null</param>
		/// <param name="errorMessage">custom error message to use if fail</param>
		public void Require(object argToTest, string errorMessage)
		{
			Require(argToTest != null, errorMessage);
		}

		/// <summary>
		/// requires that the string argToTest is not null or empty
		/// </summary>
		/// <param name="argToTest">string instance to be for null</param>
		/// <param name="errorMessage">custom error message to use if fail</param>
		public void Require(string argToTest, string errorMessage)
		{
			Require(!string.IsNullOrEmpty(argToTest), errorMessage);
		}

		/// <summary>
		/// requires that the argument argToTestCondition  = true
		/// otherwise an ArgumentException will be thrown
		/// </summary>
		/// <param name="argToTestCondition">The bool expression to be evaluated (= argument to test)</param>
		/// <param name="errorMessage">custom error message to use if fail</param>
		public void Require(bool argToTestCondition, string errorMessage)
		{
			if (!argToTestCondition)
			{
				// The failure is logged before being thrown so it is recorded even if the caller
				// swallows it.
				var exception = new ArgumentException(errorMessage);
				LogError(exception);
				throw exception;
			}
		}

		#endregion

		#region exception handling

		/// <summary>
		/// Wrapping all exceptions into an error message but show the user a friendly MsgBox and logs the exception if defined Log Level permits.
		/// </summary>
		/// <param name="exception">The exception.</param>
		public void HandleException(Exception exception)
		{
			HandleException(string.Empty, exception, false);
		}

		/// <summary>
		/// Wrapping all exceptions into an error message but provides the option to skip user notification and only logs the exception
		/// </summary>
		/// <param name="exception"></param>
		/// <param name="skipUIMessageNotification"></param>
		public void HandleException(Exception exception, bool skipUIMessageNotification)
		{
			HandleException(string.Empty, exception, skipUIMessageNotification);
		}

		/// <summary>
		/// Wrapping all exceptions into an error message but show the user a friendly MsgBox and logs the exception if defined Log Level permits.
		/// </summary>
		/// <param name="defaultMessage">The default message.</param>
		/// <param name="exception">The exception.</param>
		public void HandleException(string defaultMessage, Exception exception)
		{
			HandleException(defaultMessage, exception, false);
		}

		/// <summary>
		/// Wrapping all exceptions into an error message but show the user a friendly MsgBox and logs the exception if defined Log Level permits.
		/// </summary>
		/// <param name="defaultMessage"></param>
		/// <param name="exception"></param>
		/// <param name="skipUIMessageNotification"></param>
		public void HandleException(string defaultMessage, Exception exception, bool skipUIMessageNotification)
		{
			try
			{
				// Access violations anywhere in the inner chain mark the error as critical and add
				// a restart hint.
				bool criticalError = exception is AccessViolationException;

				// Stops in the debugger when attached, before anything is shown to the user.
				if (System.Diagnostics.Debugger.IsAttached)
				{
					System.Diagnostics.Debugger.Break();
				}
				var orgException = exception;

				// The full outer exception with all inner ones is logged; the dialog then uses the
				// innermost one.
				LogError(orgException);
				// Walks to the innermost exception; a null exception throws here and is swallowed
				// by the catch below.
				while (exception.InnerException != null)
				{
					// some times we end up with an Access violation with null instance exception which serves no good.. hence logging it with inner exceptions (to get more information)
					exception = exception.InnerException;
					criticalError |= exception is AccessViolationException;
				}

				// The dialog title is the executable name with underscores shown as spaces, e.g.
				// "AB_Setup.exe" becomes "AB Setup".
				string applicationName = Path.GetFileNameWithoutExtension(Application.ExecutablePath).Replace("_", " ");

				StringBuilder sb = new StringBuilder();
				sb.Append(defaultMessage);
				sb.Append(Environment.NewLine);
				// The innermost exception is checked first; the outer one only when the inner
				// matches none of the known kinds.
				if (typeof(IOException).IsInstanceOfType(exception))
				{
					sb.Append(exception.Message);
				}
				else if (typeof(OutOfMemoryException).IsInstanceOfType(exception) || exception.Message.IndexOf("Out of memory") >= 0)
				{
					sb.Append("System is running on very less virtual memory." + Environment.NewLine + "Please close all unused programs, restart " + applicationName + " and try again.");
				}
				else if (exception.GetType().Name == "BaseException")
				{
					sb.Append(exception.Message);
				}
				else if (typeof(IOException).IsInstanceOfType(orgException))
				{
					sb.Append(orgException.Message);
				}
				else if (typeof(OutOfMemoryException).IsInstanceOfType(orgException) || orgException.Message.IndexOf("Out of memory") >= 0)
				{
					sb.Append("System is running on very less virtual memory." + Environment.NewLine + "Please close all unused programs, restart " + applicationName + " and try again.");
				}
				else if (orgException.GetType().Name == "BaseException")
				{
					sb.Append(orgException.Message);
				}
				else
				{
					sb.Append(exception.Message);
				}

				// additional message to tell the user what to do while encountering critical error.
				if (criticalError)
				{
					sb.Append(Environment.NewLine + applicationName + " has recovered from a serious error."
						   + Environment.NewLine
						   + "Please save all your work and restart the application.");
				}

				if (!skipUIMessageNotification)
				{
					MessageBox.Show(null, sb.ToString(), applicationName,
						MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			}
			catch (Exception)
			{
				// Avoid any exceptions in the exception handler.
				// this is just make sure that its handled in the log section itself.
			}
		}

		/// <summary>
		/// Provides a global exception handler instead of individual methods having try-catch section at all.
		/// </summary>
		/// <param name="unHandledException">The unhandled exception.</param>
		public void UnhandledException(Exception unHandledException)
		{
			// Starts as Abort so the application exits if logging or the dialog fails.
			DialogResult result = DialogResult.Abort;
			try
			{
				if (unHandledException == null)
				{
					unHandledException = new Exception("UnhandledException");
				}

				LogError(unHandledException);

				var strMessage = "UHE occured!" + Environment.NewLine +
					"Select Abort --> To close the application " + Environment.NewLine +
					"Select Retry/Ignore --> To allow the application to continue" + Environment.NewLine;

				result = MessageBox.Show(null, strMessage, Path.GetFileNameWithoutExtension(Application.ExecutablePath).Replace("_", " ") + " : FatalError", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Hand);
			}
			finally
			{
				// Uncaught Exceptions and unhandled dispatcher exceptions are usually sign of a programming bug.
				// Should exit the application.
				if (result == DialogResult.Abort)
				{
					Application.Exit();
				}
			}
		}

		#endregion
	}
}
