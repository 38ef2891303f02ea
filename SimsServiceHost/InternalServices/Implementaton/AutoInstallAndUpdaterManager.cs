/*
 * Runs the package install and update on a daily schedule, using a one-shot timer that is re-armed
 * after each run. Start replaces any existing timer with one due at the next occurrence of the
 * configured hour and minute. When the timer fires, the callback runs the update. It then sets a
 * fresh delay from the current settings, under the same lock that Stop uses.
 */
using System;
using System.Threading;
using CuttingEdge.Conditions;
using SimsService.Shared.SDK;
using SimsServiceHost.Packages.Managment.Interfaces;

namespace SimsServiceHost.InternalServices.Implementaton
{
    /// <summary>
    /// Runs the automatic install and update of packages once a day, at the hour and minute kept in Settings.xml.
    /// Registered as a singleton: the schedule saved from the console restarts the host's timer.
    /// </summary>
    internal class AutoInstallAndUpdaterManager : IAutoInstallAndUpdaterManager
    {
        private readonly IAutoInstallAndUpdater _autoInstallAndUpdater;
        private readonly IPackageAutoInstallAndUpdateProvider _packageAutoInstallAndUpdateProvider;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly ILogger _logger;
        private readonly object _sync = new object();
        private Timer _timer;

        public AutoInstallAndUpdaterManager(IAutoInstallAndUpdater autoInstallAndUpdater,
            IPackageAutoInstallAndUpdateProvider packageAutoInstallAndUpdateProvider,
            IDateTimeProvider dateTimeProvider, ILogger logger)
        {
            Condition.Requires(autoInstallAndUpdater, "autoInstallAndUpdater").IsNotNull();
            Condition.Requires(packageAutoInstallAndUpdateProvider, "packageAutoInstallAndUpdateProvider").IsNotNull();
            Condition.Requires(dateTimeProvider, "dateTimeProvider").IsNotNull();
            Condition.Requires(logger, "logger").IsNotNull();

            _autoInstallAndUpdater = autoInstallAndUpdater;
            _packageAutoInstallAndUpdateProvider = packageAutoInstallAndUpdateProvider;
            _dateTimeProvider = dateTimeProvider;
            _logger = logger;
        }

        public void Start(IHost host)
        {
            lock (_sync)
            {
                // Monitor locks are re-entrant, so this nested Stop does not block under the held
                // lock. It disposes any earlier timer, so two schedules never run side by side.
                Stop();
                _timer = new Timer(_ =>
                {
                    AutoInstallOrUpdateOnScheduledTime(host);
                    lock (_sync)
                    {
                        // If Stop ran during the update, _timer is null and no further run is
                        // scheduled. Recomputing the delay here picks up any changed hour or
                        // minute.
                        _timer?.Change(DueTime(), Timeout.InfiniteTimeSpan);
                    }
                }, null, DueTime(), Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void AutoInstallOrUpdateOnScheduledTime(IHost host)
        {
            try
            {
                _logger.Information("Scheduled package install and update started");
                _autoInstallAndUpdater.AutoInstallAndUpdate(host);
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the timer callback still goes on to re-arm for
                // the next run.
                _logger.Error("Scheduled package install and update failed", ex);
            }
        }

        private TimeSpan DueTime()
        {
            var settings = _packageAutoInstallAndUpdateProvider.Get();
            var now = _dateTimeProvider.Now();
            // Example: hour 2 and minute 30 at 14:00 give today 02:30, which is not after now. So
            // next becomes tomorrow 02:30, a delay of 12h30m. At exactly 02:30 the <= also moves
            // it to tomorrow.
            var next = now.Date.AddHours(settings.UpdatesAtHour).AddMinutes(settings.UpdatesAtMinutes);
            if (next <= now)
            {
                next = next.AddDays(1);
            }

            return next - now;
        }
    }
}
