using System;
using System.Diagnostics;
using System.Threading;

namespace SimsService.Utils
{
    public static class Wait
    {
        /// <summary>
        /// Checks the condition at once, then every pollingMs until it holds or timeoutMs has passed.
        /// </summary>
        public static bool Until(Func<bool> condition, int pollingMs = 500, int timeoutMs = 5000)
        {
            if (condition.Invoke())
                return true;
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(pollingMs);
                if (condition.Invoke())
                    return true;
            }
            return false;
        }
    }
}
