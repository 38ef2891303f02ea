namespace SimsServiceHost.InternalServices.Implementaton
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;

    using CuttingEdge.Conditions;

    using SimsService.Shared.Implementation;
    using SimsService.Shared.SDK;

    using SimsServiceHost.Common;

    /// <summary>
    /// Provides the SIMS database versions of SIMS installations.
    /// </summary>
    internal class SimsInstallationVersionProvider : ISimsInstallationVersionProvider
    {
        private readonly IConnectionStringFactory _connectionStringFactory;
        private readonly ILogger _logger;

        private readonly ISimsDataProvider _simsDataProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimsInstallationVersionProvider" /> class.
        /// </summary>
        /// <param name="connectionStringFactory">Connection String Factory</param>
        /// <param name="logger">Logger</param>
        /// <param name="simsDataProvider">The SIMS Data Provider - used to get version info from SIMS database</param>
        public SimsInstallationVersionProvider(IConnectionStringFactory connectionStringFactory, 
                                               ILogger logger,
                                               ISimsDataProvider simsDataProvider)
        {
            Condition.Requires(connectionStringFactory, "connectionStringFactory").IsNotNull();
            Condition.Requires(logger, "logger").IsNotNull();
            Condition.Requires(simsDataProvider, "simsDataProvider").IsNotNull();

            this._connectionStringFactory = connectionStringFactory;
            this._logger = logger;
            this._simsDataProvider = simsDataProvider;
        }
        

        /// <summary>
        /// Get SIMS Installation Versions from a TransparentProxy enabled instance or from SimsInstallation
        /// </summary>
        /// <param name="simsInstallations">SIMS Installations.</param>
        /// <returns>SIMS Installation Versions</returns>
        IEnumerable<Common.Version> ISimsInstallationVersionProvider.GetSimsInstallationsVersions(IEnumerable<SimsInstallation> simsInstallations)
        {
            // A null sequence throws. An empty one yields an empty result.
            Condition.Requires(simsInstallations, "simsInstallations").IsNotNull();

            var result = new List<Common.Version>();

            // Each installation is handled on its own. A failing one is logged and skipped, so the
            // result can be shorter than the input and its entries need not line up with it by
            // position.
            foreach (var simsInstallation in simsInstallations)
            {
                try
                {
                    // A new connection is opened for each installation and disposed before the
                    // next, even when GetVersion throws.
                    using (var connection = new SqlConnection(this._connectionStringFactory.GetConnectionString(simsInstallation)))
                    {
                        connection.Open();
                        var version = this._simsDataProvider.GetVersion(connection);
                        result.Add(version);
                    }
                }
                catch (Exception ex)
                {
                    // The school name identifies which installation failed, since the exception
                    // itself does not say.
                    this._logger.Error($"School '{simsInstallation.SchoolName}' - checking for SIMS database version failed", ex);
                }
            }

            // The list is wrapped read-only, so callers cannot add to or change it.
            return result.AsReadOnly(); 
        }
    }
}
