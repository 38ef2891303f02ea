/*
 * Telemetry initializer that stamps each outgoing item with the machine name and the executing
 * assembly's file version as global properties.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;

namespace SimsServiceHost.ManagementConsole.Web.Telementry
{
    public class GlobalContextEnricher : ITelemetryInitializer
    {

        /// <summary>
        /// Runs for every telemetry item, and re-reads the file version on each call. A null item
        /// is skipped.
        /// </summary>
        public void Initialize(ITelemetry telemetry)
        {
            try
            {

                if (telemetry != null)
                {
                   
                    string hostVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;                  
                    Dictionary<String, String> myProperties = new Dictionary<String, String>();                   
                    myProperties.Add("SSMServerName", Convert.ToString(Environment.MachineName));
                    myProperties.Add("SSMHostVersion", Convert.ToString(hostVersion));                 
                    foreach (var prop in myProperties)
                    {
                        // FileVersion can be null when the assembly has no version resource. Such
                        // values are left out rather than written.
                        if (prop.Value != null )
                        {
                            telemetry.Context.GlobalProperties[prop.Key] = prop.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is written to the trace and then rethrown, so the caller still sees
                // the exception.
                Trace.WriteLine("#### GlobalContextEnricher failed: " + Convert.ToString(ex));
                throw;
            }
        }
    }
}
