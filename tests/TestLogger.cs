/*
 * This logger discards everything except errors, which it collects as strings; the exception
 * overload appends ": " and the exception's message.
 */
using System;
using System.Collections.Generic;
using SimsService.Shared.SDK;

namespace SimsServicesManager.Tests
{
    internal class TestLogger : ILogger
    {
        public readonly List<string> Errors = new List<string>();
        public void Debug(string message) { }
        public void Debug(string message, Exception exception) { }
        public void Information(string message) { }
        public void Information(string message, Exception exception) { }
        public void Warning(string message) { }
        public void Warning(string message, Exception exception) { }
        public void Error(string message) { Errors.Add(message); }
        public void Error(string message, Exception exception) { Errors.Add(message + ": " + exception.Message); }
    }
}
