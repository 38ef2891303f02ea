namespace SimsServiceHost.InternalServices.Implementaton
{
    using System;
    using System.Diagnostics;

    using SimsService.Shared.SDK;

    /// <summary>
    /// Trace logger.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Reviewed. Suppression is OK here.")]
    internal class TraceLogger : MarshalByRefObject, ILogger
    {
        /// <summary>
        /// Verbose-level logging of debug-specific data.
        /// </summary>
        /// <param name="message">Contextual message</param>
        public void Debug(string message)
        {
            Trace.TraceInformation(message);
        }

        /// <summary>
        /// Logging and/or forwarding to console.
        /// </summary>
        /// <param name="message">Log message</param>
        /// <param name="exception">Exception</param>
        public void Debug(string message, Exception exception)
        {
            // The exception is dropped here and in the Warning and Information overloads. Only
            // Error(message, exception) writes it.
            Trace.TraceInformation(message);
        }

        /// <summary>
        /// Warning-level logging for supportability troubleshooting.
        /// </summary>
        /// <param name="message">Contextual message</param>
        /// <param name="exception">Contextual exception</param>
        public void Warning(string message, Exception exception)
        {
            Trace.TraceWarning(message);
        }

        /// <summary>
        /// Error-level logging of exception data.
        /// </summary>
        /// <param name="message">Contextual message</param>
        public void Error(string message)
        {
            Trace.TraceError(message);
        }

        /// <summary>
        /// Error-level logging of exception data.
        /// </summary>
        /// <param name="message">Log message</param>
        /// <param name="exception">Exception</param>
        public void Error(string message, Exception exception)
        {
            // The exception's ToString, with its type, message and stack trace, goes on the line
            // after the message.
            Trace.TraceError(message + Environment.NewLine + exception);
        }

        /// <summary>
        /// Information-level logging for supportability troubleshooting.
        /// </summary>
        /// <param name="message">Contextual message</param>
        public void Information(string message)
        {
            Trace.TraceInformation(message);
        }

        /// <summary>
        /// Information-level logging for supportability troubleshooting.
        /// </summary>
        /// <param name="message">Contextual message</param>
        /// <param name="exception">Contextual exception</param>
        public void Information(string message, Exception exception)
        {
            Trace.TraceInformation(message);
        }

        /// <summary>
        /// Warning-level logging for supportability troubleshooting.
        /// </summary>
        /// <param name="message">Contextual message</param>
        public void Warning(string message)
        {
            Trace.TraceWarning(message);
        }
    }
}
