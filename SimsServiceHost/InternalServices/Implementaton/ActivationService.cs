namespace SimsServiceHost.InternalServices.Implementaton
{
    using CuttingEdge.Conditions;

    using SimsService.Shared.SDK;

    using SimsServiceHost.Common.Configuration.Interfaces;

    /// <summary>
    /// Provides access to trigger reinstankiation based on configuration
    /// </summary>
    internal class ActivationService : IActivationService
    {
        private readonly IConfigurationSettings _configurationSettings;
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="configurationSettings">Configuration Settings</param>
        /// <param name="logger">Logger</param>
        public ActivationService(IConfigurationSettings configurationSettings,
                                 ILogger logger)
        {
            this._configurationSettings = configurationSettings;
            this._logger = logger;
        }

        /// <summary>
        /// Check whether specified package should be activated
        /// </summary>
        /// <param name="fullyQualifiedName">Fully Qualified Name</param>
        /// <returns>true if package should be activated, false otherwise</returns>
        public bool IsActive(string fullyQualifiedName)
        {
            // A null, empty or whitespace name throws before any decision is made.
            Condition.Requires(fullyQualifiedName, "fullyQualifiedName").IsNotNullOrWhiteSpace();

            // Every name that passes the check is reported as active. Settings and logger are not
            // consulted here.
            return true;
        }
    }
}
