/*
 * Reads and writes a school's partner HRP client settings through IHrpClientSettingsProvider. Each
 * call runs inside LogErrors, which logs a failure with a context message and then rethrows it.
 * Reads return the provider's result as it is, and log at debug level when a school has none.
 * Writes turn any provider exception into a ValidationResult holding one error instead of
 * throwing, so only the argument checks can escape SetHrpClientSettings.
 */
using System;
using System.Linq;
using SimsService.Shared.SDK;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Packages.PartnerHrpClient;
using System.Collections.Generic;

namespace SimsServiceHost.Services.Packages.PartnerHrpClient.Implementation
{
    internal class HrpClientConfigurationService : IHrpClientConfigurationService
    {
        private readonly ILogger _logger;
        private readonly IHrpClientSettingsProvider _hrpSettingsProvider;

        private const string ErrorSavingHrpClientSettings = "Unable to set hrp client settings in settings.xml";
        private const string ErrorReadingHrpClientSettings = "Error reading Partner HRP client settings for school - {0}";

        public const string SettingsDonotExist = "Hrp client settings does not exists for school - {0}";

        /// <summary>
        /// Both dependencies are checked here, so the methods below never need a null test on them.
        /// </summary>
        public HrpClientConfigurationService(ILogger logger, IHrpClientSettingsProvider hrpSettingsProvider)
        {
            Condition.Requires(logger, "logger").IsNotNull();
            Condition.Requires(hrpSettingsProvider, "hrpSettingsProvider").IsNotNull();

            _logger = logger;
            _hrpSettingsProvider = hrpSettingsProvider;
        }

        HrpClientSetting IHrpClientConfigurationService.GetHrpClientSettings(Guid schoolId)
        {
            // Provider exceptions are logged with the school-specific read message and rethrown to
            // the caller. One example is Single failing when no School element has this uid.
            return LogErrors(() =>
            {
                Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);

                var hrpClientSettings = _hrpSettingsProvider.GetHrpSettings(schoolId);
                // A null result means the school has no stored settings, or only an empty element.
                // This is logged for diagnosis but still returned as null rather than treated as
                // an error.
                if(hrpClientSettings == null)
                {
                    _logger.Debug(string.Format(SettingsDonotExist, schoolId.ToString()));
                }
                
                return hrpClientSettings;
            }, string.Format(ErrorReadingHrpClientSettings, schoolId));
            
        }

        ValidationResult IHrpClientConfigurationService.SetHrpClientSettings(Guid schoolId, HrpClientSetting hrpClientSetting)
        {
            return LogErrors(() =>
            {
                Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);
                Condition.Requires(hrpClientSetting, "hrpClientSetting").IsNotNull();

                // Catching here means a failed save reaches the caller as a validation error
                // rather than an exception. LogErrors then only sees failures of the two
                // precondition checks above.
                try
                {
                    _hrpSettingsProvider.SetHrpSettings(schoolId, hrpClientSetting);
                }
                catch (Exception ex)
                {
                    _logger.Error(ErrorSavingHrpClientSettings, ex);
                    return new ValidationResult(new List<ValidationError>(){ new ValidationError(ErrorSavingHrpClientSettings) });
                }

                // An empty error list signals a successful save.
                return new ValidationResult(Enumerable.Empty<ValidationError>());
            }, ErrorSavingHrpClientSettings);
        }

        /// <summary>
        /// Runs function and returns its result. Any exception is logged with messageValidation and
        /// rethrown with a bare throw, which keeps the original stack trace.
        /// </summary>
        private T LogErrors<T>(Func<T> function, string messageValidation)
        {
            try
            {
                return function.Invoke();
            }
            catch (Exception ex)
            {
                _logger.Error(messageValidation, ex);
                throw;
            }
        }

    }
}
