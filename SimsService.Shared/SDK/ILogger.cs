/*
 * Logging contract with one method per severity, matching the LogLevel values. Each method takes
 * either a message alone or a message with an exception.
 */
using System;

namespace SimsService.Shared.SDK
{
    public interface ILogger
    {
        void Debug(string message);
        void Debug(string message, Exception exception);

        void Information(string message);
        void Information(string message, Exception exception);

        void Warning(string message);
        void Warning(string message, Exception exception);

        void Error(string message);
        void Error(string message, Exception exception);
    }
}
