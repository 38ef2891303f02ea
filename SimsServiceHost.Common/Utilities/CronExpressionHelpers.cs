/*
 * Builds and reads daily cron expressions of the fixed form '0 mm hh 1/1 * ? *'. Here mm and hh
 * are two-digit minute and hour fields at fixed character positions.
 */
using System;

namespace SimsServiceHost.Common.Utilities
{
    public static class CronExpressionHelpers
    {
        private const string DailyCronExpression = "0 {1} {0} 1/1 * ? *";
        public const string InvalidCronExpressionExceptionMessage = "The cron expression {0} is invalid, expected format is - '0 [mm] [hh] 1/1 * ? *'";

        /// <summary>
        /// Out-of-range parts fall back to 0, so (7, 30) gives '0 30 07 1/1 * ? *' while (25, 30)
        /// gives '0 30 00 1/1 * ? *'. The format string places the minute before the hour.
        /// </summary>
        private static string ConvertToDailyCronExpression(int hours, int mins)
        {
            var hour = 0;
            var min = 0;
            if (0 <= hours && hours <= 23)
            {
                hour = hours;
            }
            if (0 <= mins && mins <= 59)
            {
                min = mins;
            }

            return string.Format(DailyCronExpression, hour.ToString("00"), min.ToString("00"));
        }

        public static int ConvertToDailyHourPartFromCronExpression(string cronExpression)
        {
            try
            {
                // Characters 5 and 6 hold the hour: in '0 30 07 1/1 * ? *' they read '07', giving
                // 7. A parsed value outside 0 to 23 returns 0 rather than throwing.
                var hour = Convert.ToInt32(cronExpression.Substring(5, 2));

                if (0 <= hour && hour <= 23)
                {
                    return hour;
                }
            }
            catch (FormatException ex)
            {
                throw new FormatException(string.Format(InvalidCronExpressionExceptionMessage, cronExpression), ex);
            }

            return 0;
        }

        public static int ConvertToDailyMinutePartFromCronExpression(string cronExpression)
        {
            try
            {
                // Characters 2 and 3 hold the minute, '30' in the same example. Only a
                // FormatException is rewrapped with the expected-format message.
                var minute = Convert.ToInt32(cronExpression.Substring(2, 2));

                if (0 <= minute && minute <= 59)
                {
                    return minute;
                }
            }
            catch (FormatException ex)
            {
                throw new FormatException(string.Format(InvalidCronExpressionExceptionMessage, cronExpression), ex);
            }

            return 0;
        }
    }
}
