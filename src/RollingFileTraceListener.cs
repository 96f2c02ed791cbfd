/*
 * A TraceListener that formats trace events into fixed-width text lines and hands them to the
 * shared RollingFileLogger for its suffix, so every listener with the same suffix writes to the
 * same file. If the listener has a Filter, it is checked before any formatting. A TraceEvent whose
 * message equals the flush marker in LogConstants is not written; it makes the logger flush its
 * buffer instead.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Threading;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging
{
    public class RollingFileTraceListener : TraceListener
    {
        /// <summary>
        /// Shared through GetInstance with every other listener that has the same suffix.
        /// </summary>
        private RollingFileLogger _logger;

        /// <summary>
        /// Uses the empty suffix, the same logger that a named listener gets when given a null
        /// suffix.
        /// </summary>
        public RollingFileTraceListener()
        {
            CreateLogger("");
        }

        public RollingFileTraceListener(string name, string suffix)
            : base(name)
        {
            // Without a suffix, a listener logs like the one made from configuration.
            CreateLogger(suffix ?? "");
        }

        private void CreateLogger(string suffix)
        {
            _logger = RollingFileLogger.GetInstance(suffix);
        }

        public string LogFilePath => _logger?.LogFilePath;

        /// <summary>
        /// Write doesn't continue the current line: like WriteLine, it hands the logger a whole
        /// line.
        /// </summary>
        public override void Write(string message)
        {
            _logger.WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            _logger.WriteLine(message);
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            // The data is passed as the single data object, so a filter can check its value.
            if (this.Filter != null && !this.Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null))
                return;

            // A null data object is written as the text "null".
            WriteLine(Format(eventCache, source, eventType, data != null ? data.ToString() : "null"));
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            if (this.Filter != null && !this.Filter.ShouldTrace(eventCache, source, eventType, id, null, null, null, data))
                return;

            // Example: data {1, null, "x"} becomes "1, , x", because a null element keeps its
            // separator but adds no text.
            var invariantData = new StringBuilder();
            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if (i != 0) invariantData.Append(", ");
                    if (data[i] != null) invariantData.Append(data[i].ToString());
                }
            }

            WriteLine(Format(eventCache, source, eventType, invariantData.ToString()));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // The flush marker is checked before the filter, so a filter can't block a flush, and
            // the marker itself is never written.
            if (message == LogConstants.FlushBuffer)
            {
                _logger.FlushBuffer(1000);
                return;
            }

            if (this.Filter != null && !this.Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
                return;

            WriteLine(Format(eventCache, source, eventType, message));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {

            // The filter receives the format and the args before they are formatted.
            if (this.Filter != null && !this.Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
                return;

            WriteLine(Format(eventCache, source, eventType, FormatMsg(format, args)));
        }

        public override void Fail(string message, string detailMessage)
        {
            var msg = new StringBuilder();
            msg.Append(message);

            if (detailMessage != null)
            {
                msg.Append(" ");
                msg.Append(detailMessage);
            }

            // Builds the same column layout as Format from the current time, process and thread,
            // since Fail gets no event cache. The type is always Error, and the source column
            // reads TraceListenerFail.
            WriteLine(string.Format("{0} {1} {2} {3} {4} {5}", DateTime.Now.ToString(LogConstants.TimeStampPattern), Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture).PadLeft(LogConstants.ProcessIdWidth), Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture).PadLeft(LogConstants.ThreadIdWidth), TraceEventType.Error.ToString().PadRight(LogConstants.EventTypeIdWidth), "TraceListenerFail".PadRight(LogConstants.SourceWidth), msg.ToString()));
        }

        /// <summary>
        /// Formats the message with the given message params. Takes
        /// care of any <see cref="FormatException"/> which might be thrown
        /// and appends the params to the message with an error note afterwards.
        /// </summary>
        /// <param name="message">Message to be displayed.</param>
        /// <param name="messageParams">Parameters to be inserted into message.</param>
        /// <returns>
        /// Original message combined with its message params (if no <see cref="FormatException"/> 
        /// was thrown),
        /// otherwise original message with its un-formatted params and an error note.
        /// </returns>
        private string FormatMsg(string message, params object[] messageParams)
        {
            var msg = new StringBuilder();
            // A null or empty message yields an empty string, even when params are given.
            if (!string.IsNullOrEmpty(message))
            {
                if (messageParams != null && messageParams.Length > 0)
                {
                    try
                    {
                        // Example: "Copied {0} of {1}" with 3 and 5 gives "Copied 3 of 5". "{2}"
                        // with only two params throws a FormatException and takes the fallback.
                        msg.Append(string.Format(message, messageParams));
                    }
                    catch (FormatException)
                    {
                        // Note: this will be added to the trace, so keep it in English; no localisation required...
                        msg.Append(message);
                        msg.Append(
                            " message has invalid format items, provided parameters are: ");
                        // A null argument is written empty, as string.Format writes it.
                        msg.Append(
                            string.Join("; ", messageParams.Select(o => o?.ToString())));
                    }
                }
                else
                {
                    msg.Append(message);
                }
            }

            return msg.ToString();
        }

        private string Format(TraceEventCache eventCache, string source, TraceEventType eventType, string message)
        {
            // The columns are the local timestamp, the process id and thread id aligned right, the
            // event type and source aligned left to their widths, and then the message. Padding
            // never truncates, so a longer value pushes the later columns to the right.
            return
                $"{eventCache.DateTime.ToLocalTime().ToString(LogConstants.TimeStampPattern)} {eventCache.ProcessId.ToString(CultureInfo.InvariantCulture).PadLeft(LogConstants.ProcessIdWidth)} {eventCache.ThreadId.PadLeft(LogConstants.ThreadIdWidth)} {eventType.ToString().PadRight(LogConstants.EventTypeIdWidth)} {source.PadRight(LogConstants.SourceWidth)} {message}";

        }
    }
}
