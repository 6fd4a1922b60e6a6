/*
 * Defines the exception Ftp throws for connection and command failures, and the event arguments
 * carrying a caught exception to OnError and OnKeepAliveFailed.
 */
using System;

namespace SolleRa.Ftp
{
    public class FtpException : Exception
    {
        public FtpException(string message) : base(message) { }
        public FtpException(string message, Exception innerException) : base(message, innerException) { }
    }



    public class FtpErrorEventArgs : EventArgs
    {
        public Exception Exception { get; }
        public FtpErrorEventArgs(Exception exception) { Exception = exception ?? throw new ArgumentNullException(nameof(exception)); }
    }
}
