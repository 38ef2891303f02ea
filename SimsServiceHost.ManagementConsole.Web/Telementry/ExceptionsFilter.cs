/*
 * Application Insights telemetry processor that forwards only event telemetry to the next
 * processor in the chain. It drops every other item.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;


namespace SimsServiceHost.ManagementConsole.Web.Telementry
{
    public class ExceptionsFilter : ITelemetryProcessor
    {

        private ITelemetryProcessor Next { get; set; }

        public ExceptionsFilter(ITelemetryProcessor next)
        {
            Next = next;
        }

        public void Process(ITelemetry item)
        {
            // The match is on the exact runtime type name, so requests, exceptions, traces and any
            // subclass with another name stop here.
            if(item.GetType().Name != "EventTelemetry")
            {
                return;
            }

            Next.Process(item);
        }
    }
}
