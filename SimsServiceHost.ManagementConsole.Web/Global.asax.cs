/*
 * Starts the management console. It registers the MVC routes, fills a Unity container through the
 * Bootstrapper with the configured data store location, and adds a telemetry service. Only after
 * that does it hand the container to MVC as its dependency resolver, so controllers resolve from
 * the complete registrations.
 */
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using SimsServiceHost.Common;
using SimsServiceHost.ManagementConsole.Web.Telementry;
using Unity;

namespace SimsServiceHost.ManagementConsole.Web
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RegisterRoutes(RouteTable.Routes);

            var container = new UnityContainer();
            Bootstrapper.RegisterDependencies(container, ConfigurationManager.AppSettings["dataStoreLocation"]);

            var telemetryConfiguration = TelemetryConfiguration.CreateDefault();
            telemetryConfiguration.TelemetryInitializers.Add(new GlobalContextEnricher());
            // Build puts the chain in place, so each telemetry item passes through
            // ExceptionsFilter before the client sends it.
            telemetryConfiguration.TelemetryProcessorChainBuilder.Use(next => new ExceptionsFilter(next)).Build();
            container.RegisterInstance<ITelemetryService>(new TelemetryService(new TelemetryClient(telemetryConfiguration)));

            DependencyResolver.SetResolver(new UnityDependencyResolver(container));
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // "/" maps to Home/Index, and "/Packages/Edit/5" maps to controller Packages, action
            // Edit and id 5.
            routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
