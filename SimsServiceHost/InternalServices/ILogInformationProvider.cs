using SimsServiceHost.Common.Services.Model;
using System.Collections.Generic;

namespace SimsServiceHost.InternalServices
{
    /// <summary>
    /// Provides a list of service host logs and their service specific supporting files.
    /// </summary>
    public interface ILogInformationProvider
    {
        /// <summary>
        /// Returns a collection of <see cref="PackageFqnWithDatesOfLogs"/> describing
        /// the available package logs eliglble for display in the service host UI.
        /// </summary>
        /// <returns>a collection of <see cref="PackageFqnWithDatesOfLogs"/> describing
        /// the available package logs eliglble for display in the service host UI.</returns>
        IEnumerable<PackageFqnWithDatesOfLogs> GetLogsForMenu();

        /// <summary>
        /// Retrieve the package logs for the specified fully qualified name and log date
        /// </summary>
        /// <param name="fullyQualifiedName">The fully qualified name of the package for
        /// whom the logs should be retrieved</param>
        /// <param name="logDate">The individual log date for whom the logs should be
        /// retrieved</param>
        /// <returns>Returns a collection of strings describing the individual log file entries 
        /// for the specified fully qualified name and log date</returns>
        IEnumerable<string> GetLog(string fullyQualifiedName, string logDate);
    }
}
