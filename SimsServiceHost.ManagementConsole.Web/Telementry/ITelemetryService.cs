/*
 * Interface for Application Insights telemetry: request operations are started by name or from a
 * prepared RequestTelemetry, and the returned holder is what StopOperation takes.
 */
namespace SimsServiceHost.ManagementConsole.Web.Telementry
{
    using Microsoft.ApplicationInsights.DataContracts;
    using Microsoft.ApplicationInsights.Extensibility;    
    using SimsServiceHost.ManagementConsole.Web.Models.Configuration.Multiview;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// azure telemetry service interface
    /// </summary>
    public interface ITelemetryService
    {
        IOperationHolder<RequestTelemetry> StartOperation(string operationName);

        IOperationHolder<RequestTelemetry> StartOperation(RequestTelemetry requestTelemetry);

        void StopOperation(IOperationHolder<RequestTelemetry> operation);

        /// <summary>
        /// Properties carry string values and metrics carry numbers; the overload below omits
        /// metrics.
        /// </summary>
        void TrackEvent(string eventName, Dictionary<string, string> properties, Dictionary<string, double> metrics);
        
        void TrackEvent(string eventName, Dictionary<string, string> properties);

        /// <summary>
        /// Records a dependency call with its start time, duration and whether it succeeded.
        /// </summary>
        void TrackDependency(string dependencyTypeName, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, bool success);        
    }
}
