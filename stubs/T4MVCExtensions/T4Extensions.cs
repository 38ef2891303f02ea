// Stand-in for the T4MVC runtime helpers (the T4MVCExtensions library), which are not available here.
// Holds only what the console's T4MVC code calls: the action-result carrier interface, its
// initialisation and lookup, the route-value helper and the timestamp helper.
using System;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;

namespace System.Web.Mvc
{
    /// <summary>
    /// Declares a carrier for controller, action, protocol and route values, with helpers to fill
    /// it, cast an action result to it, set a route value, and turn a file's last write time into a
    /// query suffix.
    /// </summary>
    public interface IT4MVCActionResult
    {
        string Action { get; set; }

        string Controller { get; set; }

        string Protocol { get; set; }

        RouteValueDictionary RouteValueDictionary { get; set; }
    }

    public static class T4Extensions
    {
        public static void InitMVCT4Result(this IT4MVCActionResult result, string area, string controller, string action, string protocol = null)
        {
            result.Controller = controller;
            result.Action = action;
            result.Protocol = protocol;
            result.RouteValueDictionary = new RouteValueDictionary();
            result.RouteValueDictionary.Add("Area", area ?? string.Empty);
            result.RouteValueDictionary.Add("Controller", controller);
            result.RouteValueDictionary.Add("Action", action);
        }

        public static IT4MVCActionResult GetT4MVCResult(this ActionResult result)
        {
            var t4MvcResult = result as IT4MVCActionResult;
            if (t4MvcResult == null)
            {
                throw new InvalidOperationException("T4MVC was called incorrectly. You may need to force it to regenerate.");
            }

            return t4MvcResult;
        }

        public static string TimestampString(string virtualPath)
        {
            var physicalPath = HostingEnvironment.MapPath(virtualPath);
            if (physicalPath == null || !IO.File.Exists(physicalPath))
            {
                return string.Empty;
            }

            return "?" + IO.File.GetLastWriteTimeUtc(physicalPath).Ticks.ToString("x");
        }
    }

    public static class ModelUnbinderHelpers
    {
        public static void AddRouteValues(RouteValueDictionary routeValueDictionary, string routeName, object routeValue)
        {
            routeValueDictionary[routeName] = routeValue;
        }
    }
}
