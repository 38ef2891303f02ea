/*
 * Gets and sets a school's Teacher App activation key, leaving storage to
 * ITeacherAppConfigurationProvider and logging failures through LogErrors. Setting reports storage
 * failures as a ValidationResult. Getting lets such failures propagate after logging.
 */
using System;
using System.Linq;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Packages.TeacherApp;
using SimsService.Shared.SDK;
using CuttingEdge.Conditions;
using System.Collections.Generic;

namespace SimsServiceHost.Services.Packages.TeacherAppServices.Implementation
{
    internal class TeacherAppServicesConfigurationService : ITeacherAppServicesConfigurationService
    {
        private readonly ILogger _logger;
        private readonly ITeacherAppConfigurationProvider _teacherAppConfigurationProvider;

        public const string ErrorReadingActivationKeyMessage = "Unable to read the Teacher App activation key";
        public const string ErrorWritingActivationKeyMessage = "Unable to write the Teacher App activation key";

        public TeacherAppServicesConfigurationService(ILogger logger, ITeacherAppConfigurationProvider teacherAppConfigurationProvider)
        {
            _logger = logger;
            _teacherAppConfigurationProvider = teacherAppConfigurationProvider;
        }

        public ValidationResult SetActivationKey(Guid schoolId, string activationKey)
        {
            return LogErrors(() =>
            {
                Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);
                // A whitespace-only key passes this check but fails the provider's
                // IsNotNullOrWhiteSpace check. The resulting ArgumentException is caught below and
                // returned as a validation error.
                Condition.Requires(activationKey, "activationKey").IsNotNullOrEmpty();
                
                // Any save failure, including an unknown school, is logged and returned as one
                // validation error. Only the two checks above ever reach LogErrors.
                try
                {
                    _teacherAppConfigurationProvider.SaveActivationKey(schoolId, activationKey);
                }
                catch (Exception ex)
                {
                    _logger.Error(ErrorWritingActivationKeyMessage, ex);
                    return new ValidationResult(new List<ValidationError>() { new ValidationError(ErrorWritingActivationKeyMessage) });
                }

                // An empty error list signals the key was saved.
                return new ValidationResult(Enumerable.Empty<ValidationError>());
            }, ErrorWritingActivationKeyMessage);
        }

        public string GetActivationKey(Guid schoolId)
        {
            return LogErrors(() =>
            {
                Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);

                // Returns string.Empty when the school or its key is absent. Other failures are
                // logged with ErrorReadingActivationKeyMessage and rethrown.
                return _teacherAppConfigurationProvider.GetActivationKey(schoolId);
            }, ErrorReadingActivationKeyMessage);
        }

        /// <summary>
        /// Logs any exception from function with messageValidation, then rethrows it unchanged with
        /// a bare throw, which keeps its original stack trace.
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
