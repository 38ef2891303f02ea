/*
 * Appends timestamped lines to a fixed text file in the temp folder. Every overload ends in
 * Write(string), and the file is created on the first write.
 */
using System;
using System.IO;

namespace SimsServiceHost.Installers.CustomAction 
{
    public class Logger
    {
        public static readonly string FileLocation = Path.Combine(Path.GetTempPath(), "SSMCustomActionLogs.txt");

        public static void Write(string log)
        {
            File.AppendAllText(FileLocation, GetFormatedLog(log));
        }

        public static void Write(string log, Exception exception)
        {
            Write($"{log} - {exception}");
        }

        public static void Write(Exception exception)
        {
            Write($"{exception.ToString()}");
        }

        private static string GetFormatedLog(string log)
        {
            // Uses local time, and the newline puts each entry on its own line.
            return $"{DateTime.Now}- {log}{Environment.NewLine}"; 
        }
    }
}
