/*
 * Implements ITelemetryService by passing every call straight to one Application Insights
 * TelemetryClient, which is supplied through the constructor. Operations are started as
 * RequestTelemetry. Each holder from StartOperation should be passed to StopOperation to complete
 * and send it.
 */
using System;
using System.Collections.Generic;

using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;


namespace SimsServiceHost.ManagementConsole.Web.Telementry
{
    public class TelemetryService : ITelemetryService
    {
        private readonly TelemetryClient telemetryClient;

        public TelemetryService(TelemetryClient telemetryClient)
        {
            this.telemetryClient = telemetryClient;
        }

        /// <summary>
        /// Creates a new request operation with this name and makes it the current operation
        /// context.
        /// </summary>
        public IOperationHolder<RequestTelemetry> StartOperation(string operationName)
        {
            return telemetryClient.StartOperation<RequestTelemetry>(operationName);
        }

        /// <summary>
        /// Starts an operation from a request object already prepared by the caller, for example
        /// with ids or timestamps set.
        /// </summary>
        public IOperationHolder<RequestTelemetry> StartOperation(RequestTelemetry requestTelemetry)
        {
            return telemetryClient.StartOperation(requestTelemetry);
        }

        /// <summary>
        /// Ends the operation begun by StartOperation and sends its request telemetry.
        /// </summary>
        public void StopOperation(IOperationHolder<RequestTelemetry> operation)
        {
            telemetryClient.StopOperation(operation);
        }

        /// <summary>
        /// Sends a named event with string properties and numeric metrics.
        /// </summary>
        public void TrackEvent(string eventName, Dictionary<String, String> properties, Dictionary<String, Double> metrics)
        {
            telemetryClient.TrackEvent(eventName, properties, metrics);
        }

        public void TrackEvent(string eventName, Dictionary<String, String> properties)
        {
            telemetryClient.TrackEvent(eventName, properties);
        }

        /// <summary>
        /// Records a call to an external dependency. The caller supplies the start time and
        /// duration, so they are not measured here.
        /// </summary>
        public void TrackDependency(string dependencyTypeName, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, bool success)
        {
            telemetryClient.TrackDependency(dependencyTypeName, dependencyName, data, startTime, duration, success);
        }      
    }
}
