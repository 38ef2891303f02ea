/*
 * Passes the log packages, each with its log dates, to the logs view.
 */
using System.Collections.Generic;
using SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.ManagementConsole.Web.Models.Logs
{
    public class LogsViewModel
    {
        /// <summary>
        /// This is a public field, not a property.
        /// </summary>
        public IEnumerable<PackageFqnWithDatesOfLogs> PackageFqnsWithDatesOfLogs;
    }
}
