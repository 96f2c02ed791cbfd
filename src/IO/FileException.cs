/*
 * Defines an exception for failed file operations that, besides a message and an inner exception,
 * can carry a dictionary of further exceptions keyed by string.
 */
using System.Collections.Generic;
using System;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging.IO
{
    public class FileException : Exception
    {
        public FileException() { }

        public FileException(string message) : base(message) { }

        public FileException(string message, System.Exception innerException) : base(message, innerException) { }
        public FileException(string message, System.Exception inner, Dictionary<string, System.Exception> exceptions) : base(message, inner)
        {
            this.Exceptions = exceptions;
        }
        /// <summary>
        /// Stays null unless the four-argument constructor or a caller sets it.
        /// </summary>
        public Dictionary<string, Exception> Exceptions { get; set; }
    }
}
