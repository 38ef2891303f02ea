/*
 * HTML helper extensions for views: one marks navigation links as "active" by comparing route
 * values, and two build local URLs for the web configuration interface and its message hub. The
 * URL helpers resolve ISubServiceManager through DependencyResolver on every call, so a resolver
 * must be configured before any view uses them.
 */
using System.Web.Mvc;
using SimsServiceHost.Common.Services;

namespace SimsServiceHost.ManagementConsole.Web.Helpers
{
    public static class MvcHelpers
    {
        /// <summary>
        /// Null or empty arguments fall back to the current route value, so they always match. On
        /// Home/Index, IsSelected("Home") returns "active" and IsSelected("Home", "Logs") returns
        /// empty. The == comparison is case-sensitive.
        /// </summary>
        public static string IsSelected(this HtmlHelper html, string controller = null, string action = null)
        {
            var currentAction = (string)html.ViewContext.RouteData.Values["action"];
            var currentController = (string)html.ViewContext.RouteData.Values["controller"];

            if (string.IsNullOrEmpty(controller))
            {
                controller = currentController;
            }

            if (string.IsNullOrEmpty(action))
            {
                action = currentAction;
            }

            return controller == currentController && action == currentAction ? "active" : string.Empty;
        }

        public static string GetConfigurationUrl(this HtmlHelper html)
        {
            ISubServiceManager subServiceManager = DependencyResolver.Current.GetService<ISubServiceManager>();
            return $"http://localhost:{subServiceManager.GetWebConfigurationInterfacePort()}";
        }

        public static string GetMessageHubConnectionUrl(this HtmlHelper html)
        {
            ISubServiceManager subServiceManager = DependencyResolver.Current.GetService<ISubServiceManager>();
            // Same base URL as GetConfigurationUrl, followed by the hub name and "/signalr".
            return $"http://localhost:{subServiceManager.GetWebConfigurationInterfacePort()}/{subServiceManager.GetMessageHubName()}/signalr";
        }
    }
}
