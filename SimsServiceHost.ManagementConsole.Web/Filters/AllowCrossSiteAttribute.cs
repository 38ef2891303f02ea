/*
 * Adds an "Access-Control-Allow-Origin: *" response header before the action runs, so browser
 * scripts from any origin can read the response.
 */
using System.Web.Mvc;

namespace SimsServiceHost.ManagementConsole.Web.Filters
{
    public class AllowCrossSiteAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            filterContext.RequestContext.HttpContext.Response.AddHeader("Access-Control-Allow-Origin", "*");
            base.OnActionExecuting(filterContext);
        }
    }
}
